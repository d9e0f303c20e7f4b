namespace Smacker
{
    /// <summary>Reads bits from a byte range, lowest bit of each byte first.</summary>
    public struct BitStream
    {
        readonly byte[] data;
        readonly int end;
        int index;
        int bit;

        public BitStream( byte[] data, int start, int length )
        {
            this.data = data;
            this.index = start;
            this.end = start + length;
            this.bit = 0;
        }

        /// <summary>The next bit, or -1 past the end.</summary>
        public int Read1()
        {
            if( this.index >= this.end )
            {
                return -1;
            }
            int value = ( this.data[this.index] >> this.bit ) & 1;
            if( ++this.bit == 8 )
            {
                this.bit = 0;
                ++this.index;
            }
            return value;
        }

        /// <summary>The next 8 bits as a byte (first bit lowest), or -1 past the end.</summary>
        public int Read8()
        {
            if( this.index >= this.end
                || ( this.bit != 0 && this.index + 1 >= this.end ) )
            {
                return -1;
            }
            int value = this.data[this.index++] >> this.bit;
            if( this.bit != 0 )
            {
                value |= this.data[this.index] << ( 8 - this.bit );
            }
            return value & 0xFF;
        }
    }

    /// <summary>
    /// Huffman tree of byte values. In the stream a 1 bit is a branch (its 0 side follows, then
    /// its 1 side) and a 0 bit is a leaf followed by its 8-bit value.
    /// </summary>
    public sealed class Huff8
    {
        // A leaf holds its value; a branch holds minus the index of its 1 side, its 0 side
        // being the next entry. 256 leaves need at most 511 entries.
        readonly int[] tree = new int[511];
        int size;

        /// <summary>
        /// Reads a tree: a flag bit (0 = no tree, every lookup gives 0), the tree, and a closing 0
        /// bit.
        /// </summary>
        public bool Build( ref BitStream bitstream )
        {
            this.size = 0;
            int haveTree = bitstream.Read1();
            if( haveTree < 0 )
            {
                return false;
            }
            if( haveTree == 0 )
            {
                this.tree[this.size++] = 0;
            }
            else if( !this.BuildRec( ref bitstream ) )
            {
                return false;
            }
            return bitstream.Read1() == 0;
        }

        bool BuildRec( ref BitStream bitstream )
        {
            if( this.size >= this.tree.Length )
            {
                SmackerFile.Log?.Invoke( "libsmacker: huff8 size exceeded" );
                return false;
            }
            int branch = bitstream.Read1();
            if( branch < 0 )
            {
                return false;
            }
            int at = this.size++;
            if( branch == 0 )
            {
                this.tree[at] = bitstream.Read8();
                return this.tree[at] >= 0;
            }
            if( !this.BuildRec( ref bitstream ) )
            {
                return false;
            }
            this.tree[at] = -this.size;
            return this.BuildRec( ref bitstream );
        }

        /// <summary>Decodes one value, or -1 when the stream runs out.</summary>
        public int Lookup( ref BitStream bitstream )
        {
            int i = 0;
            while( this.tree[i] < 0 )
            {
                int b = bitstream.Read1();
                if( b < 0 )
                {
                    return -1;
                }
                i = b != 0 ? -this.tree[i] : i + 1;
            }
            return this.tree[i];
        }
    }
}

using UnityEngine;

namespace Smacker
{
	sealed class Huff16
	{
		const uint Branch    = 1U << 31;
		const uint Cache     = 1U << 30;
		const uint LeafMask  = ( 1U << 30 ) - 1U;

		uint[] tree;
		int size;

		ushort cache0;
		ushort cache1;
		ushort cache2;

    public void ResetCache()
    {
        this.cache0 = this.cache1 = this.cache2 = 0;
    }

    ushort CacheAt( uint i )
    {
        switch( i )
        {
        default: return this.cache2;

        case 1: return this.cache1;
        case 0: return this.cache0;
        }
    }

    bool BuildRec( ref BitStream bitstream,
        Huff8 low8, Huff8 hi8, int limit )
    {
        if( this.size >= limit )
        {
            SmackerFile.Log?.Invoke( "libsmacker: huff16 size exceeded" );
            return false;
        }

        int branch = bitstream.Read1();
        if( branch < 0 )
        {
            /* Data insufficient. */
            return false;
        }

        if( branch != 0 )
        {
            /* Have a branch */
            int at = this.size++;

            if( !BuildRec( ref bitstream, low8, hi8, limit ) ) return false;
            tree[at] = ( Branch | (uint)this.size );

            if( !BuildRec( ref bitstream, low8, hi8, limit ) ) return false;
        }
        else
        {
            int lo = low8.Lookup( ref bitstream );
            if( lo < 0 ) return false;
            int hi = hi8.Lookup( ref bitstream );
            if( hi < 0 ) return false;

            var val = (uint)( lo | ( hi << 8 ) );
            if( val == this.cache0 )
            {
                val = Cache;
            }
            else if( val == this.cache1 )
            {
                val = ( Cache | 1 );
            }
            else if( val == this.cache2 )
            {
                val = ( Cache | 2 );
            }

            this.tree[this.size++] = val;
        }

        return true;
    }

    public bool Build( ref BitStream bitstream, uint allocSize )
    {
        int haveTree = bitstream.Read1();
        if( haveTree < 0 )
        {
            return false;
        }

        this.size = 0;

        if( haveTree != 0 )
        {
            /* Build trees */
            Huff8 low8 = new Huff8(),
                hi8 = new Huff8();

            if( !low8.Build( ref bitstream ) )
            {
                SmackerFile.Log?.Invoke(
                    "libsmacker: failed to build huff16 LOW tree" );
                return false;
            }

            if( !hi8.Build( ref bitstream ) )
            {
                SmackerFile.Log?.Invoke(
                    "libsmacker: failed to build huff16 HIGH tree" );
                return false;
            }

            /* Read cache values */
            int lo0 = bitstream.Read8();
            int hi0 = bitstream.Read8();
            int lo1 = bitstream.Read8();
            int hi1 = bitstream.Read8();
            int lo2 = bitstream.Read8();
            int hi2 = bitstream.Read8();

            if( ( lo0 | hi0 | lo1 | hi1 | lo2 | hi2 ) < 0 )
            {
                SmackerFile.Log?.Invoke( ( "libsmacker: huff16 cache values ran"
                    + " out of bits" ) );
                return false;
            }

            this.cache0 = (ushort)( lo0 | ( hi0 << 8 ) );
            this.cache1 = (ushort)( lo1 | ( hi1 << 8 ) );
            this.cache2 = (ushort)( lo2 | ( hi2 << 8 ) );

            if( allocSize < 12 || ( allocSize % 4 ) != 0
                || allocSize > int.MaxValue )
            {
                SmackerFile.Log?.Invoke( ( "libsmacker: illegal value " + allocSize +
                " for huff16 alloc_size" ) );
                return false;
            }

            int limit = (int)( ( allocSize - 12 ) / 4 );
            this.tree = new uint[ System.Math.Max( limit, 1 ) ];

            /* This call to BuildRec allocates nodes for the tree. */
            if( !BuildRec( ref bitstream, low8, hi8, limit ) )
            {
                SmackerFile.Log?.Invoke( ( "libsmacker: failed to build huff16 tree" ) );
                return false;
            }

            if( limit != this.size )
            {
                SmackerFile.Log?.Invoke( ( "libsmacker: failed to completely decode"
                    + " huff16 tree" ) );
                return false;
            }
        }
        else
        {
            /* Only one symbol; no tree. */
            this.tree = new uint[1];
        }

        haveTree = bitstream.Read1();
        if( haveTree != 0 )
        {
            SmackerFile.Log?.Invoke(
                "libsmacker: huff16 final get_bit returned " + haveTree );
            return false;
        }

        return true;
    }

    /*##  read code from bitstream using tree
    ##  returns: value or -1 on error */
    public int Lookup( ref BitStream bitstream )
    {
        int val;
        int i = 0;

        while( ( this.tree[i] & Branch ) != 0 )
        {
            int b = bitstream.Read1();
            if( b < 0 ) { return -1; }
            i = ( b != 0 ) ? (int)( this.tree[i] & LeafMask ) : i + 1;
        }

        uint leaf = this.tree[i];
        val = (int)( ( leaf & Cache ) != 0 ?
            CacheAt( leaf & LeafMask ) : leaf );

        /* Update tree cache */
        if( this.cache0 != val )
        {
            this.cache2 = this.cache1;
            this.cache1 = this.cache0;
            this.cache0 = (ushort)val;
        }

        return val;
    }
}
}

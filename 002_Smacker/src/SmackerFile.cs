using System;
using System.Buffers.Binary;
using System.IO;

namespace Smacker
{
    /// <summary>Smack read/write mode.</summary>
    public enum SmackerMode
    {
        /// <summary>
        /// Operating mode for input from file. The difference with
        /// "Memory" mode is that frames are not stored in memory
        /// but read from the file with every next_frame call.
        /// </summary>
        Disk = 0,
        /// <summary>operating mode for input from file. Loads all frames
        /// in the memory.</summary>
        Memory = 1,
    }

    /// <summary>Values for audio track compression type.</summary>
    public enum SmackerAudioCompression
    {
        /// <summary>Uncompressed.</summary>
        Raw = 0,
        /// <summary>DPCM compression.</summary>
        Dpcm = 1,
        /// <summary>Bink compression.</summary>
        Bink = 2,
    }

    /// <summary>Smack result.</summary>
    public enum SmackerResult
    {
        /// <summary>an error occurred.</summary>
        Error = -1,
        /// <summary>operation complete.</summary>
        Done = 0,
        /// <summary>operation complete and more frames follow
        /// in the file.</summary>
        More = 1,
        /// <summary>operation complete but no frames left after it.</summary>
        Last = 2,
    }

    /// <summary>Vertical scale mode for video.</summary>
    public enum SmackerYScale
    {
        /// <summary>no scale, plain video.</summary>
        None = 0,
        /// <summary>blank every second line.</summary>
        Interlace = 1,
        /// <summary>double every line.</summary>
        Double = 2,
    }

    /// <summary>Header of one audio track.</summary>
    public struct SmackerAudioTrack
    {
        public bool Exists;
        public int Rate;
        public int Channels;
        public int BitDepth;
        public SmackerAudioCompression Compression;
    }

    /// <summary>
    /// A Smacker (SMK2/SMK4) movie: decodes one frame at a time into a 256-colour palette, 8-bit
    /// indices and the PCM of each audio track.
    /// </summary>
    public sealed class SmackerFile : IDisposable
    {
        public static Action<string> Log;

        const int HeaderSize = 104;

        // Block counts by bits 2..7 of a type code: 1 to 59, then 128, 256, 512, 1024, 2048.
        static readonly int[] Runs = MakeRuns();

        readonly Huff16 mmap = new Huff16(), mclr = new Huff16(),
            full = new Huff16(), type = new Huff16();
        readonly byte[] palette = new byte[768];
        readonly byte[] previous = new byte[768];
        readonly byte[][] audio = new byte[7][];
        readonly int[] audioLength = new int[7];

        FileStream stream;
        // Memory mode: the whole file. Disk mode: the bytes read last.
        byte[] data;
        long[] offsets;
        int[] sizes;
        byte[] flags;
        byte[] video;
        bool v4;
        int current;
        int enabled = 0xFF;

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int VideoStride => this.Width;
        public int FrameCount { get; private set; }
        public double MicrosecondsPerFrame { get; private set; }
        public SmackerYScale YScale { get; private set; }
        public SmackerAudioTrack[] AudioTracks { get; } = new SmackerAudioTrack[7];

        /// <summary>The current palette, 256 RGB triples.</summary>
        public ReadOnlySpan<byte> Palette => this.palette;

        /// <summary>The current frame's colour indices, VideoStride bytes a row, top row first.</summary>
        public ReadOnlySpan<byte> Video => this.video;

        /// <summary>The decoded PCM of the track in the current frame (8-bit unsigned or 16-bit signed).</summary>
        public ReadOnlySpan<byte> GetAudio( int track )
            => new ReadOnlySpan<byte>( this.audio[track], 0, this.audioLength[track] );

        public static SmackerFile Open( string path, SmackerMode mode )
        {
            var file = new SmackerFile();
            try
            {
                file.Load( path, mode );
            }
            catch
            {
                file.Dispose();
                throw;
            }
            return file;
        }

        /// <summary>Chooses what frames decode: 0x80 the video (and palette), bit i audio track i.</summary>
        public void EnableAll( int mask )
        {
            this.enabled = mask;
        }

        /// <summary>Rewinds to a black first frame and decodes it.</summary>
        public SmackerResult First()
        {
            this.current = 0;
            Array.Clear( this.palette );
            Array.Clear( this.video );
            return this.Render();
        }

        /// <summary>Decodes the next frame; Done past the last one.</summary>
        public SmackerResult Next()
        {
            if( this.current + 1 >= this.FrameCount )
            {
                return SmackerResult.Done;
            }
            ++this.current;
            return this.Render();
        }

        public void Dispose()
        {
            this.stream?.Dispose();
            this.stream = null;
        }

        static int[] MakeRuns()
        {
            var runs = new int[64];
            for( int i = 0; i < 64; ++i )
            {
                runs[i] = i < 59 ? i + 1 : 128 << ( i - 59 );
            }
            return runs;
        }

        static int Int32At( byte[] d, int p )
            => BinaryPrimitives.ReadInt32LittleEndian( d.AsSpan( p, 4 ) );

        // Makes count bytes from offset available in data and returns where they start there.
        int Read( long offset, long count )
        {
            long length = this.stream?.Length ?? this.data.Length;
            if( count < 0 || offset + count > length )
            {
                throw new InvalidDataException( "Smacker file is truncated" );
            }
            if( this.stream == null )
            {
                return (int)offset;
            }
            if( this.data == null || this.data.Length < count )
            {
                this.data = new byte[count];
            }
            this.stream.Position = offset;
            this.stream.ReadExactly( this.data, 0, (int)count );
            return 0;
        }

        void Load( string path, SmackerMode mode )
        {
            if( mode == SmackerMode.Memory )
            {
                this.data = File.ReadAllBytes( path );
            }
            else
            {
                this.stream = new FileStream( path, FileMode.Open, FileAccess.Read );
            }

            int p = this.Read( 0, HeaderSize );
            byte[] d = this.data;
            if( d[p] != 'S' || d[p + 1] != 'M' || d[p + 2] != 'K'
                || ( d[p + 3] != '2' && d[p + 3] != '4' ) )
            {
                throw new InvalidDataException( "not a Smacker file" );
            }
            this.v4 = d[p + 3] == '4';
            this.Width = Int32At( d, p + 4 );
            this.Height = Int32At( d, p + 8 );
            this.FrameCount = Int32At( d, p + 12 );
            int rate = Int32At( d, p + 16 );
            int headerFlags = Int32At( d, p + 20 );
            int treeSize = Int32At( d, p + 52 );
            var allocSizes = new uint[4];
            for( int i = 0; i < 4; ++i )
            {
                allocSizes[i] = (uint)Int32At( d, p + 56 + 4 * i );
            }
            for( int i = 0; i < 7; ++i )
            {
                uint r = (uint)Int32At( d, p + 72 + 4 * i );
                this.AudioTracks[i] = new SmackerAudioTrack
                {
                    Exists = ( r & 0x40000000 ) != 0,
                    Rate = (int)( r & 0xFFFFFF ),
                    Channels = ( r & 0x10000000 ) != 0 ? 2 : 1,
                    BitDepth = ( r & 0x20000000 ) != 0 ? 16 : 8,
                    Compression = ( r & 0x0C000000 ) != 0 ? SmackerAudioCompression.Bink
                        : ( r & 0x80000000 ) != 0 ? SmackerAudioCompression.Dpcm
                        : SmackerAudioCompression.Raw,
                };
            }
            if( this.Width <= 0 || this.Height <= 0 || this.FrameCount <= 0 )
            {
                throw new InvalidDataException( "bad Smacker header" );
            }

            // Positive: milliseconds a frame; negative: tens of microseconds; 0: 10 fps.
            this.MicrosecondsPerFrame = rate > 0 ? rate * 1000.0
                : rate < 0 ? rate * -10.0 : 100000.0;
            this.YScale = ( headerFlags & 4 ) != 0 ? SmackerYScale.Double
                : ( headerFlags & 2 ) != 0 ? SmackerYScale.Interlace : SmackerYScale.None;

            // A ring frame (flag bit 0) follows the last frame; it is listed but not played,
            // since looping restarts from the first frame.
            int listed = this.FrameCount + ( headerFlags & 1 );
            p = this.Read( HeaderSize, listed * 5L + treeSize );
            d = this.data;
            this.offsets = new long[listed];
            this.sizes = new int[listed];
            this.flags = new byte[listed];
            long offset = HeaderSize + listed * 5L + treeSize;
            for( int i = 0; i < listed; ++i )
            {
                // The low two bits of a size are flags (bit 0: key frame).
                this.sizes[i] = Int32At( d, p + 4 * i ) & ~3;
                this.flags[i] = d[p + 4 * listed + i];
                this.offsets[i] = offset;
                offset += (uint)this.sizes[i];
            }
            if( offset > ( this.stream?.Length ?? this.data.Length ) )
            {
                throw new InvalidDataException( "Smacker file is truncated" );
            }

            var bits = new BitStream( d, p + listed * 5, treeSize );
            if( !this.mmap.Build( ref bits, allocSizes[0] )
                || !this.mclr.Build( ref bits, allocSizes[1] )
                || !this.full.Build( ref bits, allocSizes[2] )
                || !this.type.Build( ref bits, allocSizes[3] ) )
            {
                throw new InvalidDataException( "bad Smacker Huffman trees" );
            }

            this.video = new byte[this.Width * this.Height];
        }

        SmackerResult Fail( string message )
        {
            Log?.Invoke( "libsmacker: frame " + this.current + ": " + message );
            return SmackerResult.Error;
        }

        // A frame holds the palette chunk (when flag bit 0 is set), a chunk for each audio track
        // whose flag bit (1 + track) is set, and the video bit stream in the bytes left.
        SmackerResult Render()
        {
            int size = this.sizes[this.current];
            byte frameFlags = this.flags[this.current];
            int p = this.Read( this.offsets[this.current], size );
            int end = p + size;
            byte[] d = this.data;
            bool videoEnabled = ( this.enabled & 0x80 ) != 0;

            if( ( frameFlags & 1 ) != 0 )
            {
                int length = p < end ? d[p] * 4 : 0;
                if( length == 0 || length > end - p )
                {
                    return this.Fail( "bad palette chunk" );
                }
                if( videoEnabled )
                {
                    this.DecodePalette( d, p + 1, p + length );
                }
                p += length;
            }

            for( int t = 0; t < 7; ++t )
            {
                this.audioLength[t] = 0;
                if( ( frameFlags & ( 2 << t ) ) == 0 )
                {
                    continue;
                }
                int length = end - p >= 4 ? Int32At( d, p ) : -1;
                if( length < 4 || length > end - p )
                {
                    return this.Fail( "bad audio chunk" );
                }
                if( ( this.enabled & ( 1 << t ) ) != 0
                    && !this.DecodeAudio( t, d, p + 4, length - 4 ) )
                {
                    return this.Fail( "bad audio data in track " + t );
                }
                p += length;
            }

            if( videoEnabled && !this.DecodeVideo( d, p, end - p ) )
            {
                return this.Fail( "video data ran out" );
            }
            return this.current + 1 < this.FrameCount
                ? SmackerResult.More : SmackerResult.Last;
        }

        // 6-bit colour to 8 bits, 63 giving 255.
        static byte Colour( int c )
        {
            c &= 63;
            return (byte)( ( c << 2 ) | ( c >> 4 ) );
        }

        // Entries change against the previous palette: 1xxxxxxx keeps x+1 entries, 01xxxxxx
        // copies x+1 entries of the previous palette from the index in the next byte, and any
        // other byte is the red of a new colour, followed by green and blue.
        void DecodePalette( byte[] d, int p, int end )
        {
            Buffer.BlockCopy( this.palette, 0, this.previous, 0, 768 );
            int i = 0;
            while( i < 256 && p < end )
            {
                int c = d[p++];
                if( ( c & 0x80 ) != 0 )
                {
                    i += ( c & 0x7F ) + 1;
                }
                else if( ( c & 0x40 ) != 0 )
                {
                    int count = ( c & 0x3F ) + 1;
                    int from = p < end ? d[p++] : 256;
                    if( from + count > 256 || i + count > 256 )
                    {
                        Log?.Invoke( "libsmacker: palette copy out of range" );
                        return;
                    }
                    Buffer.BlockCopy( this.previous, from * 3, this.palette, i * 3, count * 3 );
                    i += count;
                }
                else if( end - p >= 2 )
                {
                    this.palette[i * 3] = Colour( c );
                    this.palette[i * 3 + 1] = Colour( d[p++] );
                    this.palette[i * 3 + 2] = Colour( d[p++] );
                    ++i;
                }
                else
                {
                    return;
                }
            }
        }

        byte[] AudioBuffer( int track, int size )
        {
            if( this.audio[track] == null || this.audio[track].Length < size )
            {
                this.audio[track] = new byte[size];
            }
            return this.audio[track];
        }

        // DPCM: the unpacked size, then bits: data present, stereo, 16-bit; one byte tree per
        // channel (low and high byte trees for 16 bits); the first sample of each channel (right
        // first, 16-bit ones high byte first); then each further sample as a coded delta.
        bool DecodeAudio( int track, byte[] d, int p, int size )
        {
            SmackerAudioCompression compression = this.AudioTracks[track].Compression;
            if( compression == SmackerAudioCompression.Raw )
            {
                Buffer.BlockCopy( d, p, this.AudioBuffer( track, size ), 0, size );
                this.audioLength[track] = size;
                return true;
            }
            if( compression != SmackerAudioCompression.Dpcm )
            {
                return true;
            }

            int unpacked = size >= 4 ? Int32At( d, p ) : -1;
            var bits = new BitStream( d, p + 4, size - 4 );
            if( unpacked < 0 || bits.Read1() != 1 )
            {
                return unpacked >= 0;
            }
            int stereo = bits.Read1();
            int wide = bits.Read1();
            if( stereo < 0 || wide < 0 )
            {
                return false;
            }
            var trees = new Huff8[1 << ( stereo + wide )];
            for( int i = 0; i < trees.Length; ++i )
            {
                trees[i] = new Huff8();
                if( !trees[i].Build( ref bits ) )
                {
                    return false;
                }
            }

            var sample = new int[2];
            for( int c = stereo; c >= 0; --c )
            {
                int hi = bits.Read8();
                int lo = wide != 0 ? bits.Read8() : 0;
                if( ( hi | lo ) < 0 )
                {
                    return false;
                }
                sample[c] = wide != 0 ? (short)( ( hi << 8 ) | lo ) : hi;
            }

            byte[] output = this.AudioBuffer( track, unpacked );
            int count = wide != 0 ? unpacked / 2 : unpacked;
            for( int i = 0; i < count; ++i )
            {
                int c = i & stereo;
                if( i > stereo )
                {
                    int lo = trees[c << wide].Lookup( ref bits );
                    int hi = wide != 0 ? trees[( c << 1 ) + 1].Lookup( ref bits ) : 0;
                    if( ( lo | hi ) < 0 )
                    {
                        return false;
                    }
                    // Sums wrap around rather than clip.
                    sample[c] = wide != 0 ? (short)( sample[c] + ( lo | ( hi << 8 ) ) )
                        : ( sample[c] + (sbyte)lo ) & 0xFF;
                }
                if( wide != 0 )
                {
                    output[2 * i] = (byte)sample[c];
                    output[2 * i + 1] = (byte)( sample[c] >> 8 );
                }
                else
                {
                    output[i] = (byte)sample[c];
                }
            }
            this.audioLength[track] = wide != 0 ? count * 2 : count;
            return true;
        }

        // The frame is 4x4 blocks, left to right, top to bottom. Each TYPE code gives a block
        // kind (bits 0..1), a run of blocks (bits 2..7, through Runs) and for solid blocks the
        // colour (bits 8..15).
        bool DecodeVideo( byte[] d, int p, int size )
        {
            this.mmap.ResetCache();
            this.mclr.ResetCache();
            this.full.ResetCache();
            this.type.ResetCache();

            var bits = new BitStream( d, p, size );
            byte[] v = this.video;
            int stride = this.Width;
            int across = this.Width / 4;
            int blocks = across * ( this.Height / 4 );
            int block = 0;
            while( block < blocks )
            {
                int code = this.type.Lookup( ref bits );
                if( code < 0 )
                {
                    return false;
                }
                int kind = code & 3;
                int run = Runs[( code >> 2 ) & 63];

                // SMK4 full blocks: 1 = each code fills two rows in pixel pairs, 01 = each pair
                // of codes fills two rows, 00 = each pair of codes fills one row.
                int mode = 0;
                if( kind == 1 && this.v4 )
                {
                    int b = bits.Read1();
                    mode = b == 1 ? 1 : b == 0 ? 2 * bits.Read1() : -1;
                    if( mode < 0 )
                    {
                        return false;
                    }
                }

                for( ; run > 0 && block < blocks; --run, ++block )
                {
                    int o = ( block / across ) * 4 * stride + ( block % across ) * 4;
                    switch( kind )
                    {
                    case 0:
                        // Mono: two colours (low byte for 0 bits, high byte for 1 bits) and a
                        // 16-bit map, 4 bits a row, lowest bit leftmost.
                        int colours = this.mclr.Lookup( ref bits );
                        int map = this.mmap.Lookup( ref bits );
                        if( ( colours | map ) < 0 )
                        {
                            return false;
                        }
                        for( int i = 0; i < 16; ++i )
                        {
                            v[o + ( i >> 2 ) * stride + ( i & 3 )] = (byte)(
                                ( ( map >> i ) & 1 ) != 0 ? colours >> 8 : colours );
                        }
                        break;

                    case 1:
                        for( int row = 0; row < 4; row += mode == 0 ? 1 : 2 )
                        {
                            int a = this.full.Lookup( ref bits );
                            int b = mode == 1 ? a : this.full.Lookup( ref bits );
                            if( ( a | b ) < 0 )
                            {
                                return false;
                            }
                            for( int r = row; r < row + ( mode == 0 ? 1 : 2 ); ++r )
                            {
                                int q = o + r * stride;
                                if( mode == 1 )
                                {
                                    v[q] = v[q + 1] = (byte)a;
                                    v[q + 2] = v[q + 3] = (byte)( a >> 8 );
                                }
                                else
                                {
                                    // The first code is the right pixel pair, the second the left.
                                    v[q] = (byte)b;
                                    v[q + 1] = (byte)( b >> 8 );
                                    v[q + 2] = (byte)a;
                                    v[q + 3] = (byte)( a >> 8 );
                                }
                            }
                        }
                        break;

                    case 2:
                        // Void: the block keeps the previous frame's pixels.
                        break;

                    default:
                        byte solid = (byte)( code >> 8 );
                        for( int i = 0; i < 16; ++i )
                        {
                            v[o + ( i >> 2 ) * stride + ( i & 3 )] = solid;
                        }
                        break;
                    }
                }
            }
            return true;
        }
    }
}

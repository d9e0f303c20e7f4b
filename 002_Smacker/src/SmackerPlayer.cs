/*
 * Drives playback of a SmackerFile inside Unity. It decodes the first usable audio track into an
 * AudioClip up front, then shows video frames through an RGBA texture. Tick moves a clock forward,
 * taken from the AudioSource's sample position while that source plays this clip and from elapsed
 * time otherwise, and decodes forward to the frame the clock selects. It rewinds with First when
 * it has to go back or wrap. Upload maps the palette indices to colours, flips the rows for
 * Unity's bottom-up textures and applies the vertical scale mode.
 */
using System;
using UnityEngine;

namespace Smacker
{
    public sealed class SmackerPlayer : IDisposable
    {
        readonly SmackerFile file;

        public SmackerFile File => this.file;
        public Texture2D Texture { get; private set; }
        public AudioClip Audio { get; private set; }

        public bool Loop { get; set; }
        public bool IsFinished { get; private set; }
        /// <summary>
        /// played counts frames from the start of playback and keeps growing across loops, so the
        /// modulo gives the frame index within the file.
        /// </summary>
        public int Frame => (int)(this.played % this.file.FrameCount);
        public double Time => this.clock;
        public double FrameSeconds => this.frameSeconds;
        public double Duration => this.frameSeconds * this.file.FrameCount;

        readonly double frameSeconds;

        AudioSource audioSource;
        double clock;
        long played;
        bool disposed;

        /// <summary>
        /// Routes the decoder's warnings to Unity's log, but only when no other handler is
        /// installed.
        /// </summary>
        static SmackerPlayer()
        {
            if( SmackerFile.Log == null )
            {
                SmackerFile.Log = UnityEngine.Debug.LogWarning;
            }
        }

        public SmackerPlayer( string path, bool loop = false,
            bool loadAudio = true )
            : this( SmackerFile.Open( path, SmackerMode.Memory ), loop,
                loadAudio, System.IO.Path.GetFileName( path ) )
        {
        }

        readonly Color32[] lookup = new Color32[256];

        public SmackerPlayer( SmackerFile file, bool loop = false,
            bool loadAudio = true, string name = "Smacker" )
        {
            this.file = file ?? throw new ArgumentNullException( "file" );
            this.Loop = loop;
            // For example, 66666.7 microseconds gives about 0.0667 s, roughly 15 frames a second.
            this.frameSeconds = file.MicrosecondsPerFrame / 1e6;

            try
            {
                // Audio must be decoded first: DecodeAudio walks every frame with only its track
                // enabled and leaves the file at the end. EnableAll(128) and First then restart at
                // frame 0 with only video decoding.
                if( loadAudio )
                {
                    this.Audio = this.DecodeAudio( name );
                }

                file.EnableAll( 128 );

                // Both Interlace and Double produce two texture rows for each source row.
                int texHeight = file.Height
                    * ( file.YScale == SmackerYScale.None ? 1 : 2 );
                Texture2D tex = new Texture2D( file.Width, texHeight,
                    TextureFormat.RGBA32, false );
                tex.name = name;
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                this.Texture = tex;

                file.First();
                this.Upload();
            }
            catch
            {
                // On failure this also disposes the SmackerFile, including a file that the caller
                // passed in.
                this.Dispose();
                throw;
            }
        }

        public void PlayAudio( AudioSource source )
        {
            if( source == null || this.Audio == null )
            {
                return;
            }
            this.audioSource = source;
            source.clip = this.Audio;
            // Loop is copied once here, so changing Loop later does not update the source.
            source.loop = this.Loop;
            source.timeSamples = 0;
            source.Play();
        }

        public void Restart()
        {
            if( this.disposed )
            {
                return;
            }
            this.clock = 0.0;
            this.played = 0;
            this.IsFinished = false;
            this.file.First();
            this.Upload();
            if( this.FollowingAudio )
            {
                this.audioSource.timeSamples = 0;
                this.audioSource.Play();
            }
        }

        /// <summary>
        /// Becomes false if another clip is put on the source; the clock then falls back to
        /// deltaTime.
        /// </summary>
        bool FollowingAudio =>
            this.audioSource != null
            && this.audioSource.clip == this.Audio
            && this.Audio != null;

        public void Tick( float deltaTime )
        {
            if( this.disposed || this.IsFinished )
            {
                return;
            }

            if( this.FollowingAudio && this.audioSource.isPlaying )
            {
                // For example, 44100 samples at 22050 Hz gives a clock of 2.0 s.
                this.clock = this.audioSource.timeSamples
                    / (double)this.Audio.frequency;
            }
            else
            {
                this.clock += deltaTime;
            }

            int frameCount = this.file.FrameCount;
            // For example, a clock of 2.0 s at 0.1 s a frame gives target 20.
            long target = (long)( this.clock / this.frameSeconds );

            // Without looping, the last frame stays on screen. IsFinished waits until that frame's
            // full time has passed.
            if( !this.Loop && target >= frameCount )
            {
                target = frameCount - 1;
                this.IsFinished = this.clock >= this.Duration;
            }

            // A looping AudioSource resets timeSamples to zero, which moves target backwards.
            // Frame 0 is already decoded by First, so it only needs uploading.
            if( target < this.played )
            {
                this.file.First();
                this.played = 0;
                if( target == 0 )
                {
                    this.Upload();
                    return;
                }
            }

            if( target == this.played )
            {
                return;
            }

            // Skips whole loops. For example, with 10 frames, played 3 and target 25: First,
            // played becomes 20, then five Next calls reach frame 5.
            if( target - this.played > frameCount )
            {
                this.file.First();
                this.played = target - ( target % frameCount );
            }

            while( this.played < target )
            {
                // Past the last frame, Next returns Done, so First decodes frame 0. played still
                // goes up by one, and played % FrameCount stays in step with the file.
                if( this.file.Next() == SmackerResult.Done )
                {
                    this.file.First();
                }
                ++this.played;
            }

            this.Upload();
        }

        void Upload()
        {
            // The lookup is rebuilt on every upload because any frame can change the palette.
            ReadOnlySpan<byte> palette = this.file.Palette;
            for( int i = 0; i < 256; ++i )
            {
                this.lookup[i] = new Color32( palette[i * 3],
                    palette[i * 3 + 1], palette[i * 3 + 2], 255 );
            }

            ReadOnlySpan<byte> video = this.file.Video;
            // Writes go straight into the texture's CPU memory; Apply below sends them to the GPU.
            var pixels = this.Texture.GetPixelData<Color32>( 0 );
            int width = this.file.Width;
            int height = this.file.Height;
            int stride = this.file.VideoStride;
            int texHeight = this.Texture.height;
            Color32 blank = new Color32( 0, 0, 0, 255 );

            for( int y = 0; y < height; ++y )
            {
                ReadOnlySpan<byte> src = video.Slice( y * stride, width );
                switch( this.file.YScale )
                {
                case SmackerYScale.None:
                    // Unity stores texture row 0 at the bottom, so source row y goes to row
                    // texHeight-1-y.
                    this.WriteRow( pixels, ( texHeight - 1 - y ) * width, src );
                    break;

                case SmackerYScale.Double:
                    // Source row y fills texture rows 2y and 2y+1, counted from the top.
                    this.WriteRow( pixels, ( texHeight - 1 - 2 * y ) * width,
                        src );
                    this.WriteRow( pixels, ( texHeight - 2 - 2 * y ) * width,
                        src );
                    break;

                case SmackerYScale.Interlace:
                    /* Leave even rows black. */
                    this.WriteRow( pixels, ( texHeight - 1 - 2 * y ) * width,
                        src );
                    // The second row of each pair is set to opaque black.
                    int blackRow = ( texHeight - 2 - 2 * y ) * width;
                    for( int x = 0; x < width; ++x )
                    {
                        pixels[blackRow + x] = blank;
                    }
                    break;
                }
            }

            this.Texture.Apply( false, false );
        }

        void WriteRow( Unity.Collections.NativeArray<Color32> pixels,
            int start, ReadOnlySpan<byte> src )
        {
            for( int x = 0; x < src.Length; ++x )
            {
                pixels[start + x] = this.lookup[src[x]];
            }
        }

        AudioClip DecodeAudio( string name )
        {
            int track = -1;
            var tracks = this.file.AudioTracks;
            // Picks the first track that exists, is not Bink and has a positive rate. Bink chunks
            // are never decoded, so they would give no samples.
            for( int i = 0; i < 7; ++i )
            {
                if( tracks[i].Exists
                    && tracks[i].Compression != SmackerAudioCompression.Bink
                    && tracks[i].Rate > 0 )
                {
                    track = i;
                    break;
                }
            }
            if( track < 0 )
            {
                return null;
            }

            SmackerAudioTrack info = tracks[track];
            // Enables only this track, with video off, so the pass over every frame does no video
            // work.
            this.file.EnableAll( 1 << track );

            var samples = new System.Collections.Generic.List<float>();
            bool sixteen = info.BitDepth == 16;

            for( int f = 0; f < this.file.FrameCount; ++f )
            {
                SmackerResult r = f == 0 ? this.file.First() : this.file.Next();
                if( r == SmackerResult.Done )
                {
                    break;
                }

                ReadOnlySpan<byte> chunk = this.file.GetAudio( track );
                if( sixteen )
                {
                    for( int b = 0; b + 1 < chunk.Length; b += 2 )
                    {
                        // Samples are little-endian signed 16-bit; dividing by 32768 maps them
                        // into [-1, 1).
                        short s = (short)( chunk[b] | ( chunk[b + 1] << 8 ) );
                        samples.Add( s / 32768f );
                    }
                }
                else
                {
                    for( int b = 0; b < chunk.Length; ++b )
                    {
                        // 8-bit samples are unsigned and centred on 128: 0 maps to -1 and 255 to
                        // about 0.992.
                        samples.Add( ( chunk[b] - 128 ) / 128f );
                    }
                }
            }

            // Leaves every track and the video disabled; the constructor re-enables video
            // afterwards.
            this.file.EnableAll( 0 );

            // Samples are interleaved by channel. Integer division drops an incomplete last frame:
            // 1001 stereo values give 500 frames, and the array is trimmed to 1000.
            int sampleCount = samples.Count / info.Channels;
            if( sampleCount == 0 )
            {
                return null;
            }

            AudioClip clip = AudioClip.Create( name, sampleCount,
                info.Channels, info.Rate, false );
            float[] data = samples.ToArray();
            if( data.Length != sampleCount * info.Channels )
            {
                Array.Resize( ref data, sampleCount * info.Channels );
            }
            clip.SetData( data, 0 );
            return clip;
        }

        public void Dispose()
        {
            if( this.disposed )
            {
                return;
            }
            this.disposed = true;

            // Stops and detaches the source only while it still holds this clip, so it is not left
            // pointing at the destroyed asset.
            if( this.FollowingAudio && this.audioSource.isPlaying )
            {
                this.audioSource.Stop();
            }
            if( this.audioSource != null
                && this.audioSource.clip == this.Audio )
            {
                this.audioSource.clip = null;
            }
            this.audioSource = null;

            DestroyAsset( this.Texture );
            DestroyAsset( this.Audio );
            this.Texture = null;
            this.Audio = null;

            this.file.Dispose();
        }

        static void DestroyAsset( UnityEngine.Object asset )
        {
            if( asset == null )
            {
                return;
            }
            // Outside play mode Unity does not allow Destroy, so DestroyImmediate is used there
            // instead.
            if( Application.isPlaying )
            {
                UnityEngine.Object.Destroy( asset );
            }
            else
            {
                UnityEngine.Object.DestroyImmediate( asset );
            }
        }
    }
}

using System;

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
}

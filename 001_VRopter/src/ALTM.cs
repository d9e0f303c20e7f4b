using System.IO;
using Privavik;

/// <summary> The city's altitude map: one big-endian 16-bit word per tile, stored uncompressed. </summary>
public class ALTM : IFFSection
{
    /// <summary> Grid-local height of one altitude step: the 32 altitudes span 0..15.5 tiles. </summary>
    public const float LevelHeight = 0.5f;
    /// <summary> The tile's ground height in grid-local units (a tile is 1). </summary>
    public float[,] trueHeight = new float[128, 128];

    public override void ParseData(int length)
    {
        this.length = length;
        startOffset = (int)mem.Position;
        BinaryReader reader = new BinaryReader(mem);
        // Stored in reverse like the other tile chunks; the low five bits of each word are the
        // altitude (0..31).
        for (int x = 127; x >= 0; x--)
        {
            for (int y = 127; y >= 0; y--)
            {
                int word = reader.ReadByte() << 8 | reader.ReadByte();
                trueHeight[x, y] = (word & 0x1F) * LevelHeight;
            }
        }
    }
}

using Privavik;

/// <summary> The city's pollution at half resolution: one byte per 2x2 tiles. </summary>
public class XPLT : IFFSection
{
    public byte[,] pollution = new byte[64, 64];

    public override void ParseData(int length)
    {
        pollution = ReadTiles(ReadCompressed(length), 64);
    }
}

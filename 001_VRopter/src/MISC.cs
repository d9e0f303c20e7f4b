using Privavik;

/// <summary> The city's miscellaneous values: 1200 big-endian 32-bit words, compressed. </summary>
public class MISC : IFFSection
{
    /// <summary> The city's funds, word 5. </summary>
    public int money;

    public override void ParseData(int length)
    {
        byte[] words = ReadCompressed(length);
        money = words[20] << 24 | words[21] << 16 | words[22] << 8 | words[23];
    }
}

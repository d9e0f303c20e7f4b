/*
 * Run-length-decodes a 128×128 byte grid from the shared stream into a byte array and a grayscale
 * texture, then saves the texture as a PNG. Awake registers the component once per section type.
 */
using System.IO;
using UnityEngine;
using Privavik;
public class XBIT : IFFSection
{
    public SCDH type = SCDH.XBIT;
    public byte[,] data = new byte[128, 128];
    public Texture2D bitFlagsMapImage;

    private void Reset() { 
        name = type.ToString(); 
        bitFlagsMapImage = new Texture2D(128, 128);
    }

    private void Awake()
    {
        bitFlagsMapImage = new Texture2D(128, 128);
        // If another instance already holds this type, registration is skipped, so the first one
        // to awaken keeps the slot.
        if (System.Enum.IsDefined(typeof(SCDH), type) && !sections.ContainsKey(type)) { sections.Add(type, this); }
    }
    public override void ParseData(int length)
    {
        this.length = length;
        startOffset = (int)mem.Position;
        Color[] pixelColors = new Color[128 * 128];

        BinaryReader reader = new BinaryReader(mem);

        // read in the RLE data
        byte[] rleData = reader.ReadBytes(this.length);
        // The decoded buffer needs at least 16384 bytes, or ReadByte throws EndOfStreamException.
        reader = new BinaryReader(new MemoryStream(RLE.Decode(rleData)));
        


        // Reading runs backwards, so the first byte lands in data[127,127] and at pixel index
        // 127*128+127 = 16383, the last slot. SetPixels treats x as the row.
        for (int x = 127; x >= 0; x--)
        {
            for (int y = 127; y >= 0; y--)
            {
                byte val = reader.ReadByte();
                Color col = new Color(val/255f, val/255f, val/255f);
                pixelColors[x*128+y] = col;
                data[x, y] = val;

            }
        }

        bitFlagsMapImage.SetPixels(pixelColors);
        bitFlagsMapImage.Apply();
        // The relative path writes into the working directory and overwrites the file on every
        // parse.
        File.WriteAllBytes("XBIT.png", bitFlagsMapImage.EncodeToPNG());
        
    }
}

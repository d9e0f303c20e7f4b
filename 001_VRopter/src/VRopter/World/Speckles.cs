using UnityEngine;
using VRopter2K.LorroliaBMP;

namespace VRopter.World
{
    /// <summary>The speckle particles' own materials, drawn from the art images of sim3d.bmp.</summary>
    public static class Speckles
    {
        /// <summary>A key of ArtKey + n stands for image n of sim3d.bmp rather than a palette entry.</summary>
        public const int ArtKey = 16777216;

        /// <summary>
        /// An unlit cut-out material showing the image's texture (the first cell of a 256 sheet); an
        /// image that is not loaded leaves it without a texture.
        /// </summary>
        public static Material MaterialFor(int key)
        {
            int image = key - ArtKey;
            Texture2D texture = Textures.textures.TryGetValue("sim3d", out Texture2D[][] pages) && image >= 0 && image < pages.Length
                ? pages[image][0] : null;
            Material material = RuntimeMaterials.Unlit(RuntimeMaterials.UnlitCutout, "Speckle art " + image);
            material.SetTexture("_UnlitColorMap", texture);
            material.SetTexture("_MainTex", texture);
            material.enableInstancing = true;
            return material;
        }
    }
}

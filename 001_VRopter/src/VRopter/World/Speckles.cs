using UnityEngine;
using VRopter2K.LorroliaBMP;

namespace VRopter.World
{
    /// <summary>The speckle particles: smoke plumes drawn as specks, and the effects' art.</summary>
    public static class Speckles
    {
        /// <summary>A key of ArtKey + n stands for image n of sim3d.bmp rather than a palette entry.</summary>
        public const int ArtKey = 16777216;
        /// <summary>
        /// The effects' art, drawn from the first cell of its image: a plume's speck, a puff and a
        /// flame. Which images of sim3d.bmp hold them is named nowhere else; these are three that no
        /// model or city page reads.
        /// </summary>
        public const int SpeckArt = ArtKey + 13, PuffArt = ArtKey + 14, FlameArt = ArtKey + 15;
        /// <summary>Specks drawn for one plume each frame, and how high and wide they spread and how big they are, in sim units.</summary>
        const int SpecksPerPlume = 4;
        const float Rise = 64f, Spread = 8f, SpeckSize = 6f;

        /// <summary>
        /// One frame of a smoke plume at a point in sim units: specks of the speck art scattered
        /// above it by the random source; plumes of every class look alike.
        /// </summary>
        public static void Point(Vector3 units, int cls, System.Random random)
        {
            for (int i = 0; i < SpecksPerPlume; i++)
            {
                var offset = new Vector3((float)(random.NextDouble() * 2 - 1) * Spread, (float)random.NextDouble() * Rise,
                    (float)(random.NextDouble() * 2 - 1) * Spread);
                FxDraw.SpriteKeyed(SimSpace.ToWorld(units + offset), SpeckSize * SimSpace.WorldPerUnit, SpeckArt);
            }
        }

        /// <summary>
        /// An unlit cut-out material showing the image's texture (the first cell of a 256 sheet); an
        /// image that is not loaded leaves it without a texture.
        /// </summary>
        public static Material MaterialFor(int key)
        {
            int image = key - ArtKey;
            Texture2D texture = Textures.textures.TryGetValue("sim3d", out Texture2D[][] pages) && image >= 0 && image < pages.Length
                ? pages[image][0] : null;
            Material material = RuntimeMaterials.Unlit(RuntimeMaterials.UnlitCutout, "Effect art " + image);
            material.SetTexture("_UnlitColorMap", texture);
            material.SetTexture("_MainTex", texture);
            material.enableInstancing = true;
            return material;
        }
    }
}

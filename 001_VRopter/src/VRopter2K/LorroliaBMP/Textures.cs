/*
 * Shared caches keyed by bitmap path without the .bmp suffix. They hold the decoded images from
 * DecodeImages, plus the texture and material arrays from LoadLorroliaBMPFile, indexed
 * [image][cell].
 */
using System.Collections.Generic;
using UnityEngine;

namespace VRopter2K.LorroliaBMP
{
    public static class Textures
    {
        public static Dictionary<string, Material[][]> materials = new Dictionary<string, Material[][]>();
        public static Dictionary<string, Texture2D[][]> textures = new Dictionary<string, Texture2D[][]>();

        // Raw decodes, keyed by file path.
        public static Dictionary<string, LorroliaImage[]> images = new Dictionary<string, LorroliaImage[]>();
    }
}

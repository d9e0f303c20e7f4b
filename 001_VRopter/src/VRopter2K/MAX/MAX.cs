using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using VRopter2K.LorroliaBMP;

namespace VRopter2K.MAX
{
    /// <summary>
    /// The game's 3D objects: the palette, the bitmaps their faces are drawn with and the models of
    /// the object file, by name and by their index in the file.
    /// </summary>
    public static class MAX
    {
        /// <summary>
        /// In the game's x folder: OBJX records back to back, each one's size counting the bytes after
        /// its size field, so the next record starts 8 + size bytes after the tag. A record is known by
        /// the name in its header, and its place in the file is the model index placements use.
        /// </summary>
        public const string ObjectFile = "sim3d.max";

        // The name field follows the tag, size, counts and three header words.
        private const int NameOffset = 24;
        private const int NameLength = 88;

        /// <summary>
        /// The game's one 256-colour palette (the screen palette, as dash5.bmp carries it). Null until
        /// Load, which callers drawing before a city is loaded allow for.
        /// </summary>
        public static Color[] colors;
        public static Dictionary<string, MeshAndMaterials> objectsDict = new Dictionary<string, MeshAndMaterials>();
        public static string[] objectIndiceNames = Array.Empty<string>();
        public static Material translucentMaterial;
        /// <summary>The shared building smoke plume; without one, plumes are drawn as speckles.</summary>
        public static GameObject smokePrefab;

        public class MeshAndMaterials
        {
            public Mesh mesh;
            public Material[] materials;
            public SubmeshStyle[] styles;
            public Vector3[] lightVertices;
            public Color[] lightColors;
            public Vector3[] smokeVertices;
            public int[] smokeClasses;
            public Vector3[] treePoints;
            public int[] treeTypes;
            public Vector3[] spotVertices;
        }

        /// <summary>
        /// How a submesh draws in a city chunk: from the texture array slice tinted by color, or, with
        /// a slice of -1, with its own material.
        /// </summary>
        public struct SubmeshStyle
        {
            public int slice;
            public Color32 color;
            public bool UsesArray => slice >= 0;
        }

        /// <summary>
        /// Reads the palette, the sim3d bitmaps and every model of the object file, once per run. A
        /// name met again keeps its first model, and its index points at that one.
        /// </summary>
        public static void Load()
        {
            if (objectIndiceNames.Length > 0)
            {
                return;
            }

            var palette = VRopter.UI.OriginalArt.Palette;
            colors = new Color[palette.Length];
            for (int i = 0; i < palette.Length; i++)
            {
                colors[i] = palette[i];
            }

            if (!Textures.materials.ContainsKey("sim3d"))
            {
                MaxTextureLoader.LoadLorroliaBMPFile("sim3d");
            }

            // Translucent faces copy this material. Without the project's asset, an unlit transparent
            // one stands in, queued past the opaque range so city chunks keep it apart.
            if (translucentMaterial == null)
            {
                translucentMaterial = Resources.Load<Material>("TranslucentMat");
            }
            if (translucentMaterial == null)
            {
                translucentMaterial = RuntimeMaterials.Unlit(RuntimeMaterials.UnlitTransparentFog, "TranslucentMat");
                translucentMaterial.renderQueue = 3000;
            }

            var names = new List<string>();
            // Latin-1 reads one char per byte, as the record names are read.
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(GameFiles.X, ObjectFile)), Encoding.Latin1))
            {
                var stream = reader.BaseStream;
                for (long address = 0; address + NameOffset + NameLength <= stream.Length;)
                {
                    stream.Seek(address, SeekOrigin.Begin);
                    if (new string(reader.ReadChars(4)) != "OBJX")
                    {
                        Debug.LogError($"{ObjectFile}: no OBJX record at {address}; the models after it are not read.");
                        break;
                    }
                    var size = reader.ReadInt32();
                    stream.Seek(address + NameOffset, SeekOrigin.Begin);
                    var name = new string(Extensions.TrimNullCharacters(reader.ReadChars(NameLength)));
                    if (!objectsDict.ContainsKey(name))
                    {
                        OBJX.ReadOBJX(reader, (int)address, name);
                    }
                    names.Add(name);
                    address += 8 + size;
                }
            }
            objectIndiceNames = names.ToArray();
        }

        /// <summary>The mesh of the model at an index of the object file; null when there is none.</summary>
        public static Mesh GetMesh(int model)
        {
            return model >= 0 && model < objectIndiceNames.Length &&
                   objectsDict.TryGetValue(objectIndiceNames[model], out var found) ? found.mesh : null;
        }

        /// <summary>
        /// A new object drawing the named model, at the origin; a negative layer keeps the default one.
        /// Null when the model is not loaded.
        /// </summary>
        public static GameObject SpawnObjectWithMesh(string model, int layer)
        {
            if (!objectsDict.TryGetValue(model, out var found))
            {
                return null;
            }

            var go = new GameObject(model);
            if (layer >= 0)
            {
                go.layer = layer;
            }
            go.AddComponent<MeshFilter>().sharedMesh = found.mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = found.materials;
            return go;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using VRopter.Traffic;
using VRopter.UI;
using VRopter2K.LorroliaBMP;
using VRopter2K.MAX;
using Xunit;

namespace VRopter.Tests
{
    // A game folder with the palette (dash5.bmp), the multi-image bitmaps and an object file, loaded into
    // MAX once for the class: the models and textures are process-wide, as in the game, so they are
    // forgotten afterwards, and a city loaded by another test reads its own folder.
    public sealed class ModelFolder : IDisposable
    {
        public static readonly Dictionary<string, int> CarBands = new Dictionary<string, int>
        {
            ["AUTO"] = 128, ["AUTO2"] = 80, ["AUTO3"] = 160, ["AUTO4"] = 128, ["AUTO5"] = 48, ["AUTO6"] = 80
        };

        readonly GameFolder game = new GameFolder();

        public ModelFolder()
        {
            // Palette entry i is (i, 255 - i, 255 - i): its red gives the index back, and entries past 170 are red.
            UiTests.WriteBmp(Path.Combine(GameFiles.Bmp, "dash5.bmp"), 1, 1, (x, y) => 0,
                Enumerable.Range(0, 256).Select(i => new Color32((byte)i, (byte)(255 - i), (byte)(255 - i), 255)).ToArray());
            WriteImages("sim3d", 41, 2, 39, 40);
            WriteImages("sky", 6, 4, 5);
            WriteImages("skydark", 4);

            var models = new MemoryStream();
            // HOUSE: a textured wall (page 2, cell 13), a colour wall, a wall with sim3d image 3, a light
            // and a smoke marker.
            var house = new[]
            {
                new Vector3(0, 0, 0), new Vector3(2, 0, 0), new Vector3(2, 2, 0), new Vector3(0, 2, 0),
                new Vector3(0, 0, 1), new Vector3(2, 0, 1), new Vector3(2, 2, 1), new Vector3(0, 2, 1),
                new Vector3(1, 3, 0), new Vector3(1, 3, 1),
                new Vector3(3, 0, 0), new Vector3(3, 0, 1), new Vector3(3, 2, 1), new Vector3(3, 2, 0),
            };
            Record(models, "HOUSE", house, Face(18, 13, 2, 0, 1, 2, 3), Face(15, 20, 0, 4, 5, 6, 7),
                Face(25, 5, 0, 8), Face(26, 3, 0, 9), Face(13, 3, 0, 10, 11, 12, 13));
            // Cars: a body in the model's paint band, a window, a headlight beam, white headlights in
            // front (+z) and a red rear lamp.
            var car = new[]
            {
                new Vector3(-0.5f, 0.5f, -1), new Vector3(0.5f, 0.5f, -1), new Vector3(0.5f, 0.5f, 1), new Vector3(-0.5f, 0.5f, 1),
                new Vector3(-0.4f, 1, -0.5f), new Vector3(0.4f, 1, -0.5f), new Vector3(0.4f, 1, 0.5f), new Vector3(-0.4f, 1, 0.5f),
                new Vector3(0, 0.5f, 1), new Vector3(1, 0.5f, 3), new Vector3(-1, 0.5f, 3),
                new Vector3(-0.3f, 0.5f, 1), new Vector3(0.3f, 0.5f, 1), new Vector3(0, 0.5f, -1),
            };
            foreach (var (name, band) in CarBands)
                Record(models, name, car, Face(15, band + 2, 0, 0, 1, 2, 3), Face(15, 2, 0, 4, 5, 6, 7),
                    Face(11, 4, 0, 8, 9, 10), Face(25, 10, 0, 11), Face(25, 10, 0, 12), Face(25, 250, 0, 13));
            // A second record of a known name.
            Record(models, "HOUSE", car, Face(15, 2, 0, 0, 1, 2, 3));
            Directory.CreateDirectory(GameFiles.X);
            File.WriteAllBytes(Path.Combine(GameFiles.X, MAX.ObjectFile), models.ToArray());

            MAX.Load();
        }

        public void Dispose()
        {
            Forget();
            game.Dispose();
        }

        /// <summary>Forgets the models and textures loaded, so the next test's city reads its own folder.</summary>
        internal static void Forget()
        {
            MAX.objectsDict.Clear();
            MAX.objectIndiceNames = Array.Empty<string>();
            MAX.colors = null;
            Textures.materials.Clear();
            Textures.textures.Clear();
            Textures.images.Clear();
            typeof(OriginalArt).GetField("palette", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(CityTextureArray).GetField("material", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // The materials OBJX made from these textures go too, so a folder loaded later makes its own.
            foreach (string cache in new[] { "colorMaterials", "translucentMaterials", "terrainCellMaterials" })
                ((System.Collections.IDictionary)typeof(OBJX).GetField(cache, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        }

        // Sheets (256 x 256) at the given images, 1 x 1 images elsewhere. A sheet's pixel is 16 + its cell,
        // except the first file row of each cell, which is 200.
        static void WriteImages(string name, int count, params int[] sheets)
        {
            using var w = new BinaryWriter(File.Create(Path.Combine(GameFiles.Bmp, name + ".bmp")));
            w.Write(0L);
            w.Write(count);
            w.Write(1);
            w.Write(new byte[12]);
            for (int i = 0; i < count; i++)
            {
                int size = sheets.Contains(i) ? 256 : 1;
                w.Write(size);
                w.Write(size);
                w.Write(0);
                w.Write(new byte[size * 4]);
                for (int row = 0; row < size; row++)
                    for (int x = 0; x < size; x++)
                        w.Write((byte)(size == 1 ? 5 : row % 32 == 0 ? 200 : 16 + row / 32 * 8 + x / 32));
            }
        }

        // An OBJX record: header, points in 1/2^18 units, then the faces; a quad's UVs span the cell.
        static void Record(Stream file, string name, Vector3[] points, params byte[][] faces)
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write((ushort)points.Length);
            w.Write((ushort)faces.Length);
            w.Write(new byte[12]);
            w.Write(Encoding.Latin1.GetBytes(name.PadRight(88, '\0')));
            w.Write(new byte[12]);
            foreach (var p in points)
            {
                w.Write((int)(p.x * 262144));
                w.Write((int)(p.y * 262144));
                w.Write((int)(p.z * 262144));
            }
            foreach (var face in faces) w.Write(face);
            var head = new BinaryWriter(file);
            head.Write(Encoding.ASCII.GetBytes("OBJX"));
            head.Write((int)body.Length);
            head.Write(body.ToArray());
        }

        static byte[] Face(int type, int texNum, int texFile, params int[] points)
        {
            var w = new BinaryWriter(new MemoryStream());
            w.Write(Encoding.ASCII.GetBytes("FACE"));
            w.Write(0);
            w.Write((ushort)points.Length);
            w.Write((ushort)0);
            w.Write((ushort)0);
            w.Write(0u);
            w.Write((byte)type);
            w.Write((byte)texNum);
            w.Write((byte)texFile);
            foreach (int p in points) w.Write((ushort)p);
            for (int i = 0; i < points.Length; i++)
            {
                w.Write(i == 1 || i == 2 ? 0x10000 : 0);
                w.Write(i >= 2 ? 0x10000 : 0);
            }
            return ((MemoryStream)w.BaseStream).ToArray();
        }
    }

    public class ModelTests : IClassFixture<ModelFolder>
    {
        static Color Palette(int i) => MAX.colors[i];

        [Fact]
        public void LoadsObjectFileIntoModels()
        {
            Assert.Equal(new[] { "HOUSE", "AUTO", "AUTO2", "AUTO3", "AUTO4", "AUTO5", "AUTO6", "HOUSE" }, MAX.objectIndiceNames);
            var house = MAX.objectsDict["HOUSE"];
            Assert.Same(house.mesh, MAX.GetMesh(0));
            Assert.Same(house.mesh, MAX.GetMesh(7));
            Assert.Null(MAX.GetMesh(8));

            // One submesh per face group, in file order; markers give no geometry.
            Assert.Equal("18,2,13|15,0,20|13,0,3", house.mesh.name);
            Assert.Equal(3, house.mesh.subMeshCount);
            Assert.Equal(12, house.mesh.vertexCount);
            Assert.All(Enumerable.Range(0, 3), s => Assert.Equal(6, house.mesh.GetIndices(s).Length));
            Assert.Equal(new Vector3(3, 2, 1), house.mesh.bounds.max);

            // Cell 13 of page 2 belongs to the group of 12; colour 20 is read 8 entries on.
            Assert.Equal(12, house.styles[0].slice);
            Assert.Equal(new Color32(255, 255, 255, 255), house.styles[0].color);
            Assert.Same(Textures.materials["sim3d"][2][12], house.materials[0]);
            Assert.Equal(CityTextureArray.WhiteSlice, house.styles[1].slice);
            Assert.Equal((Color32)Palette(28), house.styles[1].color);
            Assert.Equal(Palette(28), RuntimeMaterials.GetBaseColor(house.materials[1]));
            Assert.False(house.styles[2].UsesArray);
            Assert.Same(Textures.materials["sim3d"][3][0], house.materials[2]);

            Assert.Equal(new[] { new Vector3(1, 3, 0) }, house.lightVertices);
            Assert.Equal(new[] { Palette(5) }, house.lightColors);
            Assert.Equal(new[] { new Vector3(1, 3, 1) }, house.smokeVertices);
            Assert.Equal(new[] { 3 }, house.smokeClasses);
            Assert.Empty(house.spotVertices);

            // The headlight beam copies the translucent material with sim3d image 4.
            var beam = MAX.objectsDict["AUTO"].materials[2];
            Assert.True(beam.renderQueue > 2500);
            Assert.Same(Textures.textures["sim3d"][4][0], RuntimeMaterials.GetBaseMap(beam));
        }

        [Fact]
        public void DecodesMultiImageBitmapIntoCells()
        {
            var page = Textures.textures["sim3d"][2];
            Assert.Equal(64, page.Length);
            Assert.Single(Textures.textures["sim3d"][0]);
            Assert.Equal("2,9", Textures.materials["sim3d"][2][9].name);
            // Cell 9 is the second cell of the second file row; its first file row becomes the texture's top.
            var pixels = page[9].GetPixels32();
            Assert.Equal((Color32)Palette(16 + 9), pixels[0]);
            Assert.Equal((Color32)Palette(200), pixels[31 * 32]);

            // The city array holds the same cell at its slice, and white past the pages.
            Assert.NotNull(CityTextureArray.Material);
            var slice = new Texture2D(32, 32, TextureFormat.RGBA32, true);
            Assert.True(CityTextureArray.ReadSlice(CityTextureArray.SliceFor(2, 9), slice));
            Assert.Equal(pixels, slice.GetPixels32());
            Assert.True(CityTextureArray.ReadSlice(CityTextureArray.WhiteSlice, slice));
            Assert.All(slice.GetPixels32(), p => Assert.Equal(new Color32(255, 255, 255, 255), p));
        }

        [Fact]
        public void BuildCombinedMeshMergesTwoPlacedInstances()
        {
            var house = MAX.objectsDict["HOUSE"];
            var instances = new List<MeshUtil.MeshInstance>();
            foreach (float x in new[] { 0f, 10f })
                instances.Add(new MeshUtil.MeshInstance
                {
                    mesh = house.mesh, materials = house.materials, styles = house.styles,
                    matrix = Matrix4x4.TRS(new Vector3(x, 0, 0), Quaternion.identity, Vector3.one)
                });
            var target = new Mesh();
            var materials = new List<Material>();
            MeshUtil.BuildCombinedMesh(instances, target, materials);

            // The array faces of both houses share the atlas material; the image-3 walls share one
            // merged copy of their material.
            Assert.Equal(24, target.vertexCount);
            Assert.Equal(2, target.subMeshCount);
            Assert.Same(CityTextureArray.Material, materials[0]);
            Assert.Equal(24, target.GetIndices(0).Length);
            Assert.Contains(target.GetIndices(0), i => i >= 12);
            Assert.NotSame(house.materials[2], materials[1]);
            Assert.Same(Textures.textures["sim3d"][3][0], RuntimeMaterials.GetBaseMap(materials[1]));
            Assert.Equal(12, target.GetIndices(1).Length);
            Assert.Equal(new Vector3(13, 2, 1), target.bounds.max);
            Assert.Equal(Vector3.zero, target.bounds.min);
        }

        [Fact]
        public void TrafficModelsPaintsARandomCarInItsBand()
        {
            UnityEngine.Random.InitState(7);
            var models = new TrafficModels(16f);
            Assert.True(models.HasCars);
            var variant = models[models.RandomCar()];
            var (name, source) = MAX.objectsDict.First(m => m.Value.mesh == variant.mesh && m.Key != "HOUSE");

            // The body shade (band + 2) moves to the same shade of a paint band, 16 to 208 but never 48.
            int paint = Mathf.RoundToInt(RuntimeMaterials.GetBaseColor(variant.materials[0]).r * 255) - 8 - 2;
            Assert.True(paint % 16 == 0 && paint >= 16 && paint <= 208 && paint != 48, $"paint band {paint}");
            Assert.Equal(Palette(ModelFolder.CarBands[name] + 2 + 8), RuntimeMaterials.GetBaseColor(source.materials[0]));
            Assert.Same(source.materials[1], variant.materials[1]);
            Assert.Null(variant.materials[2]);
            // The lamps are in front, so no half turn; the body (not the beam) is 2 long, 1/8 of a tile.
            Assert.Equal(Quaternion.identity, variant.modelFix);
            Assert.Equal(1f / 16f, variant.halfLength, 5);
        }
    }
}

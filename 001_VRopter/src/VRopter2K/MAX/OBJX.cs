/*
 * Reads one OBJX model from a binary stream: a header, fixed-point vertex coordinates, then FACE
 * records. Faces become triangulated meshes, thin boxes for lines, or point lists for lights,
 * smoke, trees and a lamp head. The meshes are merged, and each merged part keeps a
 * "faceType,texFile,texNum" name. CalculateMaterials parses that name back to choose both a
 * classic material and an atlas slice with a tint. The model is added to MAX.objectsDict, and the
 * unmerged per-face meshes come back in an ObjData. Material lookups read
 * Textures.materials["sim3d"], so LoadLorroliaBMPFile must have loaded that file first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using VRopter2K.LorroliaBMP;

namespace VRopter2K.MAX
{
    public static class OBJX
    {
        /// <summary>
        /// Each raw int32 coordinate is divided by scaleFactor and then multiplied by overallScale.
        /// With 262144 and 1, a raw 524288 becomes 2 units.
        /// </summary>
        public static float overallScale = 1;
        public static float scaleFactor = 262144;
        public const float TranslucentShadeAlpha = .2f;

        /// <summary>
        /// These caches keep one material per colour, per translucent cell and per terrain type.
        /// Faces with the same key share a material across every model read.
        /// </summary>
        private static readonly Dictionary<Color, Material> colorMaterials = new Dictionary<Color, Material>();
        private static readonly Dictionary<int, Material> translucentMaterials = new Dictionary<int, Material>();
        private static readonly Dictionary<int, Material> terrainCellMaterials = new Dictionary<int, Material>();

        /// <summary>
        /// The values are the raw face-type bytes of FACE records. Any other byte still casts but
        /// matches none of the branches below.
        /// </summary>
        private enum FaceType
        {
            Billboard = 2,
            Translucent = 11,
            DedicatedTexture = 13,
            SingleColor = 15,
            TextureAtlas = 18,
            ColorGradient = 19,
            Line = 20,
            Light = 25,
            Smoke = 26
        }

        /// <summary>
        /// address is an absolute offset in the stream. If the OBJX tag or any FACE tag is wrong,
        /// the method logs an error and returns null, and nothing is added to MAX.objectsDict.
        /// </summary>
        public static ObjData ReadOBJX(BinaryReader reader, int address, string OBJXname)
        {
            reader.BaseStream.Seek(address, SeekOrigin.Begin);

            var head = new char[4];
            // The tag is read as characters through the reader's encoding. A short read gives a
            // shorter string, which fails the check.
            int readCount = reader.Read(head, 0, head.Length);
            var fileFormat = new string(head, 0, readCount);
            if (fileFormat != "OBJX")
            {
                Debug.LogError("Expected OBJX tag got " + fileFormat);
                return null;
            }

            var size1 = reader.ReadInt32();
            var numPoints = reader.ReadUInt16();
            var numPolys = reader.ReadUInt16();
            reader.BaseStream.Seek(4, SeekOrigin.Current);
            var bitWidth = reader.ReadInt32();
            reader.BaseStream.Seek(4, SeekOrigin.Current);

            head = new char[88];
            readCount = reader.Read(head, 0, head.Length);
            // name2 is the 88-character name field with its null characters trimmed.
            head = Extensions.TrimNullCharacters(head);
            var name2 = new string(head, 0, head.Length);

            var coordinates = new Vector3[numPoints];
            reader.BaseStream.Seek(12, SeekOrigin.Current);
            for (int p = 0; p < numPoints; p++)
            {
                var x = reader.ReadInt32() / scaleFactor * overallScale;
                var y = reader.ReadInt32() / scaleFactor * overallScale;
                var z = reader.ReadInt32() / scaleFactor * overallScale;

                coordinates[p] = new Vector3(x, y, z);
            }

            var meshDataList = new List<MeshData>();
            var meshList = new List<Mesh>();

            var lightCoord = new List<Vector3>();
            var smokeCoord = new List<Vector3>();
            var smokeTypes = new List<int>();
            var lightColor = new List<Color>();
            var treeCoord = new List<Vector3>();
            var treeTypes = new List<int>();

            // Only objects whose name starts with LAMP get a lamp head. Their translucent faces
            // become cone points instead of mesh.
            var isLamp = OBJXname.StartsWith("LAMP");
            // Where the spotlight loop is emitted: the points of its cone faces, topped out and
            // collapsed to a single point - the head of the lamp.
            var coneCoord = new List<Vector3>();

            for (int i = 0; i < numPolys; i++)
            {
                head = new char[4];
                readCount = reader.Read(head, 0, head.Length);
                fileFormat = new string(head, 0, readCount);
                if (fileFormat != "FACE")
                {
                    Debug.LogError("Expected FACE tag got " + fileFormat);
                    return null;
                }

                // After this header the face holds vertexCount uint16 point indices, then
                // vertexCount pairs of int32 UVs.
                var faceSize = reader.ReadInt32();
                var vertexCount = reader.ReadUInt16();
                var dummy = reader.ReadUInt16();
                var brightnessCount = reader.ReadUInt16();
                var dummyCRC = reader.ReadUInt32();
                var faceType = (FaceType)reader.ReadByte();
                var texNum = reader.ReadByte(); // Texture cell number in BMP
                var texFile = reader.ReadByte(); // Internal BMP file


                var points = new ushort[vertexCount];
                var pointCoord = new Vector3[vertexCount];

                for (int b = 0; b < vertexCount; b++)
                {
                    points[b] = reader.ReadUInt16();
                    // Indices point into coordinates, so an index at or above numPoints throws.
                    pointCoord[b] = coordinates[points[b]];
                    // Single-vertex faces are only markers and never produce mesh. A Light face
                    // records its position with palette colour texNum, and a Smoke face records
                    // its position with texNum as its class.
                    if (vertexCount == 1)
                    {
                        if (faceType == FaceType.Light)
                        {
                            lightCoord.Add(coordinates[points[b]]);
                            lightColor.Add(MAX.colors[texNum]);
                        }
                        if (faceType == FaceType.Smoke)
                        {
                            smokeCoord.Add(coordinates[points[b]]);
                            smokeTypes.Add(texNum);
                        }
                    }
                }

                var uvs = new Vector2[vertexCount];
                for (int uvN = 0; uvN < vertexCount; uvN++)
                {
                    var u = reader.ReadInt32();
                    // UVs are 16.16 fixed point with V flipped. u = 0x8000 gives 0.5, and v =
                    // 0x4000 gives 1 - 0.25 = 0.75.
                    var x = 1f * u / 0x10000;
                    var v = reader.ReadInt32();
                    var y = 1f - (1f * v / 0x10000);
                    uvs[uvN] = new Vector2(x, y);
                }

                // If any UV of a translucent face lies beyond ±1000, every UV of that face is set
                // to (0.501, 0.5), so the whole face samples one spot of the texture.
                if (faceType == FaceType.Translucent)
                {
                    var wrapUVs = false;
                    for (int x = 0; x < uvs.Length; x++)
                    {
                        wrapUVs |= Mathf.Abs(uvs[x].x) > 1000 || Mathf.Abs(uvs[x].y) > 1000;
                    }

                    if (wrapUVs)
                    {
                        for (int x = 0; x < uvs.Length; x++)
                        {
                            uvs[x] = new Vector2(0.501f, 0.5f);
                        }
                    }
                }

                if (vertexCount != 1)
                {
                    if (isLamp && faceType == FaceType.Translucent)
                    {
                        coneCoord.AddRange(pointCoord);
                    }
                    else if (faceType != FaceType.Billboard)
                    {
                        Mesh m;
                        // A Line face with two points becomes a 0.08 by 0.08 box between them,
                        // with no UVs set. Every other mesh face is triangulated and given the UVs
                        // read above.
                        if (vertexCount == 2 && faceType == FaceType.Line)
                        {
                            m = MeshUtil.CreateBoxBetweenPoints(pointCoord[0], pointCoord[1], 0.08f, 0.08f);
                        }
                        else
                        {
                            m = MeshUtil.TriangulateFace(pointCoord);
                            m.uv = uvs;
                        }

                        // This name is the only link from a merged part to its material;
                        // CalculateMaterials parses it back.
                        m.name = $"{(int)faceType},{texFile},{texNum}";
                        meshList.Add(m);

                        // Keeps the unmerged mesh and the raw texture numbers for the ObjData that
                        // is returned.
                        var md = new MeshData
                        {
                            mesh = m,
                            texNum = texNum,
                            texFile = texFile
                        };
                        meshDataList.Add(md);
                    }
                    else if (faceType == FaceType.Billboard && (texNum == 7 || texNum == 24 || texNum == 30 || texNum == 31 || texNum == 32 || texNum == 33))
                    {
                        treeCoord.Add(BillboardOrigin(pointCoord[0], pointCoord[1]));
                        treeTypes.Add(texNum);
                    }
                }

            }

            var combinedMesh = new Mesh();

            // Names are joined with '|' in meshList order. CombineMeshes receives that same list,
            // and the materials and styles arrays follow the same order.
            meshList = MeshUtil.CombineMeshesByName(meshList);
            var name = string.Empty;
            for (int m = 0; m < meshList.Count; m++)
            {
                if (m == 0)
                {
                    name = meshList[m].name;
                }
                else
                {
                    name += "|" + meshList[m].name;
                }
            }

            combinedMesh = MeshUtil.CombineMeshes(meshList);
            // If CombineMeshes returns nothing, a fresh empty mesh is used, and it keeps its
            // default name.
            if (combinedMesh == null)
            {
                combinedMesh = new Mesh();
            }
            else
            {
                combinedMesh.name = name;
            }

            // Yields one material and one style for each '|' part of the name.
            var materials = CalculateMaterials(combinedMesh.name, out var styles);

            // Objects that are not lamps get an empty spotVertices array. Lamps get at most the
            // one point from LampHead.
            var model = new MAX.MeshAndMaterials
            {
                mesh = combinedMesh,
                materials = materials,
                styles = styles,
                lightVertices = lightCoord.ToArray(),
                lightColors = lightColor.ToArray(),
                smokeVertices = smokeCoord.ToArray(),
                smokeClasses = smokeTypes.ToArray(),
                treePoints = treeCoord.ToArray(),
                treeTypes = treeTypes.ToArray(),
                spotVertices = isLamp ? LampHead(coneCoord) : Array.Empty<Vector3>()
            };

            MAX.objectsDict.Add(OBJXname, model);

            return new ObjData
            {
                name = OBJXname,
                name2 = name2,
                meshData = meshDataList
            };
        }

        /// <summary>
        /// Keeps the first point's x and z and reflects the second point's height through the
        /// first. First y 3 and second y 5 give 1, which lies as far below as the second point lies
        /// above.
        /// </summary>
        private static Vector3 BillboardOrigin(Vector3 centre, Vector3 topCorner)
        {
            return new Vector3(centre.x, 2 * centre.y - topCorner.y, centre.z);
        }

        /// <summary>
        /// Keyed by exact colour value, so colours that differ in any channel get separate
        /// materials.
        /// </summary>
        public static Material ColorMaterial(Color color)
        {
            if (colorMaterials.TryGetValue(color, out var material))
            {
                return material;
            }

            material = RuntimeMaterials.Lit(color, null);
            colorMaterials[color] = material;
            return material;
        }

        /// <summary>
        /// Types 0..63 are page 20 cells and 64 upward are page 13 cells, the same convention as
        /// CityTextureArray.TerrainSlice. Each type builds its own texture once.
        /// </summary>
        private static Material TerrainCellMaterial(int type)
        {
            if (terrainCellMaterials.TryGetValue(type, out var material))
            {
                return material;
            }

            material = RuntimeMaterials.Lit(Color.white, CityTextureArray.TerrainCellTexture(type));
            material.name = $"Terrain cell {type:X2}";
            terrainCellMaterials[type] = material;
            return material;
        }

        /// <summary>
        /// Makes a copy of the shared TranslucentMat, loading it from Resources on first need. Its
        /// base map comes from the first material of sim3d image texNum, and texNum 6 and 19 also
        /// get a black base colour at alpha 0.2.
        /// </summary>
        private static Material TranslucentMaterial(int texNum)
        {
            if (translucentMaterials.TryGetValue(texNum, out var material))
            {
                return material;
            }

            if (MAX.translucentMaterial == null)
            {
                MAX.translucentMaterial = Resources.Load<Material>("TranslucentMat");
            }

            material = UnityEngine.Object.Instantiate(MAX.translucentMaterial);
            material.SetTexture(RuntimeMaterials.BaseColorMap, RuntimeMaterials.GetBaseMap(Textures.materials["sim3d"][texNum][0]));
            if (texNum == 6 || texNum == 19)
            {
                material.SetColor(RuntimeMaterials.BaseColor, new Color(0, 0, 0, TranslucentShadeAlpha));
            }

            translucentMaterials[texNum] = material;
            return material;
        }

        private static MAX.SubmeshStyle ArrayStyle(int slice, Color32 color) => new MAX.SubmeshStyle { slice = slice, color = color };

        // The lamp head: the mean of the cone points lying within the top 5% of the cone's height.
        private static Vector3[] LampHead(List<Vector3> cone)
        {
            if (cone.Count == 0)
            {
                return Array.Empty<Vector3>();
            }

            var top = float.MinValue;
            var bottom = float.MaxValue;
            foreach (var point in cone)
            {
                top = Mathf.Max(top, point.y);
                bottom = Mathf.Min(bottom, point.y);
            }

            // Example: top 10 and bottom 0 give a tip of 9.5. The topmost point always passes, so
            // count is at least 1.
            var tip = top - (top - bottom) * 0.05f;
            var sum = Vector3.zero;
            var count = 0;
            foreach (var point in cone)
            {
                if (point.y >= tip)
                {
                    sum += point;
                    count++;
                }
            }

            return new[] { sum / count };
        }

        /// <summary>
        /// Entry n of both arrays belongs to submesh n. A part that does not parse as three
        /// integers logs a warning and keeps a null material and slice -1. Face types not handled
        /// below also keep a null material.
        /// </summary>
        private static Material[] CalculateMaterials(string name, out MAX.SubmeshStyle[] styles)
        {
            var names = name.Split(new[] { '|' }, StringSplitOptions.None);
            var materials = new Material[names.Length];
            styles = new MAX.SubmeshStyle[names.Length];

            var white = new Color32(255, 255, 255, 255);
            for (int n = 0; n < names.Length; n++)
            {
                // -1 marks "no array slice"; the struct's default 0 would mean PhotoSlice.
                styles[n].slice = -1;
                var parts = names[n].Split(new[] { ',' }, StringSplitOptions.None);
                if (parts.Length != 3 || !int.TryParse(parts[0], out var faceType) ||
                    !int.TryParse(parts[1], out var texFile) || !int.TryParse(parts[2], out var texNum))
                {
                    Debug.LogWarning($"Could not process mesh name '{names[n]}'. Expected format 'faceType,texFile,texNum'.");
                    continue;
                }

                var type = (FaceType)faceType;
                if (texFile == 0)
                {
                    if (type == FaceType.Translucent)
                    {
                        materials[n] = TranslucentMaterial(texNum);
                    }
                    else if (type == FaceType.ColorGradient || type == FaceType.Line)
                    {
                        Color color;
                        // Gradient and line colours sit 8 entries further into the palette. texNum
                        // 250 would need index 258, so with a 256-entry table it logs an error and
                        // uses index 250.
                        if (texNum + 8 >= MAX.colors.Length)
                        {
                            Debug.LogError($"Colors miscalculation FaceType: {type} color: {texNum + 8}/{MAX.colors.Length}");
                            color = MAX.colors[texNum];
                        }
                        else
                        {
                            color = MAX.colors[texNum + 8];
                        }

                        materials[n] = ColorMaterial(color);
                        // Flat colours also use the white slice, tinted by the colour, so the
                        // array material can draw them.
                        styles[n] = ArrayStyle(CityTextureArray.WhiteSlice, color);
                    }
                    else if (type == FaceType.SingleColor)
                    {
                        // Only texNum 0x10..0xDF is offset by 8: 0x20 reads colour 0x28, while
                        // 0x05 and 0xE5 read their own index. The largest shifted index is 0xE7.
                        var color = texNum >= 0x10 && texNum <= 0xdf ? MAX.colors[texNum + 8] : MAX.colors[texNum];
                        materials[n] = ColorMaterial(color);
                        styles[n] = ArrayStyle(CityTextureArray.WhiteSlice, color);
                    }
                    else if (type == FaceType.DedicatedTexture)
                    {
                        // The face's own sim3d image, whole, as a translucent face's.
                        materials[n] = Textures.materials["sim3d"][texNum][0];
                    }
                }
                else
                {
                    // A page outside CityTextureArray's five pages gets slice -1 and only its
                    // classic material.
                    var slice = CityTextureArray.SliceFor(texFile, texNum);
                    if (slice >= 0)
                    {
                        styles[n] = ArrayStyle(slice, white);
                    }

                    // Terrain pages use per-cell textures. Page 13 is offset by 64 to match
                    // TerrainSlice.
                    if (texFile == 20 || texFile == 13)
                    {
                        materials[n] = TerrainCellMaterial(texFile == 20 ? texNum : 64 + texNum);
                    }
                    else if (texNum > 0 && Textures.materials["sim3d"][texFile].Length == 1)
                    {
                        materials[n] = Textures.materials["sim3d"][texFile][0];
                    }
                    else
                    {
                        // Same rounding as CityTextureArray.SliceFor, so the classic material and
                        // the array slice show the same cell. Example: texFile 40 with texNum 6
                        // uses cell 4 in both.
                        if (texFile == 2 && !CityTextureArray.IsPage2SingleCell(texNum))
                        {
                            texNum -= texNum % 4;
                        }

                        if (texFile == 39 || texFile == 40)
                        {
                            texNum -= texNum % 4;
                        }

                        materials[n] = Textures.materials["sim3d"][texFile][texNum];
                    }
                }

                if (materials[n] != null)
                {
                    // Set on every material assigned here, including cached ones that other models
                    // share.
                    materials[n].enableInstancing = true;
                }
            }
            return materials;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VRopter.UI;
using VRopter.World;

namespace VRopter.People
{
    // How a person looks: its figure (PeopleRules.Figure), head image and clothes (0..13).
    public sealed class PersonLook
    {
        public int figure;
        public int headImage;
        public int clothes;
    }

    // The drawn figure of a person, stepped through its clips one 0.08 s frame at a time.
    public interface IPersonVisual
    {
        Transform Root { get; }
        void SetAnimation(string mnemonic);
        void StepFrame();
        void Destroy();
    }

    public static class PersonVisuals
    {
        // Makes the figure for a look under a parent; null when the look can't be shown.
        public static Func<PersonLook, Transform, IPersonVisual> Create = PrivAnimFigureVisual.Create;
    }

    // The people's animation set, the ANIM section of people.df: one entry per clip of a figure,
    // its id the figure and its name the clip's four-letter mnemonic, its payload a u16 frame count
    // and a u16 cell for each frame. The cells are 16 by 32 pixel pieces of the art page
    // "figures", counted along its rows from the top left.
    public sealed class PrivAnim
    {
        public const string Page = "figures";
        public const int CellWidth = 16, CellHeight = 32;

        readonly Dictionary<(int, string), ushort[]> clips = new Dictionary<(int, string), ushort[]>();

        static PrivAnim loaded;

        // Read from people.df once the behaviours are, once a run; null while that file is missing.
        public static PrivAnim Shared => loaded
            ?? (PeopleBehaviors.Shared != null ? loaded = Read(File.ReadAllBytes(Path.Combine(GameFiles.X, "people.df"))) : null);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() => loaded = null;

        // An entry whose frames overrun its payload is skipped.
        public static PrivAnim Read(byte[] d)
        {
            var file = new DougFile(d);
            var anim = new PrivAnim();
            if (file.TryGetSection("ANIM", out var entries))
                foreach (var entry in entries)
                {
                    int at = file.Payload(entry, out int length), count = length >= 2 ? DougFile.U16(d, at) : 0;
                    if (count > 0 && 2 + count * 2 <= length)
                        anim.clips[(entry.id, entry.name)] = Enumerable.Range(0, count).Select(i => (ushort)DougFile.U16(d, at + 2 + i * 2)).ToArray();
                }
            return anim;
        }

        public bool Has(int figure, string clip) => clip != null && clips.ContainsKey((figure, clip));

        public int FrameCount(int figure, string clip) => Has(figure, clip) ? clips[(figure, clip)].Length : 0;

        public int Cell(int figure, string clip, int frame) => clips[(figure, clip)][frame];
    }

    // A figure of the animation set under its own object, which the owner moves and turns: two
    // crossed upright faces showing the current frame's cell, tinted by the clothes, drawn while
    // the object is active.
    public sealed class PrivAnimFigureVisual : IPersonVisual
    {
        // A standing figure is as tall as a person's 16-unit body.
        public static float StandingHeight => 16f * SimSpace.WorldPerUnit;

        // One mesh a frame, shared by everyone showing it; one material a clothing colour.
        static readonly Dictionary<(int, string, int), Mesh> frames = new Dictionary<(int, string, int), Mesh>();
        static readonly Material[] clothing = new Material[14];
        static readonly uint[] ClothesTint =
        {
            0xFFFFFF, 0xC04040, 0x4060C0, 0x40A050, 0xD0C050, 0x8050A0, 0xE08030,
            0x50B0C0, 0x808080, 0x303030, 0xE0A0B0, 0x806040, 0xA0D070, 0x202060,
        };

        readonly PrivAnim anim;
        readonly int figure;
        readonly MeshFilter body;
        string clip;
        int frame;

        public Transform Root { get; }

        PrivAnimFigureVisual(PrivAnim anim, PersonLook look, Transform parent)
        {
            this.anim = anim;
            figure = look.figure;
            Root = new GameObject("Figure " + look.figure).transform;
            Root.SetParent(parent, false);
            var part = new GameObject("Body");
            part.transform.SetParent(Root, false);
            body = part.AddComponent<MeshFilter>();
            part.AddComponent<Drawn>().material = Clothing(look.clothes);
        }

        // Draws the body's frame each frame it is shown, on the body's layer.
        sealed class Drawn : MonoBehaviour
        {
            public Material material;
            MeshFilter filter;

            void LateUpdate()
            {
                if (filter == null) filter = GetComponent<MeshFilter>();
                if (filter.sharedMesh != null)
                    Graphics.RenderMesh(new RenderParams(material) { layer = gameObject.layer }, filter.sharedMesh, 0, transform.localToWorldMatrix);
            }
        }

        public static IPersonVisual Create(PersonLook look, Transform parent)
        {
            if (look == null || PrivAnim.Shared == null) return null;
            return new PrivAnimFigureVisual(PrivAnim.Shared, look, parent);
        }

        // A clip the figure doesn't have leaves the current one playing.
        public void SetAnimation(string mnemonic)
        {
            if (mnemonic == clip || !anim.Has(figure, mnemonic)) return;
            clip = mnemonic;
            frame = 0;
            Show();
        }

        public void StepFrame()
        {
            if (clip == null) return;
            frame = (frame + 1) % anim.FrameCount(figure, clip);
            Show();
        }

        public void Destroy()
        {
            if (Root != null) UnityEngine.Object.Destroy(Root.gameObject);
        }

        void Show()
        {
            if (!frames.TryGetValue((figure, clip, frame), out Mesh mesh) || mesh == null)
                frames[(figure, clip, frame)] = mesh = FrameMesh($"Figure {figure} {clip} {frame}", anim.Cell(figure, clip, frame));
            body.sharedMesh = mesh;
        }

        static Material Clothing(int clothes)
        {
            clothes = Mathf.Clamp(clothes, 0, clothing.Length - 1);
            if (clothing[clothes] == null)
            {
                uint rgb = ClothesTint[clothes];
                clothing[clothes] = RuntimeMaterials.Lit(new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255),
                    OriginalArt.Load(PrivAnim.Page).texture);
                clothing[clothes].name = "Clothes " + clothes;
            }
            return clothing[clothes];
        }

        // Two faces crossed at right angles through the figure's upright axis, each seen from both
        // sides, standing on the origin, with the cell's part of the page; a cell past the page's
        // end shows the first.
        static Mesh FrameMesh(string name, int cell)
        {
            ArtPage page = OriginalArt.Load(PrivAnim.Page);
            int columns = Mathf.Max(1, page.width / PrivAnim.CellWidth);
            int x = cell % columns * PrivAnim.CellWidth, y = cell / columns * PrivAnim.CellHeight;
            if (y + PrivAnim.CellHeight > page.height) x = y = 0;
            float u0 = (float)x / page.width, u1 = Mathf.Min(1f, (float)(x + PrivAnim.CellWidth) / page.width);
            // The page counts y down from the top, the texture up from the bottom.
            float v1 = 1f - (float)y / page.height, v0 = Mathf.Max(0f, 1f - (float)(y + PrivAnim.CellHeight) / page.height);

            float h = StandingHeight, w = h * PrivAnim.CellWidth / PrivAnim.CellHeight / 2f;
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            foreach (Vector3 across in new[] { Vector3.right, Vector3.forward, Vector3.left, Vector3.back })
            {
                int v = vertices.Count;
                vertices.AddRange(new[] { -across * w, across * w, -across * w + Vector3.up * h, across * w + Vector3.up * h });
                uv.AddRange(new[] { new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u0, v1), new Vector2(u1, v1) });
                triangles.AddRange(new[] { v, v + 2, v + 1, v + 1, v + 2, v + 3 });
            }
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}

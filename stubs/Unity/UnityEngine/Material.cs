// Stand-in for Unity's Material, Shader, MaterialPropertyBlock and Resources (UnityEngine): only the members this project calls.
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    // Without shader assets nothing declares a material's properties, so a material has the properties it was
    // given (or copied with): HasProperty answers for those, and a Get* of any other gives the type's default.
    public class Material : Object
    {
        Dictionary<int, object> properties = new Dictionary<int, object>();
        HashSet<string> keywords = new HashSet<string>();
        int queue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            properties = new Dictionary<int, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
            queue = source.queue;
            enableInstancing = source.enableInstancing;
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }

        // -1 (the default) stands for the shader's own queue, Geometry (2000), for every shader here.
        public int renderQueue
        {
            get => queue >= 0 ? queue : 2000;
            set => queue = value;
        }

        // The main colour and texture under their default names.
        public Color color => GetColor("_Color");
        public Texture mainTexture => GetTexture("_MainTex");
        public string[] shaderKeywords => keywords.ToArray();

        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => properties.ContainsKey(nameID);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => properties[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => properties[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => properties[nameID] = value;

        // Kept as the texture's _ST vector (scale in x and y, offset in z and w).
        public void SetTextureScale(string name, Vector2 value)
        {
            int id = Shader.PropertyToID(name + "_ST");
            Vector4 st = properties.TryGetValue(id, out object old) ? (Vector4)old : new Vector4(1f, 1f, 0f, 0f);
            properties[id] = new Vector4(value.x, value.y, st.z, st.w);
        }

        public float GetFloat(string name) => Get<float>(Shader.PropertyToID(name));
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Get<Color>(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);

        T Get<T>(int nameID) => properties.TryGetValue(nameID, out object value) && value is T t ? t : default;

        internal override Object Clone(Transform parent) => new Material(this) { name = name + "(Clone)" };
    }

    public sealed class Shader : Object
    {
        // The engine's and the render pipeline's shaders the code asks for; the project's own shaders
        // (VRopter/..., Hidden/VRopter/...) are assets this build does not have.
        static readonly HashSet<string> shipped = new HashSet<string> { "HDRP/Lit", "HDRP/Unlit", "HDRP/Decal", "Unlit/Color" };
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();

        Shader(string name)
        {
            this.name = name;
        }

        public bool isSupported => true;

        public static Shader Find(string name)
        {
            if (!shipped.Contains(name)) return null;
            if (!found.TryGetValue(name, out Shader shader)) found[name] = shader = new Shader(name);
            return shader;
        }

        internal static Shader Asset(string path)
        {
            if (!found.TryGetValue(path, out Shader shader)) found[path] = shader = new Shader(path);
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        public static void SetGlobalFloat(int nameID, float value) => globals[nameID] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => globals[nameID] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => globals[nameID] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetVectorArray(int nameID, Vector4[] values) => this.values[nameID] = (Vector4[])values.Clone();
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
    }

    /// <summary>
    /// The game's own Resources folder (001_VRopter/Resources, copied beside the game): a shader asset
    /// there loads by its path; every other asset is one this build does not have.
    /// </summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object =>
            typeof(T) == typeof(Shader) && File.Exists(Path.Combine(AppContext.BaseDirectory, "Resources", path + ".shader"))
                ? Shader.Asset(path) as T : null;
    }
}

using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// Single HDRP-native material factory.
///   - Templates live in Assets/Resources/HDRP so variants ship in builds.
///   - Runtime instances clone the templates — template settings (e.g. transparent
///     sorting priority on street lights) are preserved.
///   - The fallback lit shader prefers "VRopter/Lit" and falls back to plain HDRP/Lit.
/// </summary>
public static class RuntimeMaterials
{
    public static readonly int BaseColor    = Shader.PropertyToID("_BaseColor");
    public static readonly int BaseColorMap = Shader.PropertyToID("_BaseColorMap");
    public static readonly int EmissiveColor = Shader.PropertyToID("_EmissiveColor");

    public const string LitTemplatePath = "HDRP/RuntimeLit";
    private static Material litTemplate;
    private static Shader litShader;

    public static Shader LitShader
    {
        get
        {
            // The result is cached after the first lookup, so a shader that loads later is not
            // picked up once one has been found.
            if (litShader == null) litShader = Shader.Find("VRopter/Lit");
            if (litShader == null) litShader = Shader.Find("HDRP/Lit");
            return litShader;
        }
    }

    /// <summary>
    /// HDMaterial.ValidateMaterial aligns a material's keyword set against
    /// ITS shader. A "VRopter/Lit" material is validated against HDRP/Lit
    /// and then given its own shader back.
    /// </summary>
    public static void Validate(Material material)
    {
        Shader original = material.shader;
        // Only a "VRopter/Lit" material is swapped, and only when HDRP/Lit can be found; any other
        // material is validated against its own shader.
        Shader variant = original != null && original.name == "VRopter/Lit"
            ? Shader.Find("HDRP/Lit")
            : null;
        if (variant == null)
        {
            HDMaterial.ValidateMaterial(material);
            return;
        }
        material.shader = variant;
        HDMaterial.ValidateMaterial(material);
        // The swap back is needed because validation only sets keywords; the material must still
        // render with its own shader.
        material.shader = original;
    }

    public const string UnlitOpaque = "HDRP/UnlitOpaque";
    public const string UnlitEmissiveMap = "HDRP/UnlitEmissiveMap";
    public const string UnlitCutout = "HDRP/UnlitCutout";
    public const string UnlitTransparentFog = "HDRP/UnlitTransparentFog";
    public const string UnlitTransparent = "HDRP/StreetLightPool";
    /// <summary>
    /// Clone a registered HDRP template. The clone's shader is the
    /// template's; if the template is missing, HDRP/Unlit (or Unlit/Color)
    /// is used instead.
    /// </summary>
    public static Material Unlit(string templatePath, string name)
    {
        Material template = Resources.Load<Material>(templatePath);
        Material material;
        if (template != null)
            material = new Material(template);
        else
        {
            Debug.LogWarning($"[RuntimeMaterials] Resources/{templatePath} missing; variant may be stripped in builds.");
            Shader fallback = Shader.Find("HDRP/Unlit");
            material = new Material(fallback != null ? fallback : Shader.Find("Unlit/Color"));
        }
        material.name = name;
        return material;
    }

    // Clone the HDRP/RuntimeLit template: shader and every rendering state
    // (opaque queue, shadow casting, etc.) are baked into the asset, not set
    // per-material.
    public static Material Lit(Color color, Texture baseMap = null)
    {
        // The template is loaded once and cached, while a missing template is looked up again on
        // every call.
        if (litTemplate == null)
            litTemplate = Resources.Load<Material>(LitTemplatePath);
        Material material;
        if (litTemplate != null)
        {
            material = new Material(litTemplate);
        }
        else
        {
            // Template asset missing (pipeline missing or stripped): emulate
            // the scene's non-shiny materials with an explicit zero smoothness.
            Debug.LogWarning($"[RuntimeMaterials] Resources/{LitTemplatePath} missing; run VRopter > Migrate to HDRP.");
            material = new Material(LitShader);
            // This is set before Validate so the keyword pass sees the final value.
            material.SetFloat("_Smoothness", 0f);
            Validate(material);
        }
        // The tint and texture are set after cloning, so they override whatever the template
        // holds; with a null map the template's own texture stays.
        material.SetColor(BaseColor, color);
        if (baseMap != null)
            material.SetTexture(BaseColorMap, baseMap);
        material.enableInstancing = true;
        return material;
    }

    public static Material Water(Texture baseMap)
    {
        GameManager manager = GameManager.Instance;
        // Without a GameManager, every water setting falls back to the literal default written
        // beside it.
        Material material = Lit(manager != null ? manager.waterTint : Color.white, baseMap);
        material.name = "Original Water";
        // Water is a lit, reflective surface rather than rendered unlit.
        material.SetFloat("_Metallic", manager != null ? manager.waterMetallic : 0.0f);
        // Smooth, clear water reflects nearby bright lights.
        material.SetFloat("_Smoothness", manager != null ? manager.waterSmoothness : 0.92f);
        // No clear coat unless the game manager asks for one.
        material.SetFloat("_CoatMask", manager != null ? manager.waterCoatMask : 0.0f);
        // Feed the screen-space-reflection accumulation (rippled reflections
        // of the scene). HDRP/Lit silently skips SSR unless this is on.
        material.SetFloat("_ReceivesSSR", 1.0f);
        // The transparent variant is enabled too, so reflections are received whichever surface
        // type the template uses.
        material.SetFloat("_ReceivesSSRTransparent", 1.0f);
        // Ripples need a normal-mapped surface: procedural value-noise
        // normals, tiled across the water.
        material.SetTexture("_NormalMap", RippleNormalMap());
        material.SetFloat("_NormalScale", manager != null ? manager.waterRippleStrength : 0.3f);
        float tiling = manager != null ? manager.waterRippleTiling : 4.0f;
        material.SetTextureScale("_NormalMap", new Vector2(tiling, tiling));
        // Validation runs after all properties are set so the keywords match the normal map and
        // SSR flags, even when the template was cloned.
        Validate(material);
        return material;
    }

    private static Texture2D rippleNormalMap;

    private static Texture2D RippleNormalMap()
    {
        // The map is built once and shared by every water material, so changing it affects all of
        // them.
        if (rippleNormalMap != null)
            return rippleNormalMap;

        // Bilinear value noise (fixed seed: identical every run), then the
        // heightfield normal from its own finite differences.
        const int n = 128;
        float[,] grid = new float[8, 8];
        // The fixed seed makes the ripple pattern identical on every run.
        var rnd = new System.Random(1996);
        for (int x = 0; x < 8; x++)
            for (int y = 0; y < 8; y++)
                grid[x, y] = (float)rnd.NextDouble();
        var height = new float[n, n];
        for (int x = 0; x < n; x++)
        {
            for (int y = 0; y < n; y++)
            {
                // Each texel maps onto the 8x8 grid at 1/16 cell per texel (128 / 8 = 16), so x =
                // 24 gives gx = 1.5, cell 1, halfway across.
                float gx = x / (float)n * 8f, gy = y / (float)n * 8f;
                int gxi = (int)gx, gyi = (int)gy;
                float tx = Mathf.SmoothStep(0f, 1f, gx - gxi);
                float ty = Mathf.SmoothStep(0f, 1f, gy - gyi);
                // The far corner wraps to cell 0 at the grid edge, so the noise itself is periodic
                // over 128 texels and matches the wrapped differences below.
                int gx1 = (gxi + 1) % 8, gy1 = (gyi + 1) % 8;
                height[x, y] = Mathf.Lerp(
                    Mathf.Lerp(grid[gxi, gyi], grid[gx1, gyi], tx),
                    Mathf.Lerp(grid[gxi, gy1], grid[gx1, gy1], tx), ty);
            }
        }

        var pixels = new Color32[n * n];
        for (int x = 0; x < n; x++)
        {
            for (int y = 0; y < n; y++)
            {
                // Periodic central differences (wrapping indices) so the
                // tiling has no seam at the texture edges.
                float dx = height[(x + 1) % n, y] - height[(x + n - 1) % n, y];
                float dy = height[x, (y + 1) % n] - height[x, (y + n - 1) % n];
                // The factor 8 steepens the slopes before normalizing; with dx = dy = 0 the normal
                // is (0, 0, 1), which encodes as (127, 127, 255).
                Vector3 nrm = new Vector3(-dx * 8f, -dy * 8f, 1f).normalized;
                pixels[y * n + x] = new Color32(
                    (byte)((nrm.x * 0.5f + 0.5f) * 255f),
                    (byte)((nrm.y * 0.5f + 0.5f) * 255f),
                    (byte)((nrm.z * 0.5f + 0.5f) * 255f), 255);
            }
        }
        // The texture is created as linear (last argument true) so the encoded normal is not
        // gamma-converted, with mipmaps for distant tiling.
        rippleNormalMap = new Texture2D(n, n, TextureFormat.RGBA32, true, true)
        {
            name = "Water Ripple Normals",
            wrapMode = TextureWrapMode.Repeat,
        };
        rippleNormalMap.SetPixels32(pixels);
        rippleNormalMap.Apply();
        return rippleNormalMap;
    }

    /// <summary>
    /// Materials without _BaseColor report white instead of failing.
    /// </summary>
    public static Color GetBaseColor(Material material)
    {
        return material.HasProperty(BaseColor) ? material.GetColor(BaseColor) : Color.white;
    }

    public static Texture GetBaseMap(Material material)
    {
        return material.HasProperty(BaseColorMap) ? material.GetTexture(BaseColorMap) : null;
    }
}

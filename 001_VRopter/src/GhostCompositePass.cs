/*
 * Overlays the ghost cameras' captures onto the camera colour with one full-screen draw. Each
 * frame it fills a reused property block, with one capture texture and one offset per ghost slot,
 * plus the wrap centre, period and terrain extent read from WorldWrap. It skips the frame while
 * the material, the stack or the wrap is missing, no ghost is active, or the wrap is not ready.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using VRopter.Missions;

/// <summary>
/// Composites the ghost camera captures of the wrapped world over the camera
/// colour, using the world wrap's centre, period and terrain extent.
/// </summary>
public class GhostCompositePass : CustomPass
{
    /// <summary>Null or inactive makes the pass a no-op.</summary>
    public GhostCameraStack stack;

    static readonly int WrapParamsId = Shader.PropertyToID("_WrapParams");
    static readonly int OffsetsId = Shader.PropertyToID("_GhostOffset");
    /// <summary>
    /// The loop indexes this array by ghost slot, so it needs at least GhostCameraStack.MaxGhosts
    /// entries.
    /// </summary>
    static readonly int[] CaptureIds =
    {
        Shader.PropertyToID("_GhostCapture0"),
        Shader.PropertyToID("_GhostCapture1"),
        Shader.PropertyToID("_GhostCapture2"),
    };

    Material material;

    /// <summary>
    /// Reused across frames, so every slot is rewritten on each call rather than relying on earlier
    /// values.
    /// </summary>
    readonly MaterialPropertyBlock block = new();
    readonly Vector4[] offsets = new Vector4[GhostCameraStack.MaxGhosts];

    protected override void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd)
    {
        material = CoreUtils.CreateEngineMaterial(Shader.Find("Hidden/VRopter/GhostComposite"));
    }

    protected override void Execute(CustomPassContext ctx)
    {
        WorldWrap wrap = WorldWrap.Instance;
        if (material == null || stack == null || !stack.AnyActive
            || wrap == null || !wrap.Ready)
        {
            return;
        }

        for (int i = 0; i < GhostCameraStack.MaxGhosts; i++)
        {
            GhostCameraStack.Ghost ghost = stack.ghosts[i];
            // A slot counts as on only when the ghost exists, is active and has a capture. An
            // offset's w of 1 marks the slot as live for the shader, while off slots get a zero
            // vector and a black texture so a capture left from an earlier frame is not sampled.
            bool on = ghost != null && ghost.active && ghost.capture != null;
            offsets[i] = on
                ? new Vector4(ghost.offset.x, ghost.offset.y, 1f, 0f)
                : Vector4.zero;
            block.SetTexture(CaptureIds[i],
                on ? ghost.capture : Texture2D.blackTexture);
        }
        block.SetVectorArray(OffsetsId, offsets);
        // Packing: x and y hold the wrap centre's world x and z, z holds the period and w the
        // terrain extent.
        block.SetVector(WrapParamsId,
            new Vector4(wrap.Centre.x, wrap.Centre.z, wrap.Period, wrap.TerrainExtent));

        CoreUtils.SetRenderTarget(ctx.cmd, ctx.cameraColorBuffer);
        CoreUtils.DrawFullScreen(ctx.cmd, material, block);
    }

    protected override void Cleanup()
    {
        CoreUtils.Destroy(material);
    }
}

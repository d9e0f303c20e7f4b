/*
 * Pixelates the camera colour as an HDRP custom pass. Setup creates the material and a
 * half-precision copy target that follows the camera size. Each Execute copies the current colour
 * into that target and draws the shader full-screen back onto the colour buffer, passing the block
 * size from GraphicsFeatures. The pass does nothing while the toggle is off or the shader was not
 * found, and Cleanup frees both resources.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// Full-screen block pixelation of the camera colour while
/// GraphicsFeatures.PixelatedClouds is on; the block size comes from
/// GraphicsFeatures.CloudPixelSize.
/// </summary>
public class CloudPixelatePass : CustomPass
{
    static readonly int SourceId = Shader.PropertyToID("_PixelateSource");
    static readonly int BlockId = Shader.PropertyToID("_BlockSize");

    Material material;
    RTHandle copy;

    protected override void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd)
    {
        material = CoreUtils.CreateEngineMaterial(Shader.Find("Hidden/VRopter/CloudPixelate"));
        // Vector2.one scales the copy to the full camera resolution, and TextureXR slices and
        // dimension let it hold every eye when rendering in XR.
        copy = RTHandles.Alloc(Vector2.one, TextureXR.slices, dimension: TextureXR.dimension,
            colorFormat: UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16B16A16_SFloat,
            useDynamicScale: true, name: "Cloud Pixelate Copy");
    }

    protected override void Execute(CustomPassContext ctx)
    {
        if (!GraphicsFeatures.PixelatedClouds || material == null)
        {
            return;
        }

        // The shader reads from the copy while writing to the camera colour, because one target
        // cannot be sampled and rendered to in the same draw.
        HDUtils.BlitCameraTexture(ctx.cmd, ctx.cameraColorBuffer, copy);
        ctx.propertyBlock.SetTexture(SourceId, copy);
        ctx.propertyBlock.SetFloat(BlockId, GraphicsFeatures.CloudPixelSize);

        CoreUtils.SetRenderTarget(ctx.cmd, ctx.cameraColorBuffer);
        CoreUtils.DrawFullScreen(ctx.cmd, material, ctx.propertyBlock);
    }

    protected override void Cleanup()
    {
        CoreUtils.Destroy(material);
        copy?.Release();
    }
}

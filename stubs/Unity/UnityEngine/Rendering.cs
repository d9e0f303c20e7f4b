// Stand-in for Unity's Graphics, RenderParams, Texture2DArray (UnityEngine) and HDRP's HDMaterial: only the members this project calls.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Slices of 32-bit pixels (RGBA32, the format the code makes them in), mip 0 only, rows bottom-up.
    public sealed class Texture2DArray : Texture
    {
        internal readonly Color32[][] slices;

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            mipmapCount = mipChain ? 1 + (int)Math.Log2(Math.Max(width, height)) : 1;
            slices = new Color32[depth][];
            for (int i = 0; i < depth; i++) slices[i] = new Color32[width * height];
        }

        public void SetPixelData<T>(T[] data, int mipLevel, int element, int sourceDataStartIndex = 0) where T : struct
        {
            if (mipLevel != 0) throw new ArgumentException("Only mip level 0 holds pixel data in this stand-in.");
            Span<byte> slice = MemoryMarshal.AsBytes(slices[element].AsSpan());
            MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex)).Slice(0, slice.Length).CopyTo(slice);
        }

        // Nothing is uploaded; the slices stay as they are, and copies on the "GPU" (CopyTexture) still read them.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat;
            worldBounds = default;
            shadowCastingMode = ShadowCastingMode.Off;
            receiveShadows = false;
        }

        public Material material { get; set; }
        public Bounds worldBounds { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }

    // Nothing is drawn; each call is counted for the screen listing. Instanced draws still refuse a material
    // without instancing, as Unity does.
    public static class Graphics
    {
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld) =>
            StandIn.Engine.Draw(mesh, rparams.material, 1);

        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData,
            int instanceCount = -1, int startInstance = 0) where T : unmanaged =>
            Instanced(rparams, mesh, instanceCount < 0 ? instanceData.Length - startInstance : instanceCount);

        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, List<T> instanceData,
            int instanceCount = -1, int startInstance = 0) where T : unmanaged =>
            Instanced(rparams, mesh, instanceCount < 0 ? instanceData.Count - startInstance : instanceCount);

        static void Instanced(RenderParams rparams, Mesh mesh, int instances)
        {
            if (!rparams.material.enableInstancing)
                throw new InvalidOperationException("Material needs to enable instancing for use with RenderMeshInstanced.");
            StandIn.Engine.Draw(mesh, rparams.material, instances);
        }

        // Copies the pixels of mip 0 between textures and array slices of one size; the other levels hold
        // nothing here, so copying them does nothing.
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (srcMip != 0 || dstMip != 0) return;
            if (src.width != dst.width || src.height != dst.height)
                throw new ArgumentException("Graphics.CopyTexture called with mismatching texture sizes.");
            Color32[] pixels = src is Texture2DArray array ? array.slices[srcElement] : ((Texture2D)src).GetPixels32();
            if (dst is Texture2DArray target) pixels.CopyTo(target.slices[dstElement], 0);
            else ((Texture2D)dst).SetPixels32(pixels);
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public static class HDMaterial
    {
        // HDRP sets a material's keywords from its properties; with no shader to draw, there is nothing to set.
        public static bool ValidateMaterial(Material material) => true;
    }
}

// Stand-in for Unity's LayerMask (UnityEngine): only the members this project calls.
using System;

namespace UnityEngine
{
    public struct LayerMask
    {
        // Unity's built-in layers; a project's own layers would follow from 8.
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public int value;

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);

        public static implicit operator LayerMask(int bits) => new LayerMask { value = bits };
    }
}

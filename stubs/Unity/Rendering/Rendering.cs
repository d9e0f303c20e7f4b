// Stand-in for Unity's render pipeline core (UnityEngine.Rendering, UnityEngine.Experimental.Rendering): keeps the values it is given and draws nothing; only the members this project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R16G16B16A16_SFloat = 48
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension
    {
        Tex2D = 2,
        Tex2DArray = 5
    }

    public struct BitArray128
    {
        ulong low, high;

        public bool this[uint index]
        {
            set
            {
                ulong bit = 1UL << (int)(index % 64);
                if (index < 64) low = value ? low | bit : low & ~bit;
                else high = value ? high | bit : high & ~bit;
            }
        }
    }

    public struct ScriptableRenderContext
    {
    }

    // Nothing is rendered here, so no pipeline is ever current and beginContextRendering is never raised.
    public abstract class RenderPipeline
    {
    }

    public static class RenderPipelineManager
    {
        public static RenderPipeline currentPipeline => null;

        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering
        {
            add { }
            remove { }
        }
    }

    public class CommandBuffer
    {
        public void SetGlobalTexture(int nameID, RTHandle value)
        {
        }
    }

    public class RTHandle
    {
        public RenderTexture rt { get; internal set; }

        public static implicit operator Texture(RTHandle handle) => handle?.rt;

        // Drops the handle's texture; a texture the caller wrapped stays the caller's to release.
        public void Release() => rt = null;
    }

    public static class RTHandles
    {
        public static RTHandle Alloc(RenderTexture texture) => new RTHandle { rt = texture };

        /// <summary>
        /// The slices, dimension, colorFormat and useDynamicScale arguments are ignored here,
        /// though in Unity they shape the allocated texture. This stub always makes one 2D ARGBHalf
        /// texture with no depth buffer, sized once from the screen and never smaller than 1 by 1.
        /// For example, a 0.5 by 0.5 factor on a 1920 by 1080 screen gives 960 by 540.
        /// </summary>
        public static RTHandle Alloc(Vector2 scaleFactor, int slices = 1, TextureDimension dimension = TextureDimension.Tex2D,
            GraphicsFormat colorFormat = GraphicsFormat.None, bool useDynamicScale = false, string name = "")
        {
            var texture = new RenderTexture(Mathf.Max(1, Mathf.RoundToInt(Screen.width * scaleFactor.x)),
                Mathf.Max(1, Mathf.RoundToInt(Screen.height * scaleFactor.y)), 0, RenderTextureFormat.ARGBHalf) { name = name };
            return new RTHandle { rt = texture };
        }

        public static void Release(RTHandle handle) => handle?.Release();
    }

    public static class TextureXR
    {
        public static int slices => 1;
        public static TextureDimension dimension => TextureDimension.Tex2D;
    }

    public static class CoreUtils
    {
        public static Material CreateEngineMaterial(Shader shader)
        {
            if (shader == null)
            {
                Debug.LogError("Cannot create required material because shader is null");
                return null;
            }
            return new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        }

        public static void Destroy(Object obj)
        {
            if (obj != null) Object.Destroy(obj);
        }

        /// <summary>
        /// This method and DrawFullScreen record nothing in this stub. In Unity, they add a
        /// render-target switch and a full-screen draw to the command buffer.
        /// </summary>
        public static void SetRenderTarget(CommandBuffer cmd, RTHandle buffer)
        {
        }

        public static void DrawFullScreen(CommandBuffer commandBuffer, Material material,
            MaterialPropertyBlock properties = null, int shaderPassId = 0)
        {
        }
    }

    public abstract class VolumeParameter
    {
        internal VolumeParameter Copy() => (VolumeParameter)MemberwiseClone();
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        T current;

        /// <summary>
        /// The overrideState argument is dropped here. Unity keeps it in the parameter's
        /// overrideState field.
        /// </summary>
        public VolumeParameter(T value = default, bool overrideState = false)
        {
            current = value;
        }

        public virtual T value { get => current; set => current = value; }

        /// <summary>
        /// This sets only the value. Unity's Override also turns overrideState on.
        /// </summary>
        public void Override(T x) => value = x;
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class ClampedIntParameter : VolumeParameter<int>
    {
        public readonly int min, max;

        public ClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override int value { get => base.value; set => base.value = Mathf.Clamp(value, min, max); }
    }

    // The effects of a volume profile; their parameters are the public VolumeParameter fields.
    public class VolumeComponent : ScriptableObject
    {
        internal override Object Clone(Transform parent)
        {
            var copy = (VolumeComponent)base.Clone(parent);
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (field.GetValue(this) is VolumeParameter p) field.SetValue(copy, p.Copy());
            }
            return copy;
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// The overrides argument is ignored here. In Unity, true turns on overrideState for every
        /// parameter of the new component. A second Add of the same exact type throws.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (components.Any(c => c.GetType() == typeof(T)))
            {
                throw new InvalidOperationException("Component already exists in the volume");
            }
            var component = CreateInstance<T>();
            component.name = typeof(T).Name;
            components.Add(component);
            return component;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = (T)components.FirstOrDefault(c => c.GetType() == typeof(T));
            return component != null;
        }

        internal override Object Clone(Transform parent)
        {
            var copy = (VolumeProfile)base.Clone(parent);
            copy.components = components.Select(c => (VolumeComponent)c.Clone(null)).ToList();
            return copy;
        }
    }

    public class Volume : MonoBehaviour
    {
        VolumeProfile instantiated;

        public bool isGlobal = true;
        public float priority;
        public VolumeProfile sharedProfile;

        // Reading it gives the volume its own copy of the shared profile, so changes stay with this volume.
        public VolumeProfile profile
        {
            get
            {
                if (instantiated == null)
                {
                    instantiated = sharedProfile != null ? Instantiate(sharedProfile) : ScriptableObject.CreateInstance<VolumeProfile>();
                }
                return instantiated;
            }
        }

        public bool HasInstantiatedProfile() => instantiated != null;
    }
}

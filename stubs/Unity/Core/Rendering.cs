// Stand-in for UnityEngine.Rendering and HDRP: the render pipeline's context events, volumes with their profiles, Fog and LocalVolumetricFog as plain values.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public partial struct ScriptableRenderContext
    {
    }

    // Raised by Engine.Frame once a frame, with the enabled cameras, when there is one.
    public static partial class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;

        internal static void Render(ScriptableRenderContext context, List<Camera> cameras)
        {
            // Both events fire back to back with nothing drawn between them, where Unity renders
            // the cameras in between.
            beginContextRendering?.Invoke(context, cameras);
            endContextRendering?.Invoke(context, cameras);
        }
    }

    public abstract partial class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public partial class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter(T value, bool overrideState = false)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value { get => m_Value; set => m_Value = value; }
    }

    public partial class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    // Holds no value below min.
    public partial class MinFloatParameter : FloatParameter
    {
        public float min;

        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }

        public override float value { get => m_Value; set => m_Value = Math.Max(value, min); }
    }

    public partial class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public partial class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = (T)components.Find(c => c is T);
            return component != null;
        }

        // With overrides, every parameter of the new component is marked as overriding.
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            // Adding a type the profile already holds appends a second component in this stub,
            // whereas Unity's VolumeProfile.Add throws an InvalidOperationException.
            var component = ScriptableObject.CreateInstance<T>();
            foreach (var field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (field.GetValue(component) is VolumeParameter parameter) parameter.overrideState = overrides;
            components.Add(component);
            return component;
        }
    }

    public partial class Volume : Behaviour
    {
        public VolumeProfile sharedProfile;
        private VolumeProfile instantiated;

        // Reading profile makes the volume's own copy of the shared profile, once.
        public VolumeProfile profile
        {
            get
            {
                if (instantiated == null)
                {
                    instantiated = ScriptableObject.CreateInstance<VolumeProfile>();
                    if (sharedProfile != null) foreach (var component in sharedProfile.components) instantiated.components.Add(Object.Instantiate(component));
                }
                return instantiated;
            }
            set => instantiated = value;
        }

        public bool HasInstantiatedProfile() => instantiated != null;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public partial class Fog : VolumeComponent
    {
        public MinFloatParameter meanFreePath = new(400f, 1f);
    }

    public partial struct LocalVolumetricFogArtistParameters
    {
        public float meanFreePath;
    }

    public partial class LocalVolumetricFog : MonoBehaviour
    {
        public LocalVolumetricFogArtistParameters parameters = new() { meanFreePath = 10f };
    }
}

// Stand-in for Unity's render-pipeline types (UnityEngine.Rendering: ShadowCastingMode, IndexFormat, Volume, VolumeProfile,
// VolumeComponent and parameters; UnityEngine.Rendering.HighDefinition: HDRP's camera/light data, volume overrides, HDMaterial):
// plain data holders, nothing is drawn.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Plain data holders for HDRP's volume, camera and light settings; besides storing values,
    /// they keep volume-parameter override flags, pack frame settings into 128 bits, pass a few
    /// light settings to the Light component and toggle three material keywords.
    /// </summary>
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public abstract class VolumeParameter
    {
        public bool overrideState;
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public T value;
        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    public class IntParameter : VolumeParameter<int> { public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { } }
    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { } }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        // Sets the override flag of every parameter field.
        public void SetAllOverridesTo(bool state)
        {
            foreach (var f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (f.GetValue(this) is VolumeParameter p) p.overrideState = state;
        }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// Unlike HDRP, whose Add throws when the profile already holds a component of that type,
        /// this stub adds a duplicate.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var c = CreateInstance<T>();
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority, blendDistance, weight = 1f;
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Lumen }
    public enum HDLightTypeAndShape { Point }
    public enum ExposureMode { Fixed }
    public enum DepthOfFieldMode { Off }
    public enum SkyType { Gradient }
    public enum SkyAmbientMode { Dynamic }
    public enum FrameSettingsField
    {
        CustomPass, Volumetrics, AtmosphericScattering, SSR, SSAO, ContactShadows, MotionVectors, ObjectMotionVectors,
        VolumetricClouds, SSGI, RayTracing, DepthOfField, MotionBlur, LensDistortion, ChromaticAberration, Vignette,
        FilmGrain, PaniniProjection, LensFlareDataDriven, CustomPostProcess, Water, TransparentSSR,
    }

    public struct BitArray128
    {
        ulong lo, hi;
        public bool this[uint index]
        {
            get => ((index < 64 ? lo >> (int)index : hi >> (int)(index - 64)) & 1UL) != 0;
            set
            {
                ulong bit = 1UL << (int)(index % 64);
                if (index < 64) lo = value ? lo | bit : lo & ~bit; else hi = value ? hi | bit : hi & ~bit;
            }
        }
    }

    public struct FrameSettings
    {
        public BitArray128 bitDatas;
        public void SetEnabled(FrameSettingsField field, bool value) => bitDatas[(uint)field] = value;
        public bool IsEnabled(FrameSettingsField field) => bitDatas[(uint)field];
    }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum ClearColorMode { Sky, Color, None }
        public enum AntialiasingMode { None, FastApproximateAntialiasing }

        public ClearColorMode clearColorMode;
        public Color backgroundColorHDR;
        public int volumeLayerMask, probeLayerMask; // LayerMask in HDRP; int until LayerMask converts from int
        public AntialiasingMode antialiasing;
        public bool allowDynamicResolution, customRenderingSettings;
        public FrameSettings m_RenderingPathCustomFrameSettings;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
    }

    // Keeps HDRP's light settings and passes colour, range and shadows to the Light beside it.
    public class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity;
        public LightUnit lightUnit;
        public bool affectsVolumetric = true;

        /// <summary>
        /// The colorTemperature argument is ignored here; HDRP's SetColor also applies it when it
        /// is not -1.
        /// </summary>
        public void SetColor(Color color, float colorTemperature = -1f) { var l = GetComponent<Light>(); if (l != null) l.color = color; }
        /// <summary>
        /// This stub only stores the values; HDRP's SetIntensity also applies the intensity to the
        /// Light.
        /// </summary>
        public void SetIntensity(float intensity, LightUnit unit) { this.intensity = intensity; lightUnit = unit; }
        public void SetRange(float range) { var l = GetComponent<Light>(); if (l != null) l.range = range; }
        public void EnableShadows(bool enabled) { var l = GetComponent<Light>(); if (l != null) l.shadows = enabled ? LightShadows.Soft : LightShadows.None; }
    }

    public static class GameObjectExtension
    {
        // Adds a Light of the given type and its HDRP data.
        public static HDAdditionalLightData AddHDLight(this GameObject go, HDLightTypeAndShape lightTypeAndShape)
        {
            var l = go.GetComponent<Light>() ?? go.AddComponent<Light>();
            l.type = LightType.Point;
            return go.AddComponent<HDAdditionalLightData>();
        }
    }

    public static class HDMaterial
    {
        // Turns on the map keywords for the maps the material holds.
        public static void ValidateMaterial(Material material)
        {
            Keyword(material, "_NORMALMAP", material.GetTexture("_NormalMap") != null);
            Keyword(material, "_NORMALMAP_TANGENT_SPACE", material.GetTexture("_NormalMap") != null);
            Keyword(material, "_MASKMAP", material.GetTexture("_MaskMap") != null);
        }
        static void Keyword(Material m, string k, bool on) { if (on) m.EnableKeyword(k); else m.DisableKeyword(k); }
    }

    public class Exposure : VolumeComponent
    {
        public VolumeParameter<ExposureMode> mode = new VolumeParameter<ExposureMode>();
        public FloatParameter fixedExposure = new FloatParameter(0f);
    }
    public class Fog : VolumeComponent { public BoolParameter enabled = new BoolParameter(false); }
    public class Bloom : VolumeComponent { public FloatParameter intensity = new FloatParameter(0f); }
    public class Vignette : VolumeComponent { public FloatParameter intensity = new FloatParameter(0f); }
    public class FilmGrain : VolumeComponent { public FloatParameter intensity = new FloatParameter(0f); }
    public class MotionBlur : VolumeComponent { public FloatParameter intensity = new FloatParameter(0f); }
    public class ChromaticAberration : VolumeComponent { public FloatParameter intensity = new FloatParameter(0f); }
    public class LensDistortion : VolumeComponent { public FloatParameter intensity = new FloatParameter(0f); }
    public class DepthOfField : VolumeComponent { public VolumeParameter<DepthOfFieldMode> focusMode = new VolumeParameter<DepthOfFieldMode>(); }
    public class VisualEnvironment : VolumeComponent
    {
        public IntParameter skyType = new IntParameter(0);
        public VolumeParameter<SkyAmbientMode> skyAmbientMode = new VolumeParameter<SkyAmbientMode>();
    }
    public class GradientSky : VolumeComponent
    {
        public ColorParameter top = new ColorParameter(Color.white), middle = new ColorParameter(Color.white), bottom = new ColorParameter(Color.white);
        public FloatParameter gradientDiffusion = new FloatParameter(1f), exposure = new FloatParameter(0f), multiplier = new FloatParameter(1f);
    }
}

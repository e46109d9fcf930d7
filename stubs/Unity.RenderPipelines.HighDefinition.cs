// Stand-in for Unity's High Definition Render Pipeline (Unity.RenderPipelines.HighDefinition.Runtime, namespace UnityEngine.Rendering.HighDefinition), written from the plug-in's calls; not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering.HighDefinition {
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }
    public enum SurfaceType { Opaque, Transparent }
    public enum CustomPassInjectionPoint { BeforeRendering = 0, AfterOpaqueDepthAndNormal = 5, BeforeTransparent = 1, BeforePreRefraction = 4, BeforePostProcess = 2, AfterPostProcess = 3, AfterOpaqueColor = 6 }
    public enum FrameSettingsField {
        None = -1, LitShaderMode = 0, DepthPrepassWithDeferredRendering = 1, OpaqueObjects = 2, TransparentObjects = 3, RealtimePlanarReflection = 4,
        TransparentPrepass = 8, TransparentPostpass = 9, MotionVectors = 10, ObjectMotionVectors = 11, Decals = 12, Refraction = 13, Distortion = 14,
        Postprocess = 15, CustomPostProcess = 16, StopNaN = 17, DepthOfField = 18, MotionBlur = 19, Bloom = 20, Tonemapping = 21,
        ShadowMaps = 22, ContactShadows = 23, ScreenSpaceShadows = 24, SubsurfaceScattering = 25, Transmission = 26, AtmosphericScattering = 27,
        Volumetrics = 28, ReprojectionForVolumetrics = 29, LightLayers = 30, ExposureControl = 31, SSR = 32, SSAO = 33, SpecularLighting = 34,
        CustomPass = 35, AfterPostprocess = 36, LowResTransparent = 37, ShadowMask = 38, FPTLForForwardOpaque = 39, BigTilePrepass = 40,
        Shadowmask = 41, LightListAsync = 42, SSRAsync = 43, SSAOAsync = 44, ContactShadowsAsync = 45, VolumeVoxelizationsAsync = 46, ProbeVolume = 47,
        VolumetricClouds = 79, FullResolutionCloudsForSky = 80, SkyReflection = 81, DirectSpecularLighting = 82, RayTracing = 92, LODBias = 60, MaximumLODLevel = 61,
    }

    public partial struct BitArray128 {
        private ulong low, high;
        public bool this[uint index] {
            get => index < 64 ? (low & (1UL << (int)index)) != 0 : index < 128 && (high & (1UL << (int)(index - 64))) != 0;
            set {
                if (index >= 128) throw new IndexOutOfRangeException("BitArray128 index " + index + " is out of range.");
                if (index < 64) low = value ? low | (1UL << (int)index) : low & ~(1UL << (int)index);
                else high = value ? high | (1UL << (int)(index - 64)) : high & ~(1UL << (int)(index - 64));
            }
        }
        public bool allFalse => low == 0 && high == 0;
    }

    public partial struct FrameSettingsOverrideMask {
        public BitArray128 mask;
    }

    public partial struct FrameSettings {
        private BitArray128 bits;
        public bool IsEnabled(FrameSettingsField field) => field >= 0 && bits[(uint)field];
        public void SetEnabled(FrameSettingsField field, bool value) { if (field >= 0) bits[(uint)field] = value; }
        // Everything on except the ray-tracing and planar reflection extras, like HDRP's camera default.
        public static FrameSettings NewDefaultCamera() {
            var f = new FrameSettings();
            foreach (FrameSettingsField field in Enum.GetValues(typeof(FrameSettingsField)))
                if (field >= 0 && field != FrameSettingsField.RayTracing && field != FrameSettingsField.RealtimePlanarReflection) f.SetEnabled(field, true);
            return f;
        }
    }

    // Holds the HDRP light settings and passes those that live on the Light to the Light beside it.
    [RequireComponent(typeof(Light))]
    public partial class HDAdditionalLightData : MonoBehaviour {
        private float value = 600f;
        private LightUnit unit = LightUnit.Lumen;
        public float volumetricDimmer { get; set; } = 1f;
        public float lightDimmer { get; set; } = 1f;
        public float shadowDimmer { get; set; } = 1f;
        public bool affectsVolumetric { get; set; } = true;
        public float intensity { get => value; set => SetIntensity(value, unit); }
        public LightUnit lightUnit { get => unit; set => unit = value; }
        private Light Light => gameObject != null ? GetComponent<Light>() : null;

        public static void InitDefaultHDAdditionalLightData(HDAdditionalLightData lightData) {
            if (lightData is null) throw new ArgumentNullException(nameof(lightData));
            var light = lightData.Light;
            bool directional = light && light.type == LightType.Directional;
            lightData.unit = directional ? LightUnit.Lux : LightUnit.Lumen;
            lightData.SetIntensity(directional ? 100000f : 600f, lightData.unit);
            lightData.volumetricDimmer = lightData.lightDimmer = lightData.shadowDimmer = 1f;
            lightData.affectsVolumetric = true;
        }
        public void SetIntensity(float intensity) => SetIntensity(intensity, unit);
        // The Light keeps HDRP's native unit: candela for point and spot lights, lux for directional ones.
        public void SetIntensity(float intensity, LightUnit unit) {
            value = intensity; this.unit = unit;
            var light = Light;
            if (!light) return;
            light.intensity = unit switch {
                LightUnit.Lumen when light.type is LightType.Point or LightType.Spot => intensity / (4f * Mathf.PI),
                LightUnit.Ev100 => Mathf.Pow(2f, intensity - 3f),
                _ => intensity,
            };
        }
        public void SetRange(float range) { var light = Light; if (light) light.range = range; }
        public void SetColor(Color color, float colorTemperature = -1f) {
            var light = Light;
            if (!light) return;
            light.color = color;
            if (colorTemperature >= 0f) light.colorTemperature = colorTemperature;
        }
        public void EnableColorTemperature(bool enable) { var light = Light; if (light) light.useColorTemperature = enable; }
        public void SetSpotAngle(float angle) { var light = Light; if (light) light.spotAngle = angle; }
        public void EnableShadows(bool enabled) { var light = Light; if (light) light.shadows = enabled ? LightShadows.Soft : LightShadows.None; }
    }

    [RequireComponent(typeof(Camera))]
    public partial class HDAdditionalCameraData : MonoBehaviour {
        public bool customRenderingSettings;
        public FrameSettings renderingPathCustomFrameSettings = FrameSettings.NewDefaultCamera();
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
        public Transform volumeAnchorOverride;
        public Color backgroundColorHDR = new Color(.025f, .07f, .19f, 0f);
        public bool invertFaceCulling;
        public bool stopNaNs;
        public void CopyTo(HDAdditionalCameraData data) {
            data.customRenderingSettings = customRenderingSettings;
            data.renderingPathCustomFrameSettings = renderingPathCustomFrameSettings;
            data.renderingPathCustomFrameSettingsOverrideMask = renderingPathCustomFrameSettingsOverrideMask;
            data.volumeAnchorOverride = volumeAnchorOverride;
            data.backgroundColorHDR = backgroundColorHDR;
            data.invertFaceCulling = invertFaceCulling;
            data.stopNaNs = stopNaNs;
        }
    }

    public partial struct CustomPassContext {
        public readonly CommandBuffer cmd;
        public readonly Camera camera;
        internal CustomPassContext(CommandBuffer cmd, Camera camera) { this.cmd = cmd; this.camera = camera; }
    }

    [Serializable]
    public abstract partial class CustomPass {
        public string name = "Custom Pass";
        public bool enabled = true;
        protected virtual void Execute(CustomPassContext ctx) { }
        internal CommandBuffer lastCommands;
        internal void Run(Camera camera) {
            var cmd = new CommandBuffer { name = name };
            Execute(new CustomPassContext(cmd, camera));
            lastCommands = cmd;
        }
    }

    // Camera.Render runs the passes of the enabled volumes that apply to that camera; what they record is kept.
    public partial class CustomPassVolume : MonoBehaviour {
        private static readonly List<CustomPassVolume> volumes = new();
        public CustomPassVolume() { lock (volumes) volumes.Add(this); }
        public bool isGlobal = true;
        public CustomPassInjectionPoint injectionPoint = CustomPassInjectionPoint.BeforeTransparent;
        public List<CustomPass> customPasses = new List<CustomPass>();
        public Camera targetCamera;
        public float priority;
        public float fadeRadius;

        internal static void RunFor(Camera camera) {
            CustomPassVolume[] live;
            lock (volumes) { volumes.RemoveAll(v => !v); live = volumes.ToArray(); }
            // The volume's isGlobal, injectionPoint and fadeRadius are never read here. A
            // non-global volume runs for every camera it targets, and all passes run together in
            // this one call. In HDRP, a non-global volume applies only to cameras inside its
            // colliders, and each volume's passes run at their injection point within the frame.
            foreach (var volume in live.Where(v => v.isActiveAndEnabled && (v.targetCamera == null || v.targetCamera == camera)).OrderByDescending(v => v.priority))
                foreach (var pass in volume.customPasses.ToArray())
                    if (pass != null && pass.enabled) pass.Run(camera);
        }
    }
}

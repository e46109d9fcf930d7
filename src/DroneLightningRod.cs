/*
 * Builds and animates a lightning rod model mounted on one drone marker. For keeps one instance
 * per marker, and Show and Tick build the model on first use through EnsureReady. A failed build
 * is retried only after a five-second pause. Flash stores a deadline that Tick turns each frame
 * into a fading blue-white tint and glow on the copper material.
 */
using System;
using UnityEngine;

namespace UtilityDrone
{
    internal sealed class DroneLightningRod
    {
        /// <summary>
        /// Owning drone; the model is parented to it and takes its layer.
        /// </summary>
        private readonly DroneMarker marker;
        private GameObject model;
        /// <summary>
        /// Kept separately because Tick recolours this material every frame; the other materials
        /// are only used while building.
        /// </summary>
        private Material copper;
        /// <summary>
        /// Earliest unscaled time at which EnsureReady may try to build again.
        /// </summary>
        private float nextBuild;
        /// <summary>
        /// Unscaled time at which the flash has fully faded; it starts at zero, so no glow shows
        /// before the first Flash.
        /// </summary>
        private float glowUntil;

        private DroneLightningRod(DroneMarker marker)
        {
            this.marker = marker;
        }

        /// <summary>
        /// The instance is cached on the marker, so later calls for the same marker return the same
        /// object instead of building a second model.
        /// </summary>
        internal static DroneLightningRod For(DroneMarker marker)
        {
            return marker.RodModule ?? (marker.RodModule = new DroneLightningRod(marker));
        }

        /// <summary>
        /// Each call creates a new Material instance, so recolouring one material leaves the others
        /// unchanged; smoothness and metallic are written only when the shader exposes those
        /// properties.
        /// </summary>
        private static Material Lit(Shader shader, Color color, float smoothness, float metallic)
        {
            var material = new Material(shader);
            material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Smoothness"))
                material.SetFloat("_Smoothness", smoothness);
            if (material.HasProperty("_Metallic"))
                material.SetFloat("_Metallic", metallic);
            return material;
        }

        // The rod is built lazily; a half-built model is destroyed, never left behind.
        private bool EnsureReady()
        {
            if (model != null)
                return true;
            // Throttle: the deadline is set before the try block, so after a failed build at time
            // 10 the next attempt waits until time 15.
            if (Time.unscaledTime < nextBuild)
                return false;
            nextBuild = Time.unscaledTime + 5f;
            try
            {
                model = new GameObject("Lightning rod module");
                model.layer = marker.gameObject.layer;
                // Passing false keeps the local offsets below relative to the marker, so the rod
                // moves with the drone.
                model.transform.SetParent(marker.transform, false);
                var lit = Shader.Find("HDRP/Lit") ?? throw new InvalidOperationException("Missing HDRP/Lit shader.");
                var steel = Lit(lit, new Color(0.42f, 0.44f, 0.45f), 0.55f, 0.85f);
                var teflon = Lit(lit, new Color(0.9f, 0.9f, 0.86f), 0.75f, 0f);
                copper = Lit(lit, new Color(RodRules.Red, RodRules.Green, RodRules.Blue), 0.7f, 0.9f);
                var rubber = Lit(lit, new Color(0.06f, 0.06f, 0.065f), 0.3f, 0f);
                var t = model.transform;
                // mountTop climbs up the stack; each part is centred half its height above the
                // current top, then the top moves past it.
                float mountTop = RodRules.Y;
                // Steel base plate.
                const float plateHeight = RodRules.BaseHeight;
                DroneHealBeam.Part(PrimitiveType.Cylinder, t, "Lightning rod base", new Vector3(RodRules.X, mountTop + plateHeight * 0.5f, RodRules.Z), new Vector3(0.08f, plateHeight * 0.5f, 0.08f), steel);
                mountTop += plateHeight;
                // Teflon standoff insulator: a post with three sheds.
                const float postHeight = RodRules.InsulatorHeight;
                DroneHealBeam.Part(PrimitiveType.Cylinder, t, "Lightning rod insulator", new Vector3(RodRules.X, mountTop + postHeight * 0.5f, RodRules.Z), new Vector3(0.044f, postHeight * 0.5f, 0.044f), teflon);
                const int sheds = RodRules.Sheds;
                const float shedSpan = 0.05f;
                for (int s = 0; s < sheds; s++)
                {
                    // Sheds are spread evenly inside shedSpan; with three sheds they sit at about
                    // 0.0083, 0.025 and 0.042 above mountTop.
                    float bottom = mountTop + shedSpan * (s + 0.5f) / sheds;
                    DroneHealBeam.Part(PrimitiveType.Cylinder, t, "Lightning rod insulator shed", new Vector3(RodRules.X, bottom, RodRules.Z), new Vector3(0.0682f, 0.0035f, 0.0682f), teflon);
                }
                mountTop += shedSpan;
                // Copper lightning spike rising from the insulator.
                const float spikeHeight = RodRules.SpikeHeight;
                DroneHealBeam.Part(PrimitiveType.Cylinder, t, "Lightning rod spike", new Vector3(RodRules.X, mountTop + spikeHeight * 0.5f, RodRules.Z), new Vector3(0.015f, spikeHeight * 0.5f, 0.015f), copper);
                DroneHealBeam.Part(PrimitiveType.Cylinder, t, "Lightning rod spike collar", new Vector3(RodRules.X, mountTop + 0.2108f, RodRules.Z), new Vector3(0.0255f, 0.006f, 0.0255f), steel);
                const int barSegments = 3;
                const float segmentHeight = 0.015f;
                const float barTaper = 0.28f;
                const float barBottom = 0.015f;
                float barBase = mountTop + spikeHeight;
                for (int g = 0; g < barSegments; g++)
                {
                    // Each tip segment is narrower than the one below: with barBottom 0.015 and
                    // taper 0.28 the half widths are 0.0108, 0.0066 and 0.0024.
                    float half = barBottom * (1f - (g + 1) * barTaper);
                    DroneHealBeam.Part(PrimitiveType.Cylinder, t, "Lightning rod spike tip", new Vector3(RodRules.X, barBase + segmentHeight * (g + 0.5f), RodRules.Z), new Vector3(half, segmentHeight * 0.5f, half), copper);
                }
                // The cable and clamp use fixed coordinates rather than mountTop.
                DroneHealBeam.Part(PrimitiveType.Cube, t, "Lightning rod cable", new Vector3(RodRules.X, 0.314f, -0.183f), new Vector3(0.009f, 0.009f, 0.4f), rubber);
                DroneHealBeam.Part(PrimitiveType.Cube, t, "Lightning rod cable clamp", new Vector3(RodRules.X, 0.316f, -0.353f), new Vector3(0.022f, 0.012f, 0.016f), steel);
                foreach (var renderer in t.GetComponentsInChildren<Renderer>())
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                return true;
            }
            catch (Exception error)
            {
                // Any exception destroys the partly built hierarchy and clears model, so the next
                // attempt starts from scratch.
                if (model != null)
                    UnityEngine.Object.Destroy(model);
                model = null;
                Plugin.Instance.Report("Lightning rod module model failed", error);
                return false;
            }
        }

        /// <summary>
        /// While a rebuild is throttled, EnsureReady returns false and visibility is left
        /// unchanged.
        /// </summary>
        internal void Show(bool installed)
        {
            if (EnsureReady())
                model.SetActive(installed);
        }

        // Does nothing while the rod is not installed and not yet built.
        internal void Tick(bool installed)
        {
            if (!installed && model == null)
                return;
            if (!EnsureReady())
                return;
            model.SetActive(installed);
            if (copper == null)
                return;
            // flash is 1 right after Flash, falls linearly to 0 over GlowSeconds, and clamps to 0
            // afterwards; halfway through it is 0.5, so the base colour sits halfway to pale blue
            // and the emission is 20 times the glow colour.
            float flash = Mathf.Clamp01((glowUntil - Time.unscaledTime) / RodRules.GlowSeconds);
            const float tring = 40f;
            var color = new Color(RodRules.Red, RodRules.Green, RodRules.Blue);
            copper.SetColor("_BaseColor", Color.Lerp(color, new Color(0.85f, 0.93f, 1f), flash));
            // Emission is written only when the shader exposes _EmissiveColor.
            if (copper.HasProperty("_EmissiveColor"))
                copper.SetColor("_EmissiveColor", new Color(0.6f, 0.8f, 1f) * (flash * tring));
        }

        // Briefly brightens the rod for a lightning bolt, then fades back to copper.
        internal void Flash()
        {
            // Only the deadline is stored here; the colour changes appear only while Tick keeps
            // running.
            glowUntil = Time.unscaledTime + RodRules.GlowSeconds;
        }
    }
}

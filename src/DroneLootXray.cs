/*
 * Two parts share this code: a drone-mounted scrap scanner model, and a loot highlight that draws
 * nearby scrap through walls for one camera. DroneLootXray uses one cached instance per marker and
 * lazily builds its model, retrying a failed build after five seconds. LootVision owns a hidden,
 * global HDRP custom pass volume that draws renderers with a green unlit material that ignores
 * depth. Its Tick rescans the scene for loot on a slow timer, or when the camera's culling mask
 * changes, and caches each item's renderers. Between scans, each frame re-checks loot state and
 * distance and refills the pass targets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace UtilityDrone
{
    // The scrap scanner module's model. The visualization lives in LootVision.
    internal sealed class DroneLootXray
    {
        /// <summary>
        /// Owning drone; the model is parented to it and takes its layer.
        /// </summary>
        private readonly DroneMarker marker;
        private GameObject model;
        /// <summary>
        /// Earliest unscaled time for the next build attempt after a failure.
        /// </summary>
        private float nextBuild;

        private DroneLootXray(DroneMarker marker)
        {
            this.marker = marker;
        }

        /// <summary>
        /// The instance is cached on the marker, so repeated calls return the same object.
        /// </summary>
        internal static DroneLootXray For(DroneMarker marker)
        {
            return marker.LootModule ?? (marker.LootModule = new DroneLootXray(marker));
        }

        /// <summary>
        /// Each call makes a new Material; smoothness and metallic are set only when the shader has
        /// those properties.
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

        /// <summary>
        /// Returns true once the model exists. Otherwise it tries to build the model, at most once
        /// every five seconds.
        /// </summary>
        private bool EnsureReady()
        {
            if (model != null)
                return true;
            if (Time.unscaledTime < nextBuild)
                return false;
            // The deadline is set before building, so a failure waits five seconds before the next
            // try.
            nextBuild = Time.unscaledTime + 5f;
            try
            {
                model = new GameObject("Loot x-ray module");
                model.layer = marker.gameObject.layer;
                model.transform.SetParent(marker.transform, false);
                // A missing shader throws into the catch below, which removes the partly built
                // model.
                var lit = Shader.Find("HDRP/Lit") ?? throw new InvalidOperationException("Missing HDRP/Lit shader.");
                var unlit = Shader.Find("HDRP/Unlit") ?? throw new InvalidOperationException("Missing HDRP/Unlit shader.");
                var body = Lit(lit, new Color(0.62f, 0.64f, 0.6f), 0.45f, 0.15f);
                var dark = Lit(lit, new Color(0.2f, 0.21f, 0.23f), 0.5f, 0.7f);
                var steel = Lit(lit, new Color(0.5f, 0.52f, 0.52f), 0.55f, 0.8f);
                var yellow = Lit(lit, new Color(1f, 0.82f, 0.1f), 0.35f, 0f);
                var stripeDark = Lit(lit, new Color(0.025f, 0.025f, 0.028f), 0.5f, 0f);
                // Glowing green material for the window and the lamp.
                var window = new Material(unlit);
                window.SetColor("_UnlitColor", new Color(LootRules.Red, LootRules.Green, LootRules.Blue));
                var t = model.transform;
                // A 90° turn about X points the cylinder's axis along Z, so the collar and window
                // disks face forward.
                var faceZ = Quaternion.Euler(90f, 0f, 0f);
                // A mounting bracket, an instrument housing, dark bands, a yellow stripe
                // with dark ticks, a dark front collar, a green window and a small lamp.
                DroneHealBeam.Part(PrimitiveType.Cube, t, "Loot x-ray bracket", new Vector3(LootRules.BracketX, LootRules.PodY, LootRules.PodZ), new Vector3(0.028f, 0.12f, 0.14f), steel);
                DroneHealBeam.Part(PrimitiveType.Cube, t, "Loot x-ray housing", new Vector3(LootRules.PodX, LootRules.PodY, LootRules.PodZ), new Vector3(LootRules.PodWidth, LootRules.PodHeight, LootRules.PodLength), body);
                for (int b = 0; b < LootRules.Rings; b++)
                {
                    // Bands are spaced 0.048 apart from z = -0.038: the first sits at -0.038, the
                    // second at 0.010, the third at 0.058.
                    float bandZ = -0.038f + b * 0.048f;
                    DroneHealBeam.Part(PrimitiveType.Cube, t, "Loot x-ray band", new Vector3(LootRules.PodX, LootRules.PodY, bandZ), new Vector3(0.083f, 0.093f, 0.012f), dark);
                }
                DroneHealBeam.Part(PrimitiveType.Cube, t, "Loot x-ray stripe", new Vector3(-0.4865f, 0.12725f, LootRules.PodZ), new Vector3(0.002f, 0.014f, 0.128f), yellow);
                // Tick z positions step by a fifth of PodLength, starting at -0.038.
                for (int s = 0; s < 4; s++)
                    DroneHealBeam.Part(PrimitiveType.Cube, t, "Loot x-ray stripe tick", new Vector3(-0.4873f, 0.12725f, -0.038f + s * LootRules.PodLength * 0.2f), new Vector3(0.001f, 0.014f, 0.008f), stripeDark);
                DroneHealBeam.Part(PrimitiveType.Cylinder, t, "Loot x-ray collar", new Vector3(LootRules.PodX, LootRules.PodY, 0.098f), new Vector3(0.066f, 0.008f, 0.066f), dark).transform.localRotation = faceZ;
                DroneHealBeam.Part(PrimitiveType.Cylinder, t, "Loot x-ray window", new Vector3(LootRules.PodX, LootRules.PodY, 0.1065f), new Vector3(0.05f, 0.001f, 0.05f), window).transform.localRotation = faceZ;
                DroneHealBeam.Part(PrimitiveType.Cube, t, "Loot x-ray lamp", new Vector3(-0.42925f, 0.18450001f, -0.0604f), new Vector3(0.01f, 0.004f, 0.01f), window);
                marker.AddPaint(model, null, body);
                return true;
            }
            catch (Exception error)
            {
                // Any exception destroys the partial model and clears the field, so the next
                // attempt rebuilds everything.
                if (model != null)
                    UnityEngine.Object.Destroy(model);
                model = null;
                Plugin.Instance.Report("Scrap scanner module model failed", error);
                return false;
            }
        }

        /// <summary>
        /// While a rebuild is throttled, visibility is left as it was.
        /// </summary>
        internal void Show(bool installed)
        {
            if (EnsureReady())
                model.SetActive(installed);
        }

        // Shows or hides the model; does nothing while not installed and not yet built.
        internal void Tick(bool installed)
        {
            if (!installed && model == null)
                return;
            if (EnsureReady())
                model.SetActive(installed);
        }
    }

    // Tints nearby loot green for one camera, visible through walls.
    internal sealed class LootVision
    {
        /// <summary>
        /// Hidden GameObject that holds the volume; it survives scene loads.
        /// </summary>
        private GameObject host;
        private CustomPassVolume volume;
        /// <summary>
        /// The custom pass whose Targets list is cleared and refilled each frame from tracked.
        /// </summary>
        private ThermalPass pass;
        /// <summary>
        /// Result of the last Scan: each loot item with the renderers to highlight. It is reused
        /// every frame until the next scan.
        /// </summary>
        private readonly List<(GrabbableObject Item, Renderer[] Parts)> tracked = new List<(GrabbableObject, Renderer[])>();
        /// <summary>
        /// Scratch list reused for each item during Scan; its contents are copied into tracked with
        /// ToArray.
        /// </summary>
        private readonly List<Renderer> parts = new List<Renderer>();
        /// <summary>
        /// Renderers in LOD levels above 0 for the item being scanned; these are excluded from
        /// highlighting.
        /// </summary>
        private readonly HashSet<Renderer> hidden = new HashSet<Renderer>();
        private float nextScan;
        private float nextError;
        /// <summary>
        /// Culling mask used by the last scan; a different mask on the camera forces an immediate
        /// rescan.
        /// </summary>
        private int scannedMask;

        /// <summary>
        /// Creates the volume, pass and material once. If any piece is missing, the old host is
        /// destroyed first, so there is never a second global volume.
        /// </summary>
        private void Ensure()
        {
            if (host != null && volume != null && pass != null)
                return;
            if (host != null)
                UnityEngine.Object.Destroy(host);
            var unlit = Shader.Find("HDRP/Unlit") ?? throw new InvalidOperationException("Missing HDRP/Unlit shader.");
            // HideAndDontSave with DontDestroyOnLoad keeps the host out of the hierarchy and alive
            // across scene loads.
            host = new GameObject("Drone loot x-ray") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(host);
            volume = host.AddComponent<CustomPassVolume>();
            volume.isGlobal = true;
            volume.injectionPoint = CustomPassInjectionPoint.BeforePostProcess;
            pass = new ThermalPass { name = "Drone loot x-ray" };
            var material = new Material(unlit) { hideFlags = HideFlags.HideAndDontSave };
            material.SetColor("_UnlitColor", new Color(LootRules.Red, LootRules.Green, LootRules.Blue));
            // The depth test always passes and nothing is written to depth, so loot
            // shows through walls; the unlit shader keeps a steady brightness.
            const float Always = 8f;
            material.SetFloat("_ZTestDepthEqualForOpaque", Always);
            material.SetFloat("_ZTestTransparent", Always);
            material.SetFloat("_ZWrite", 0f);
            pass.Heat = material;
            // FindPass returns -1 when the pass is absent; clamping to 0 falls back to the first
            // pass.
            pass.HeatPass = Math.Max(0, material.FindPass("ForwardOnly"));
            volume.customPasses.Add(pass);
        }

        internal void Tick(Camera camera, Vector3 eye)
        {
            // With no camera, the highlight is switched off and the cached items are dropped.
            if (camera == null)
            {
                pass?.Clear();
                if (volume != null)
                    volume.enabled = false;
                tracked.Clear();
                return;
            }
            try
            {
                Ensure();
                // The global volume is limited to this one camera, so other cameras do not show
                // the highlight.
                volume.targetCamera = camera;
                volume.enabled = true;
                // Re-scan on a slow tick, and at once whenever the camera's visible
                // layers change.
                if (Time.unscaledTime >= nextScan || scannedMask != camera.cullingMask)
                    Scan(camera, eye);
                // Targets are rebuilt every frame. Items picked up, pocketed or destroyed since
                // the last scan fail the checks below and stop glowing at once.
                pass.Clear();
                foreach (var entry in tracked)
                {
                    var item = entry.Item;
                    if (item == null || !Loot(item))
                        continue;
                    float distance = Vector3.Distance(eye, item.transform.position);
                    // A per-frame distance test on cached items, separate from the wider search
                    // range used in Scan.
                    if (LootRules.InRange(distance))
                        pass.Targets.AddRange(entry.Parts);
                }
            }
            catch (Exception error)
            {
                // On failure the targets are cleared so nothing stale is drawn, and the error is
                // reported at most once every ten seconds.
                pass?.Clear();
                if (Time.unscaledTime >= nextError)
                {
                    nextError = Time.unscaledTime + 10f;
                    Plugin.Instance.Report("Scrap scanner failed", error);
                }
            }
        }

        // An item with properties that LootRules counts as loot, judged by its scrap,
        // held, pocketed, ship room, elevator and deactivated state.
        private static bool Loot(GrabbableObject item)
        {
            // The Unity object test treats both a missing and a destroyed properties asset as not
            // loot.
            if (!item.itemProperties)
                return false;
            return LootRules.IsLoot(item.itemProperties.isScrap, item.isHeld, item.isPocketed, item.isInShipRoom, item.isInElevator, item.deactivated);
        }

        // One object lookup per second (items beyond 24 m are skipped) collects each
        // loot item's meshes, caching them so the per-frame pass only re-tests
        // distance. Lower LOD meshes, renderers on layers the camera doesn't draw,
        // shadow-only renderers and scan nodes are left out.
        private void Scan(Camera camera, Vector3 eye)
        {
            // The next scan time is set first, so a scan that throws still waits a full interval.
            nextScan = Time.unscaledTime + LootRules.ScanSeconds;
            scannedMask = camera.cullingMask;
            // Each scan replaces the cache entirely rather than merging into it.
            tracked.Clear();
            foreach (var item in UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
            {
                if (item == null || !Loot(item))
                    continue;
                if (Vector3.Distance(eye, item.transform.position) > LootRules.SearchRange)
                    continue;
                hidden.Clear();
                foreach (var group in item.GetComponentsInChildren<LODGroup>(true))
                {
                    var lods = group.GetLODs();
                    // Index 0 is the most detailed level; every renderer in later levels is
                    // marked, so each item is drawn once.
                    for (int i = 1; i < lods.Length; i++)
                        foreach (var renderer in lods[i].renderers)
                            if (renderer != null)
                                hidden.Add(renderer);
                }
                parts.Clear();
                // Passing false leaves out renderers on inactive objects.
                foreach (var renderer in item.GetComponentsInChildren<Renderer>(false))
                    if ((renderer is SkinnedMeshRenderer || renderer is MeshRenderer)
                        && !hidden.Contains(renderer)
                        && (scannedMask & (1 << renderer.gameObject.layer)) != 0
                        && renderer.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                        && renderer.GetComponent<ScanNodeProperties>() == null)
                        parts.Add(renderer);
                // Items with no drawable renderer are not tracked at all.
                if (parts.Count > 0)
                    tracked.Add((item, parts.ToArray()));
            }
        }
    }
}

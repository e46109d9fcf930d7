using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace UtilityDrone
{
    // Lets the drone's storage block the player's normal grab.
    [HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject")]
    internal static class DroneGrabPatch
    {
        /// <summary>
        /// Returning false skips the game's own grab. First priority runs this ahead of other
        /// prefixes.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(PlayerControllerB __instance)
        {
            return !Plugin.Instance.Storage.BlockNativeGrab(__instance);
        }
    }

    // The grab request that reaches the host is refused for the drone itself.
    [HarmonyPatch(typeof(PlayerControllerB), "GrabObjectServerRpc")]
    internal static class DroneServerGrabPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(NetworkObjectReference __0)
        {
            // A reference that cannot be resolved is passed on to the original method. Only a
            // target that carries a DroneMarker is refused.
            return !__0.TryGet(out NetworkObject network)
                || !network.GetComponent<DroneMarker>();
        }
    }

    internal sealed class DroneGrapple
    {
        internal const int Mode = ModuleRules.GrappleMode;
        internal static readonly Color Orange = new Color(1f, 0.55f, 0.15f);

        // Where the hook rests while the cable is rolled in.
        internal static readonly Vector3 LocalHook = new Vector3(GrappleRules.X, GrappleRules.HookY, GrappleRules.HookZ);

        private readonly DroneMarker marker;
        private GameObject model;
        private Transform hook;
        private LineRenderer cable;
        private AudioSource reel;
        private AudioSource shots;
        private AudioSource clicks;
        private float nextBuild;

        // The brief hook throw toward an item — sounds and cable only.
        private float yankUntil;
        private Vector3 yankPoint;

        private DroneGrapple(DroneMarker marker)
        {
            this.marker = marker;
        }

        internal static DroneGrapple For(DroneMarker marker)
        {
            return marker.GrappleModule
                ?? (marker.GrappleModule = new DroneGrapple(marker));
        }

        // Builds the module: a winch block with its drum facing the front,
        // behind a mounting plate.
        private bool EnsureReady()
        {
            if (model) return true;
            // A failed build is retried only after a pause.
            if (Time.unscaledTime < nextBuild) return false;
            // A failed build is retried at most once every 5 s.
            nextBuild = Time.unscaledTime + 5f; // HDRP finishes loading late
            try
            {
                model = new GameObject("Grapple winch");
                model.layer = marker.gameObject.layer;
                model.transform.SetParent(marker.transform, false);

                Vector3 hull = new Vector3(GrappleRules.X, GrappleRules.PlateY, 0.395f);
                model.transform.localScale = Vector3.one * GrappleRules.ModelScale;
                // A local point p lands at 1.5p - 0.5 × hull. x = 0.0085 stays at 0.0085, and the
                // plate's z of 0.401 lands at 0.6015 - 0.1975 = 0.404.
                model.transform.localPosition = hull * -0.5f;

                Shader shader = Shader.Find("HDRP/Lit");
                if (shader == null) throw new InvalidOperationException("Missing HDRP/Lit shader.");
                Material metal = new Material(shader);
                metal.SetColor("_BaseColor", new Color(0.16f, 0.17f, 0.19f));
                Material polished = new Material(shader);
                polished.SetColor("_BaseColor", new Color(0.62f, 0.64f, 0.66f));
                if (polished.HasProperty("_Metallic")) polished.SetFloat("_Metallic", 0.9f);
                if (polished.HasProperty("_Smoothness")) polished.SetFloat("_Smoothness", 0.65f);
                Material orange = new Material(shader);
                orange.SetColor("_BaseColor", Orange);

                Transform body = model.transform;
                // Turns a cylinder's Y axis onto X, so the drum and the caps roll across the
                // drone.
                Quaternion round = Quaternion.Euler(0f, 0f, 90f);
                float x = GrappleRules.X;         // centered over the heal beam
                // Used as the drum's half-length along the axle: the flanges sit just inside its
                // ends, and the cheeks and caps outside them.
                float r = 0.06f;           // drum radius

                // The mounting plate over the front of the chassis.
                DroneHealBeam.Part(PrimitiveType.Cube, body, "Winch mounting plate",
                    new Vector3(x, GrappleRules.PlateY, GrappleRules.PlateZ), new Vector3(0.17f, 0.045f, 0.012f), metal);

                foreach (int side in new[] { -1, 1 })
                {
                    // Two cheeks step up over the deck for the axle.
                    DroneHealBeam.Part(PrimitiveType.Cube, body, "Winch cheek",
                        new Vector3(x + side * (r + 0.008f), -0.0075f, 0.4305f),
                        new Vector3(0.012f, 0.085f, 0.075f), metal);

                    // Polished axle caps.
                    DroneHealBeam.Part(PrimitiveType.Cylinder, body, "Winch axle cap",
                        new Vector3(x + side * (r + 0.016f), GrappleRules.DrumY, GrappleRules.DrumZ),
                        new Vector3(0.03f, 0.004f, 0.03f), polished).transform.localRotation = round;
                }

                // The drum: a polished roller on the axle.
                DroneHealBeam.Part(PrimitiveType.Cylinder, body, "Winch drum",
                    new Vector3(x, GrappleRules.DrumY, GrappleRules.DrumZ), new Vector3(0.064f, r, 0.064f), polished).transform.localRotation = round;

                // Orange flanges at both ends.
                foreach (int side in new[] { -1, 1 })
                    DroneHealBeam.Part(PrimitiveType.Cylinder, body, "Winch drum flange",
                        new Vector3(x + side * (r - 0.003f), GrappleRules.DrumY, GrappleRules.DrumZ),
                        new Vector3(0.080f, 0.004f, 0.080f), orange).transform.localRotation = round;

                // The motor beside the drum.
                DroneHealBeam.Part(PrimitiveType.Cube, body, "Winch motor",
                    new Vector3(x - 0.030f, -0.005f, 0.438f),
                    new Vector3(0.060f, 0.025f, 0.05f), metal);

                // The cable leaves down its own guide: an arm off the front
                // face with a roller under it.
                DroneHealBeam.Part(PrimitiveType.Cube, body, "Winch guide arm",
                    new Vector3(x, -0.043f, 0.4875f), new Vector3(0.040f, 0.012f, 0.070f), metal);
                DroneHealBeam.Part(PrimitiveType.Cylinder, body, "Winch guide roller",
                    new Vector3(x, -0.047f, GrappleRules.GuideZ), new Vector3(0.022f, 0.018f, 0.022f), polished).transform.localRotation = round;

                // The hook hangs under the body while the cable is rolled in.
                hook = new GameObject("Grapple hook")
                {
                    layer = marker.gameObject.layer
                }.transform;
                // Under the scaled body, so the hook is drawn 1.5 times larger.
                hook.SetParent(body, false);
                hook.localPosition = LocalHook;
                DroneHealBeam.Part(PrimitiveType.Cylinder, hook, "Hook eye", new Vector3(0f, 0.016f, 0f),
                    new Vector3(0.016f, 0.003f, 0.016f), polished).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                DroneHealBeam.Part(PrimitiveType.Cube, hook, "Hook shank", new Vector3(0f, -0.002f, 0f),
                    new Vector3(0.007f, 0.032f, 0.007f), orange);
                DroneHealBeam.Part(PrimitiveType.Cube, hook, "Hook belly", new Vector3(0f, -0.02f, 0.008f),
                    new Vector3(0.007f, 0.007f, 0.02f), orange);
                DroneHealBeam.Part(PrimitiveType.Cube, hook, "Hook tip", new Vector3(0f, -0.012f, 0.018f),
                    new Vector3(0.007f, 0.018f, 0.007f), orange);

                // A single taut line from the drum to the hook, in world space
                // so it stays straight however the body turns.
                GameObject cableObject = new GameObject("Grapple cable")
                {
                    layer = marker.gameObject.layer
                };
                cableObject.transform.SetParent(body, false);
                cable = cableObject.AddComponent<LineRenderer>();
                cable.sharedMaterial = polished;
                // World space, so Tick sets both ends in world coordinates and the 0.016 width is
                // not scaled.
                cable.useWorldSpace = true;
                cable.positionCount = 2;
                cable.widthMultiplier = GrappleRules.CableWidth;
                cable.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                cable.receiveShadows = false;
                // Shown only while a load hangs or a throw is in flight.
                cable.enabled = false;

                reel = Speaker(model);
                reel.clip = DroneAudio.Winch();
                reel.loop = true;
                reel.volume = 0.9f;
                shots = Speaker(model);
                shots.pitch = 1.35f; // a thin launch crack, not the cannon's full report
                clicks = Speaker(model);
                // The dark metal parts tint with the body paint.
                marker.AddPaint(model, null, metal);
                return true;
            }
            catch (Exception exception)
            {
                // Everything is cleared, so the null checks on the speakers skip their sounds
                // until a retry rebuilds the module.
                if (model) UnityEngine.Object.Destroy(model);
                model = null;
                hook = null;
                cable = null;
                reel = shots = clicks = null;
                Plugin.Instance.Report("Grapple winch model failed", exception);
                return false;
            }
        }

        // A local 3D speaker on the module.
        private static AudioSource Speaker(GameObject on)
        {
            AudioSource source = on.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            // No pitch bend while the drone moves. Linear rolloff gives full volume within 1.5 and
            // silence at 25.
            source.dopplerLevel = 0f;
            source.minDistance = 1.5f;
            source.maxDistance = 25f;
            source.rolloffMode = AudioRolloffMode.Linear;
            return source;
        }

        internal void Show(bool installed)
        {
            if (!EnsureReady()) return;
            model.SetActive(installed);
            // Any change to the installed state puts the hook back and hides the cable.
            Rest();
        }

        private void Rest()
        {
            if (hook)
            {
                hook.localPosition = LocalHook;
                hook.localRotation = Quaternion.identity;
            }
            if (cable) cable.enabled = false;
        }

        // Shows the tether from the guide to its load, with the reel running
        // while one hangs.
        internal void Tick(bool installed, Vector3? load, Vector3 guide)
        {
            if (!installed && !model) return;
            if (!EnsureReady()) return;

            model.SetActive(installed);
            // During a throw the hook sits at the thrown point.
            if (installed && !load.HasValue && yankUntil > Time.time)
            {
                hook.position = yankPoint;
                Vector3 direction = guide - yankPoint;
                // Skips a near-zero direction (closer than 0.01), which could not be normalized.
                if (direction.sqrMagnitude > 0.0001f)
                    hook.rotation = Quaternion.FromToRotation(Vector3.up, direction.normalized);
                cable.enabled = true;
                cable.SetPosition(0, guide);
                cable.SetPosition(1, yankPoint + hook.up * 0.018f); // knot just above the eye
                return;
            }
            // A nonzero value means a throw has not yet been closed. The first tick past it, or
            // the first with a load, clicks once and clears it.
            if (yankUntil > 0f)
            {
                yankUntil = 0f;
                if (clicks) clicks.PlayOneShot(DroneAudio.UiClick(), 0.9f);
            }
            if (!installed || !load.HasValue)
            {
                Rest();
                // The reel runs only while a load hangs.
                if (reel && reel.isPlaying) reel.Stop();
                return;
            }

            Vector3 from = guide - load.Value;
            hook.position = load.Value;
            if (from.sqrMagnitude > 0.0001f)
                hook.rotation = Quaternion.FromToRotation(Vector3.up, from.normalized);
            cable.enabled = true;
            cable.SetPosition(0, guide);
            cable.SetPosition(1, load.Value + hook.up * 0.018f); // knot just above the eye

            // Checked so the looping clip is not restarted every frame.
            if (reel && !reel.isPlaying) reel.Play();
        }

        // The launch crack of a shot.
        internal void Fire()
        {
            if (!EnsureReady() || !shots) return;
            shots.PlayOneShot(DroneAudio.GrenadeLaunch(), 0.8f);
        }

        // A throw: the hook flies to the point for a moment, with the
        // launch sound.
        internal void Yank(Vector3 point)
        {
            if (!EnsureReady()) return;
            yankPoint = point;
            // The hook stays at the point for 0.35 s of game time.
            yankUntil = Time.time + GrappleRules.YankSeconds;
            if (shots) shots.PlayOneShot(DroneAudio.GrenadeLaunch(), 0.8f);
        }

        internal void Release()
        {
            if (!EnsureReady()) return;
            // A later Tick that still has a load starts the reel and draws the cable again.
            if (reel) reel.Stop();
            if (clicks) clicks.PlayOneShot(DroneAudio.UiClick(), 0.9f);
            Rest();
        }
    }
}

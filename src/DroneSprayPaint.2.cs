/*
 * Paints drone spray marks through the game's own spray-can code. It drives a hidden, disabled
 * copy of the first spray-can prefab that is not weed killer, using reflection on its private
 * members. AimSurface raycasts against that prefab's paint mask. Paint builds the copy on first
 * use, refills it and calls its private paint method. Tick runs once per frame: it moves the
 * copy's root to the drone camera pose and starts or stops the looping spray sound when spraying
 * changes. Dispose destroys everything, and the next Paint builds it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace UtilityDrone
{
    internal sealed class DroneSprayPaint : IDisposable
    {
        /// <summary>
        /// Any of these handles is null if the member is not found. Initialize checks all of them
        /// before use.
        /// </summary>
        private static readonly MethodInfo AddPaint = AccessTools.Method(typeof(SprayPaintItem), "AddSprayPaintLocal", new[] { typeof(Vector3), typeof(Vector3) });
        private static readonly FieldInfo PaintMask = AccessTools.Field(typeof(SprayPaintItem), "sprayPaintMask");
        private static readonly FieldInfo Colour = AccessTools.Field(typeof(SprayPaintItem), "sprayCanMatsIndex");
        private static readonly FieldInfo Previous = AccessTools.Field(typeof(SprayPaintItem), "previousSprayPosition");
        private static readonly FieldInfo Tank = AccessTools.Field(typeof(SprayPaintItem), "sprayCanTank");
        private static readonly FieldInfo Shake = AccessTools.Field(typeof(SprayPaintItem), "sprayCanShakeMeter");
        private static readonly FieldInfo Spraying = AccessTools.Field(typeof(SprayPaintItem), "isSpraying");
        /// <summary>
        /// Defaults to 0.1 seconds until Initialize reads the prefab's spray interval.
        /// </summary>
        internal float Interval { get; private set; } = .1f;
        private GameObject root;
        private SprayPaintItem can;
        private AudioSource audio;
        private bool active;
        private int lastFrame = -1;
        private float nextError, nextPaintRetry;
        /// <summary>
        /// The template is static, so all instances share it. It is searched for only while it is
        /// still unset.
        /// </summary>
        private static SprayPaintItem template;

        private static SprayPaintItem Template()
        {
            if (!template && StartOfRound.Instance && StartOfRound.Instance.allItemsList)
                template = StartOfRound.Instance.allItemsList.itemsList
                    .Where(i => i && i.spawnPrefab)
                    .Select(i => i.spawnPrefab.GetComponent<SprayPaintItem>())
                    .FirstOrDefault(c => c && !c.isWeedKillerSprayBottle);
            return template;
        }

        private static int SurfaceMask(SprayPaintItem source)
        {
            int mask = (int)PaintMask.GetValue(source);
            // A zero mask on the prefab falls back to the round's combined collider, room and
            // default mask.
            return mask != 0 ? mask : StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        }

        internal static bool AimSurface(Vector3 origin, Vector3 direction, out RaycastHit hit)
        {
            hit = default;
            var source = Template();
            // The paint surface is found with a 7-unit ray that ignores triggers. The PaintMask
            // check comes before SurfaceMask reads the field. When the raycast is not reached, hit
            // keeps its default value.
            return source && PaintMask != null && Physics.Raycast(origin, direction, out hit, 7f, SurfaceMask(source), QueryTriggerInteraction.Ignore);
        }

        private void Initialize()
        {
            if (can) return;
            if (AddPaint == null || PaintMask == null || Colour == null || Previous == null || Tank == null || Shake == null || Spraying == null)
                throw new InvalidOperationException("The vanilla spray-paint API is unavailable.");
            var source = Template();
            if (!source) throw new InvalidOperationException("Vanilla spray-paint prefab is unavailable.");
            root = new GameObject("Drone spray paint");
            // The copy is placed under an inactive holder, so Unity does not run its Awake or
            // Update. Only the methods called directly here run.
            var holder = new GameObject("Inactive native paint placement"); holder.transform.SetParent(root.transform, false); holder.SetActive(false);
            can = UnityEngine.Object.Instantiate(source, holder.transform, false);
            can.enabled = false;
            can.isHeld = false;
            can.parentObject = null;
            can.isWeedKillerSprayBottle = false;
            // Particles, colliders and physics are switched off so that the hidden copy shows
            // nothing and collides with nothing.
            foreach (var effect in can.GetComponentsInChildren<ParticleSystem>(true)) { var main = effect.main; main.playOnAwake = false; effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); var renderer = effect.GetComponent<ParticleSystemRenderer>(); if (renderer) renderer.enabled = false; }
            foreach (var collider in can.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            foreach (var body in can.GetComponentsInChildren<Rigidbody>(true)) body.isKinematic = true;
            // The shared static decal list is created if it does not exist yet, which the paint
            // method needs.
            if (SprayPaintItem.sprayPaintDecals == null) { SprayPaintItem.sprayPaintDecals = new List<GameObject>(); SprayPaintItem.sprayPaintDecalsIndex = 0; }
            // The stored previous spray position starts at a point far from any real aim.
            Colour.SetValue(can, 0); Previous.SetValue(can, new Vector3(100000f, 100000f, 100000f));
            PaintMask.SetValue(can, SurfaceMask(source));
            if (can.maxSprayPaintDecals <= 0) can.maxSprayPaintDecals = 1000;
            // A missing interval becomes 0.1. Values are clamped to 0.05–0.25, so 0.02 becomes
            // 0.05 and 0.4 becomes 0.25.
            Interval = Mathf.Clamp(source.sprayIntervalSpeed > 0f ? source.sprayIntervalSpeed : .1f, .05f, .25f);
            audio = root.AddComponent<AudioSource>(); audio.playOnAwake = false; audio.loop = true;
            // The spray sound is 3D and fades out between 1 and 20 units.
            audio.spatialBlend = 1f; audio.dopplerLevel = 0f; audio.minDistance = 1f; audio.maxDistance = 20f; audio.clip = source.spraySFX;
            if (source.sprayAudio) { audio.volume = source.sprayAudio.volume; audio.outputAudioMixerGroup = source.sprayAudio.outputAudioMixerGroup; }
        }

        internal void Paint(Vector3 origin, Vector3 direction, PlayerControllerB pilot, bool inside)
        {
            // After a failure, painting pauses for 10 seconds.
            if (Time.unscaledTime < nextPaintRetry) return;
            // Before every placement the tank and shake meter are set full and spraying is set
            // false, then the copy paints from origin toward direction. Without a pilot it returns
            // after building the copy.
            try { Initialize(); if (!pilot) return; can.playerHeldBy = pilot; ((GrabbableObject)can).isInFactory = inside; can.isHeld = false; Tank.SetValue(can, 1f); Shake.SetValue(can, 1f); Spraying.SetValue(can, false); AddPaint.Invoke(can, new object[] { origin, direction }); }
            catch (Exception error) { nextPaintRetry = Time.unscaledTime + 10f; Plugin.Instance.Report("Native drone paint placement failed; retrying in 10 seconds", error); }
        }

        internal void Tick(bool spraying, VisualPose pose)
        {
            // Extra calls in the same frame are ignored.
            if (lastFrame == Time.frameCount) return;
            lastFrame = Time.frameCount;
            if (!can) return;
            try
            {
                // The copy is disabled, so its LateUpdate is called here, once per frame.
                can.LateUpdate();
                var rotation = Quaternion.Euler(pose.Pitch, pose.Yaw, 0f);
                // The root sits at the drone camera's position, so the looping spray sound plays
                // from there. That position is the pose plus the camera height and forward offset.
                root.transform.position = new Vector3(pose.X, pose.Y, pose.Z) + Vector3.up * DroneModel.CameraHeight + rotation * Vector3.forward * DroneModel.CameraForward;
                root.transform.rotation = rotation;
                // Sound changes only when spraying switches. Starting plays the start clip and
                // then the loop; stopping ends the loop and then plays the stop clip.
                if (spraying != active)
                {
                    active = spraying;
                    if (active) { if (can.sprayStart) audio.PlayOneShot(can.sprayStart); if (audio.clip) audio.Play(); }
                    else { audio.Stop(); if (can.sprayStop) audio.PlayOneShot(can.sprayStop); }
                }
            }
            catch (Exception error) { if (audio) audio.Stop(); active = false; if (Time.unscaledTime >= nextError) { nextError = Time.unscaledTime + 10f; Plugin.Instance.Report("Drone spray effects failed", error); } }
        }

        public void Dispose()
        {
            if (audio) audio.Stop();
            // Destroying the root also removes the copy and the audio source. The nulls make the
            // next Paint build them again, while the static template is kept.
            if (root) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
            root = null;
            can = null;
            audio = null;
            active = false;
        }
    }
}

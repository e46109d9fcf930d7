/*
 * Places spray-paint decals for a drone by driving a hidden clone of the game's spray-paint item
 * through reflection. Initialize clones the first non-weed-killer SprayPaintItem prefab under an
 * inactive parent, turns off its particles, colliders and physics, and seeds its private fields.
 * Paint then refills the clone and invokes its private local paint method for each stroke. Tick
 * moves the root to the drone's camera pose and starts or stops the looping spray sound when
 * spraying changes. Dispose destroys the root, and the next Paint builds everything again.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UtilityDrone;

internal sealed class DroneSprayPaint : IDisposable
{
    internal const int Mode = ModuleRules.PaintMode;
    /// <summary>
    /// Reflection handles are resolved once and are null if the item lacks the member; Initialize
    /// refuses to run unless all of them resolved.
    /// </summary>
    private static readonly MethodInfo AddPaint = AccessTools.Method(typeof(SprayPaintItem), "AddSprayPaintLocal",
        new Type[] { typeof(Vector3), typeof(Vector3) });
    private static readonly FieldInfo PaintMask = AccessTools.Field(typeof(SprayPaintItem), "sprayPaintMask");
    private static readonly FieldInfo Colour = AccessTools.Field(typeof(SprayPaintItem), "sprayCanMatsIndex");
    private static readonly FieldInfo Previous = AccessTools.Field(typeof(SprayPaintItem), "previousSprayPosition");
    private static readonly FieldInfo Tank = AccessTools.Field(typeof(SprayPaintItem), "sprayCanTank");
    private static readonly FieldInfo Shake = AccessTools.Field(typeof(SprayPaintItem), "sprayCanShakeMeter");
    private static readonly FieldInfo Spraying = AccessTools.Field(typeof(SprayPaintItem), "isSpraying");
    private GameObject root;
    private SprayPaintItem can;
    private AudioSource audio;
    /// <summary>
    /// Last applied spraying state, so the audio changes only on transitions.
    /// </summary>
    private bool active;
    private float nextError;
    private float nextPaintRetry;
    /// <summary>
    /// Frame guard so Tick does its work at most once per frame, however often it is called.
    /// </summary>
    private int lastFrame = -1;
    internal float Interval { get; private set; } = .1f;
    private static SprayPaintItem template;

    private static SprayPaintItem Template()
    {
        // The template is cached, and the search repeats while none has been found.
        if (!template && StartOfRound.Instance && StartOfRound.Instance.allItemsList)
            template = StartOfRound.Instance.allItemsList.itemsList.Where(i => i && i.spawnPrefab)
                .Select(i => i.spawnPrefab.GetComponent<SprayPaintItem>()).FirstOrDefault(c => c && !c.isWeedKillerSprayBottle);
        return template;
    }

    private static int SurfaceMask(SprayPaintItem source)
    {
        int mask = (int)PaintMask.GetValue(source);
        // Falls back to the round's collider mask when the template's own mask is zero.
        return mask != 0 ? mask : StartOfRound.Instance.collidersAndRoomMaskAndDefault;
    }

    internal static bool AimSurface(Vector3 origin, Vector3 direction, out RaycastHit hit)
    {
        hit = default;
        SprayPaintItem source = Template();
        // False when there is no template or mask field, or when nothing within SprayRange is hit;
        // hit stays default in that case.
        return source && PaintMask != null && Physics.Raycast(origin, direction, out hit, Rules.SprayRange, SurfaceMask(source), QueryTriggerInteraction.Ignore);
    }

    private void Initialize()
    {
        // A live clone marks the module as initialized.
        if (can) return;
        if (AddPaint == null || PaintMask == null || Colour == null || Previous == null || Tank == null || Shake == null || Spraying == null)
            throw new InvalidOperationException("The vanilla spray-paint API is unavailable.");
        SprayPaintItem source = Template();
        if (!source) throw new InvalidOperationException("Vanilla spray-paint prefab is unavailable.");
        root = new GameObject("Drone spray paint");
        GameObject inactiveParent = new("Inactive native paint placement");
        inactiveParent.transform.SetParent(root.transform, false);
        // Instantiating under an inactive parent keeps the clone's objects inactive, while the
        // root stays active for the audio source.
        inactiveParent.SetActive(false);
        can = UnityEngine.Object.Instantiate(source, inactiveParent.transform, false);
        can.enabled = false;
        can.isHeld = false;
        can.parentObject = null;
        can.isWeedKillerSprayBottle = false;
        foreach (ParticleSystem particles in can.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particles.main; main.playOnAwake = false;
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var view = particles.GetComponent<ParticleSystemRenderer>(); if (view) view.enabled = false;
        }
        foreach (Collider collider in can.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        foreach (Rigidbody body in can.GetComponentsInChildren<Rigidbody>(true)) body.isKinematic = true;
        // Creates the shared static decal list and resets its index when no list exists yet.
        if (SprayPaintItem.sprayPaintDecals == null)
        {
            SprayPaintItem.sprayPaintDecals = new System.Collections.Generic.List<GameObject>();
            SprayPaintItem.sprayPaintDecalsIndex = 0;
        }
        Colour.SetValue(can, 0);
        // Seeds the previous spray position at 100000 on each axis before the first stroke.
        Previous.SetValue(can, new Vector3(100_000, 100_000, 100_000));
        PaintMask.SetValue(can, SurfaceMask(source));
        // Defaults the decal cap to 1000 when the prefab's cap is not positive.
        if (can.maxSprayPaintDecals <= 0) can.maxSprayPaintDecals = 1000;
        // The prefab interval is clamped to 0.05–0.25 s: 0.02 becomes 0.05, 0.3 becomes 0.25, and
        // a non-positive value falls back to 0.1.
        Interval = Mathf.Clamp(source.sprayIntervalSpeed > 0 ? source.sprayIntervalSpeed : .1f, .05f, .25f);
        audio = root.AddComponent<AudioSource>();
        // A looping 3D source that copies the prefab's clip and, when present, its volume and
        // mixer group.
        audio.playOnAwake = false; audio.loop = true; audio.spatialBlend = 1; audio.dopplerLevel = 0;
        audio.minDistance = 1; audio.maxDistance = 20; audio.clip = source.spraySFX;
        if (source.sprayAudio)
        {
            audio.volume = source.sprayAudio.volume;
            audio.outputAudioMixerGroup = source.sprayAudio.outputAudioMixerGroup;
        }
    }

    internal void Paint(Vector3 origin, Vector3 direction, GameNetcodeStuff.PlayerControllerB pilot, bool inside)
    {
        // Paint is skipped during the 10-second back-off set by a failure.
        if (Time.unscaledTime < nextPaintRetry) return;
        try
        {
            Initialize();
            // The clone is built even when no pilot is given.
            if (!pilot) return;
            can.playerHeldBy = pilot;
            can.isInFactory = inside;
            can.isHeld = false;
            // Refills the tank and shake meter and clears the spraying flag before each native
            // call, so the drone never runs dry.
            Tank.SetValue(can, 1f);
            Shake.SetValue(can, 1f);
            Spraying.SetValue(can, false);
            AddPaint.Invoke(can, new object[] { origin, direction });
        }
        catch (Exception ex)
        {
            nextPaintRetry = Time.unscaledTime + 10f;
            Plugin.Instance.Report("Native drone paint placement failed; retrying in 10 seconds", ex);
        }
    }

    internal void Tick(bool spraying, VisualPose pose)
    {
        // Nothing happens until a Paint call has created the clone.
        if (lastFrame == Time.frameCount) return;
        lastFrame = Time.frameCount;
        if (!can) return;
        try
        {
            // The clone component was disabled, so Unity does not call its LateUpdate; it is
            // driven by hand here.
            can.LateUpdate();
            Quaternion aim = Quaternion.Euler(pose.Pitch, pose.Yaw, 0f);
            Vector3 cameraAnchor = new Vector3(pose.X, pose.Y, pose.Z)
                + Vector3.up * DroneModel.CameraHeight + aim * Vector3.forward * DroneModel.CameraForward;
            root.transform.position = cameraAnchor;
            root.transform.rotation = aim;
            if (spraying != active)
            {
                active = spraying;
                if (active)
                {
                    // On start, the start clip plays once and then the looping spray clip begins;
                    // on stop, the loop halts and the stop clip plays.
                    if (can.sprayStart) audio.PlayOneShot(can.sprayStart);
                    if (audio.clip) audio.Play();
                }
                else
                {
                    audio.Stop();
                    if (can.sprayStop) audio.PlayOneShot(can.sprayStop);
                }
            }
        }
        catch (Exception ex)
        {
            if (audio) audio.Stop();
            // Resetting active lets the next successful Tick replay the start sound; error reports
            // are limited to one every 10 seconds.
            active = false;
            if (Time.unscaledTime >= nextError)
            {
                nextError = Time.unscaledTime + 10f;
                Plugin.Instance.Report("Drone spray effects failed", ex);
            }
        }
    }

    public void Dispose()
    {
        if (audio) audio.Stop();
        // Destroying the root also destroys the clone and the audio source; clearing the fields
        // lets Initialize rebuild them.
        if (root) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
        root = null;
        can = null;
        audio = null;
        active = false;
    }
}

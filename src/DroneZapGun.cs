/*
 * Runs the game's IShockableWithGun contract for one drone. Tick locks onto a target keyed by
 * enemy id and pilot id, and begins a shock session once. It also refreshes local effects at most
 * once per frame: two looping audio sources, a LineRenderer arc and a lightning spline cloned from
 * the PatcherTool prefab. Any change of target, pilot or mode goes through Stop, which ends the
 * session, calls StopShockingWithGun, applies a 1 s stun and silences the effects. If building the
 * effects throws, they are torn down and rebuilt after 1 s while the shock itself continues, and
 * failure reports are limited to one per 10 s.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DigitalRuby.ThunderAndLightning;
using Unity.Netcode;
using GameNetcodeStuff;

namespace UtilityDrone;

// Owns the complete vanilla ShockableWithGun lifecycle for one drone. A target is
// guaranteed to receive StopShockingWithGun on every exit, and effects
// are recreated after any missing resource instead of remaining disabled.
internal sealed class DroneZapGun : IDisposable
{
    /// <summary>
    /// Static, so every drone shares one PatcherTool prefab lookup.
    /// </summary>
    private static PatcherTool template;
    private GameObject mount;
    private LightningSplineScript lightning;
    private GameObject lightningRoot;
    private AudioSource audio;
    private AudioSource mainLoop;
    private LineRenderer arc;
    private Material arcMaterial;
    private IShockableWithGun target;
    private PlayerControllerB shockPilot;
    /// <summary>
    /// ulong.MaxValue marks "no target"; Tick compares these ids against the state to detect a
    /// switch.
    /// </summary>
    private ulong targetId = ulong.MaxValue;
    private ulong pilotId = ulong.MaxValue;
    /// <summary>
    /// Next time a lightning bolt may fire; the 0.05 s step allows at most 20 bolts per second.
    /// </summary>
    private float nextBolt;
    /// <summary>
    /// Tick may run several times per frame; this keeps the effects work to the first call in each
    /// frame.
    /// </summary>
    private int lastFrame = -1;
    /// <summary>
    /// True once the effects have started for the current session. It gates the begin clip and the
    /// finish clip.
    /// </summary>
    private bool active;
    private float nextEffectsRetry;
    private float nextEffectsLog;
    private readonly List<GameObject> path = new();
    /// <summary>
    /// 17 points, which gives the arc 16 segments.
    /// </summary>
    private readonly Vector3[] arcPoints = new Vector3[17];
    // A shock is a continuous game session; the cadence gate alone must not re-enter
    // it every fixed tick once the session is live.
    private readonly ShockSession shock = new();

    // Native hitscan collider under the crosshair, if it belongs to a spawned shockable.
    internal static IShockableWithGun FromHit(Collider collider)
    {
        // The hit's own parents are checked first. If none of them is shockable, every child of
        // the enemy root is searched, because the component can sit beside the collider rather
        // than above it. Returns null when nothing matches.
        IShockableWithGun direct = collider.GetComponentsInParent<MonoBehaviour>().OfType<IShockableWithGun>().FirstOrDefault();
        if (direct != null) return direct;
        EnemyAI enemy = collider.GetComponentInParent<EnemyAI>();
        return enemy ? enemy.GetComponentsInChildren<MonoBehaviour>(true).OfType<IShockableWithGun>().FirstOrDefault() : null;
    }

    // Identity resolution for every client: concrete type under the enemy root.
    internal static IShockableWithGun Resolve(GameObject root, string type)
    {
        // Destroyed Unity objects are skipped. An empty type name accepts the first live
        // shockable; otherwise the full type name must match.
        return root.GetComponentsInChildren<MonoBehaviour>(true).OfType<IShockableWithGun>()
            .FirstOrDefault(s => s is UnityEngine.Object unity && unity && (string.IsNullOrEmpty(type) || s.GetType().FullName == type));
    }

    private void Initialize(Transform drone)
    {
        // Does nothing while the mount exists. A missing prefab throws, which Tick's catch turns
        // into a timed retry.
        if (mount) return;
        if (!template)
            template = StartOfRound.Instance.allItemsList.itemsList
                .Where(i => i && i.spawnPrefab)
                .Select(i => i.spawnPrefab.GetComponent<PatcherTool>())
                .FirstOrDefault(g => g);
        if (!template) throw new InvalidOperationException("Vanilla zap gun prefab is unavailable.");

        mount = new GameObject("Drone zap effects");
        mount.transform.SetParent(drone, false);
        mount.SetActive(false);
        mount.transform.localScale = Vector3.one;

        audio = mount.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 1f;
        audio.dopplerLevel = 0f;
        audio.minDistance = 1f;
        audio.maxDistance = 25f;
        audio.volume = 0.65f;
        audio.loop = true;
        // The shock loop and the main loop copy their clips and mixer groups from the prefab; a
        // missing source leaves that loop without a clip.
        audio.clip = template.shockAudio ? template.shockAudio.clip : null;
        if (template.shockAudio) audio.outputAudioMixerGroup = template.shockAudio.outputAudioMixerGroup;
        mainLoop = mount.AddComponent<AudioSource>();
        mainLoop.playOnAwake = false;
        mainLoop.loop = true;
        mainLoop.spatialBlend = 1f;
        mainLoop.dopplerLevel = 0f;
        mainLoop.minDistance = 1f;
        mainLoop.maxDistance = 25f;
        mainLoop.volume = 0.65f;
        if (template.mainAudio)
        {
            mainLoop.clip = template.mainAudio.clip;
            mainLoop.outputAudioMixerGroup = template.mainAudio.outputAudioMixerGroup;
        }

        Shader shader = Shader.Find("HDRP/Unlit");
        // Without the HDRP/Unlit shader, arc stays null and UpdateArc does nothing.
        if (shader)
        {
            arcMaterial = new Material(shader);
            // The colour is multiplied by 4 so its channels exceed 1 and the beam renders bright.
            arcMaterial.SetColor("_UnlitColor", new Color(0.55f, 0.8f, 1f) * 4f);
            arc = mount.AddComponent<LineRenderer>();
            arc.sharedMaterial = arcMaterial;
            arc.useWorldSpace = true;
            arc.positionCount = arcPoints.Length;
            arc.startWidth = arc.endWidth = 0.018f;
            arc.enabled = false;
            arc.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            arc.receiveShadows = false;
        }

        // The vanilla Instantiate prefab has no NetworkObject; using its bolt here does not
        // create an extra network spawn for the drone. If that ever changes, keep the drone arc.
        if (!template.lightningObject || template.lightningObject.GetComponentInChildren<Unity.Netcode.NetworkObject>(true)) return;
        GameObject boltRoot = lightningRoot = UnityEngine.Object.Instantiate(template.lightningObject, mount.transform, false);
        lightning = boltRoot.GetComponentInChildren<LightningSplineScript>(true);
        if (lightning)
        {
            // Manual mode means bolts fire only through the Trigger calls in UpdateEffects.
            lightning.ManualMode = true;
            lightning.AutomaticModeSeconds = 0f;
            lightning.LifeTime = 0f;
            lightning.UseWorldSpace = true;
            path.Clear();
            // Four path nodes, matching the four points at 0, 1/3, 2/3 and 1 placed in
            // UpdateEffects.
            for (int i = 0; i < 4; i++)
            {
                GameObject node = new GameObject("Drone lightning node " + i);
                node.transform.SetParent(mount.transform, false);
                path.Add(node);
            }
            lightning.LightningPath = path;
        }
        boltRoot.SetActive(false);
    }

    internal void Tick(DroneState state, Transform drone, IShockableWithGun next, PlayerControllerB pilot, Camera camera)
    {
        bool shocking = state.Deployed && state.Mode == 0 && state.Zapping;
        // A new enemy id or pilot id, a lost zapping state, or a missing target or pilot ends the
        // current session before anything else happens.
        if (targetId != state.Enemy || pilotId != state.Pilot || !shocking || next == null || !pilot)
        {
            Stop();
            if (!shocking || next == null || !pilot) return;
            target = next;
            targetId = state.Enemy;
            pilotId = state.Pilot;
            shockPilot = pilot;
        }
        // Continuous session: begin once, end once.
        if (shock.Begin()) target.ShockWithGun(pilot);

        if (lastFrame == Time.frameCount) return;
        lastFrame = Time.frameCount;
        try
        {
            UpdateEffects(state, drone, next, camera);
        }
        catch (Exception ex)
        {
            // The whole effects set is torn down, so the next attempt runs Initialize from scratch
            // once nextEffectsRetry passes.
            if (mount)
            {
                mount.SetActive(false);
                UnityEngine.Object.Destroy(mount);
            }
            if (arcMaterial) UnityEngine.Object.Destroy(arcMaterial);
            mount = null;
            audio = null;
            mainLoop = null;
            arc = null;
            arcMaterial = null;
            path.Clear();
            lightningRoot = null;
            lightning = null;
            active = false;
            nextEffectsRetry = Time.unscaledTime + 1f;
            if (Time.unscaledTime >= nextEffectsLog && Plugin.Instance != null)
            {
                Plugin.Instance.Report("Zap gun effects failed; retrying while native shock remains active", ex);
                nextEffectsLog = Time.unscaledTime + 10f;
            }
        }
    }

    private void UpdateEffects(
        DroneState state, Transform drone, IShockableWithGun next, Camera camera)
    {
        // During the retry delay only the effects pause; the shock session continues.
        if (Time.unscaledTime < nextEffectsRetry) return;
        Initialize(drone);
        mount.SetActive(state.Deployed && state.Mode == 0);
        var localPose = Plugin.Instance.RenderPose(state);
        float localYaw = localPose.Yaw;
        float localPitch = localPose.Pitch;
        Plugin.Instance.View.LocalLook(state.Id, ref localYaw, ref localPitch);
        Quaternion localRotation = Quaternion.Euler(localPitch, localYaw, 0f);
        // The emitter origin repeats the drone camera offset, using the rendered pose and the
        // local look, so the beam leaves from the view point. The mount sits 0.12 below it.
        Vector3 origin = new Vector3(localPose.X, localPose.Y, localPose.Z)
            + Vector3.up * DroneModel.CameraHeight
            + localRotation * Vector3.forward * DroneModel.CameraForward;
        mount.transform.position = origin + Vector3.down * 0.12f;
        // Rotation is reset because all effect positions are set in world space.
        mount.transform.rotation = Quaternion.identity;

        // The begin clip plays once per session, because Stop clears active.
        if (!active)
        {
            active = true;
            if (template.beginShockClips != null && template.beginShockClips.Length > 0 && template.beginShockClips[0])
                audio.PlayOneShot(template.beginShockClips[0]);
        }
        if (audio.clip && !audio.isPlaying) audio.Play();
        if (mainLoop && mainLoop.clip && !mainLoop.isPlaying) mainLoop.Play();

        // The end point comes from the live target, so the beam follows it as it moves.
        Vector3 end = next.GetShockablePosition();
        UpdateArc(origin, end);

        if (!lightning) return;
        for (int i = 0; i < path.Count; i++) path[i].transform.position = Vector3.Lerp(origin, end, i / 3f);
        lightning.Camera = camera;
        lightning.enabled = true;
        if (lightningRoot) lightningRoot.SetActive(true);
        if (Time.unscaledTime < nextBolt) return;
        nextBolt = Time.unscaledTime + 0.05f;
        // A failed bolt is only reported; the LineRenderer arc keeps showing the beam.
        try
        {
            lightning.Trigger(new List<Vector3> { origin, Vector3.Lerp(origin, end, 0.33f), Vector3.Lerp(origin, end, 0.66f), end }, true);
        }
        catch (Exception ex)
        {
            if (Time.unscaledTime >= nextEffectsLog)
            {
                Plugin.Instance.Report("Native zap lightning failed; using drone arc", ex);
                nextEffectsLog = Time.unscaledTime + 10f;
            }
        }
    }

    // Deterministically animated jagged beam between the emitter and the shockable.
    private void UpdateArc(Vector3 start, Vector3 end)
    {
        if (!arc) return;
        // An orthonormal frame is built around the beam. When the beam is near vertical, the cross
        // product with up falls below 0.1 in length, so right is used instead.
        Vector3 axis = (end - start).normalized;
        Vector3 a = Vector3.Cross(axis, Vector3.up);
        if (a.sqrMagnitude < 0.01f) a = Vector3.Cross(axis, Vector3.right);
        a.Normalize();
        Vector3 b = Vector3.Cross(a, axis).normalized;
        // Time is stepped in 1/25 s units, so the arc's shape changes 25 times per second whatever
        // the frame rate.
        float time = Mathf.Floor(Time.unscaledTime * 25f);
        for (int i = 0; i < arcPoints.Length; i++)
        {
            float t = i / (float)(arcPoints.Length - 1);
            // The envelope is 0 at both ends (points 0 and 16), so the endpoints stay exact. It
            // peaks at 0.09 at point 8, where t is 0.5.
            float envelope = Mathf.Sin(t * Mathf.PI) * 0.09f;
            arcPoints[i] = Vector3.Lerp(start, end, t)
                + envelope * (a * Mathf.Sin(i * 9.7f + time * 7.1f) + b * Mathf.Sin(i * 5.3f + time * 11.3f));
        }
        arc.SetPositions(arcPoints);
        arc.enabled = true;
    }

    internal void Stop()
    {
        // Returns early when there is no target, no effects and no session, so repeated calls are
        // cheap.
        if (target == null && !active && !shock.Started) return;
        // End is delivered once per begun session.
        IShockableWithGun previous = target;
        target = null;
        targetId = pilotId = ulong.MaxValue;
        // A destroyed target is skipped. Each call has its own try, so a throwing target cannot
        // block the rest of the cleanup.
        if (shock.End() && previous is UnityEngine.Object unity && unity)
        {
            try { previous.StopShockingWithGun(); }
            catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.Report("Zap gun target stop failed", ex); }
            // The native gun applies this stun when it releases the target; dead enemies are skipped.
            try { ApplyAfterStun(previous, shockPilot); }
            catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.Report("Zap gun lingering stun failed", ex); }
        }
        shockPilot = null;
        if (audio && audio.isPlaying) audio.Stop();
        if (mainLoop) mainLoop.Stop();
        if (arc) arc.enabled = false;
        if (lightningRoot) lightningRoot.SetActive(false);
        // The finish clip plays only when effects actually ran in this session.
        if (active && audio && template && template.finishShockClips != null && template.finishShockClips.Length > 0 && template.finishShockClips[0])
            audio.PlayOneShot(template.finishShockClips[0]);
        active = false;
    }

    private static void ApplyAfterStun(IShockableWithGun previous, PlayerControllerB pilot)
    {
        NetworkObject network = previous.GetNetworkObject();
        EnemyAI enemy = previous as EnemyAI;
        // When the shockable is not the enemy itself, the enemy is looked up under its network
        // object. The stun lasts 1 s and is credited to the pilot.
        if (!enemy && network) enemy = network.GetComponentInChildren<EnemyAI>(true);
        if (enemy && !enemy.isEnemyDead) enemy.SetEnemyStunned(true, 1f, pilot);
    }

    public void Dispose()
    {
        // Stop runs first so a live target is released before its effects are destroyed. The
        // shared static template is left in place.
        Stop();
        if (audio) audio.Stop();
        if (mount)
        {
            mount.SetActive(false);
            UnityEngine.Object.Destroy(mount);
        }
        if (arcMaterial) UnityEngine.Object.Destroy(arcMaterial);
        mount = null;
        arcMaterial = null;
    }
}

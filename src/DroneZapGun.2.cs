/*
 * Drives a drone-mounted zap gun from replicated drone state. Each Tick decides whether the drone
 * should be shocking, starts the game's native shock on the current target, and redraws effects at
 * most once per rendered frame. Initialize builds the effects lazily from the game's zap gun item
 * prefab: two looping audio sources, a LineRenderer arc, and, when possible, a copy of the
 * prefab's lightning object steered by four path nodes. Stop ends the shock session, stops the
 * target, briefly stuns an enemy and silences the effects; Dispose calls Stop and then destroys
 * the effect hierarchy. If the effects throw, they are torn down and rebuilt a second later while
 * the shock itself carries on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DigitalRuby.ThunderAndLightning;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace UtilityDrone;

internal sealed class DroneZapGun : IDisposable {
  readonly List<GameObject> path = new();
  /// <summary>
  /// Seventeen arc vertices, rewritten in place by UpdateArc each frame and passed to the
  /// LineRenderer.
  /// </summary>
  readonly Vector3[] arcPoints = new Vector3[17];
  GameObject? mount;
  LightningSplineScript? lightning;
  GameObject? lightningRoot;
  AudioSource? audio;
  AudioSource? mainLoop;
  LineRenderer? arc;
  Material? arcMaterial;
  /// <summary>
  /// ulong.MaxValue means no target or pilot, so the first shocking Tick always sees a change and
  /// picks up the new target.
  /// </summary>
  ulong targetId = ulong.MaxValue;
  ulong pilotId = ulong.MaxValue;
  IShockableWithGun? target;
  PlayerControllerB? shockPilot;
  /// <summary>
  /// Holds the last Time.frameCount on which effects were drawn, so repeated ticks within one frame
  /// skip the redraw.
  /// </summary>
  int lastFrame = -1;
  float nextBolt;
  bool active;
  /// <summary>
  /// Set one second ahead after an effects failure; UpdateEffects does nothing until that time has
  /// passed.
  /// </summary>
  float nextEffectsRetry;
  float nextEffectsLog;
  /// <summary>
  /// Static, so the prefab lookup runs once and every gun shares the result.
  /// </summary>
  static PatcherTool? template;
  readonly ShockSession shock = new();

  /// <summary>
  /// Tries shockable components on the hit collider and its parents first; otherwise it finds an
  /// enemy among the parents and searches that enemy's children, including inactive ones.
  /// </summary>
  internal static IShockableWithGun? FromHit(Collider collider) {
    IShockableWithGun? projected = collider.GetComponentsInParent<MonoBehaviour>().OfType<IShockableWithGun>().FirstOrDefault();
    if (projected != null) return projected;
    EnemyAI? enemy = collider.GetComponentInParent<EnemyAI>();
    return !enemy ? null : enemy.GetComponentsInChildren<MonoBehaviour>(true).OfType<IShockableWithGun>().FirstOrDefault();
  }

  /// <summary>
  /// Returns the first shockable under root whose Unity object is still alive and whose full type
  /// name matches type; a null or empty type accepts any shockable.
  /// </summary>
  internal static IShockableWithGun? Resolve(GameObject root, string type) {
    return root.GetComponentsInChildren<MonoBehaviour>(true)
      .OfType<IShockableWithGun>()
      .FirstOrDefault(s => s is UnityEngine.Object o && o && (string.IsNullOrEmpty(type) || s.GetType().FullName == type));
  }

  /// <summary>
  /// Does nothing once mount exists. Throws if no item prefab carries a PatcherTool, and Tick's
  /// catch handler turns that into a delayed retry.
  /// </summary>
  void Initialize(Transform drone) {
    if (mount) return;
    if (!template) template = StartOfRound.Instance.allItemsList.itemsList.Where(i => i && i.spawnPrefab)
      .Select(i => i.spawnPrefab.GetComponent<PatcherTool>()).FirstOrDefault(g => g);
    if (!template) throw new InvalidOperationException("Vanilla zap gun prefab is unavailable.");
    mount = new GameObject("Drone zap effects");
    mount.transform.SetParent(drone, false);
    // The mount stays inactive until UpdateEffects switches it on for a deployed zap gun drone.
    mount.SetActive(false);
    mount.transform.localScale = Vector3.one;
    audio = mount.AddComponent<AudioSource>(); audio.playOnAwake = false; audio.spatialBlend = 1f; audio.dopplerLevel = 0f; audio.minDistance = 1f; audio.maxDistance = 25f; audio.volume = 0.65f;
    audio.loop = true; audio.clip = template.shockAudio ? template.shockAudio.clip : null;
    if (template.shockAudio) audio.outputAudioMixerGroup = template.shockAudio.outputAudioMixerGroup;
    mainLoop = mount.AddComponent<AudioSource>(); mainLoop.playOnAwake = false; mainLoop.loop = true;
    mainLoop.spatialBlend = 1f; mainLoop.dopplerLevel = 0f; mainLoop.minDistance = 1f; mainLoop.maxDistance = 25f; mainLoop.volume = 0.65f;
    if (template.mainAudio) {
      mainLoop.clip = template.mainAudio.clip;
      mainLoop.outputAudioMixerGroup = template.mainAudio.outputAudioMixerGroup;
    }
    // The arc is only created when the HDRP unlit shader is found; without it arc stays null and
    // UpdateArc returns at once.
    Shader unlit = Shader.Find("HDRP/Unlit");
    if (unlit) {
      arcMaterial = new Material(unlit);
      arcMaterial.SetColor("_UnlitColor", new Color(.55f, .8f, 1f) * 4f);
      arc = mount.AddComponent<LineRenderer>();
      arc.sharedMaterial = arcMaterial;
      arc.useWorldSpace = true;
      arc.positionCount = arcPoints.Length;
      arc.startWidth = arc.endWidth = .018f;
      arc.enabled = false;
      arc.shadowCastingMode = ShadowCastingMode.Off;
      arc.receiveShadows = false;
    }
    // The lightning copy is skipped when the prefab has no lightning object or when that object
    // contains a NetworkObject, so no copy ever carries one.
    if (!template.lightningObject || template.lightningObject.GetComponentInChildren<NetworkObject>(true)) return;
    GameObject root = lightningRoot = UnityEngine.Object.Instantiate(template.lightningObject, mount.transform, false);
    lightning = root.GetComponentInChildren<LightningSplineScript>(true);
    if (lightning) {
      // Manual mode with zero lifetimes means bolts appear only when UpdateEffects calls Trigger.
      lightning.ManualMode = true;
      lightning.AutomaticModeSeconds = 0f;
      lightning.LifeTime = 0f;
      lightning.UseWorldSpace = true;
      path.Clear();
      // Four nodes, which UpdateEffects spaces at 0, 1/3, 2/3 and 1 along the line from the drone
      // to the target.
      for (int i = 0; i < 4; i++) {
        GameObject node = new("Drone lightning node " + i);
        node.transform.SetParent(mount.transform, false);
        path.Add(node);
      }
      lightning.LightningPath = path;
    }
    root.SetActive(false);
  }

  /// <summary>
  /// A change in enemy id or pilot id, a stop in shooting, or a missing target or pilot all call
  /// Stop. For example, if state.Enemy changes from 5 to 7 while zapping, the shock on 5 ends and 7
  /// becomes the target within the same tick.
  /// </summary>
  internal void Tick(DroneState state, Transform drone, IShockableWithGun? next, PlayerControllerB? pilot, Camera? camera) {
    bool shouldShock = state.Deployed && state.Mode == DroneModel.ZapGun && state.Zapping;
    if (targetId != state.Enemy || pilotId != state.Pilot || !shouldShock || next == null || !pilot) {
      Stop();
      if (!shouldShock || next == null || !pilot) return;
      target = next; targetId = state.Enemy; pilotId = state.Pilot; shockPilot = pilot;
    }
    // ShockWithGun is called only when shock.Begin() returns true, so it is not repeated on every
    // tick.
    if (shock.Begin()) target.ShockWithGun(pilot);
    // A receiving snapshot can run several ticks before the next rendered frame.
    // Shocking must not require another snapshot or frame; visuals update once.
    if (lastFrame == Time.frameCount) return;
    lastFrame = Time.frameCount;
    // Any exception from the effects drops every effect reference. Initialize then starts over
    // once nextEffectsRetry has passed.
    try {
      UpdateEffects(state, drone, next, camera);
    } catch (Exception exception) {
      if (mount) {
        mount.SetActive(false);
        UnityEngine.Object.Destroy(mount);
      }
      if (arcMaterial) UnityEngine.Object.Destroy(arcMaterial);
      mount = null; audio = null; mainLoop = null; arc = null; arcMaterial = null;
      path.Clear(); lightningRoot = null; lightning = null; active = false;
      nextEffectsRetry = Time.unscaledTime + 1f;
      // Failure reports are limited to one every ten seconds.
      if (Time.unscaledTime >= nextEffectsLog && Plugin.Instance) {
        Plugin.Instance.Report("Zap gun effects failed; retrying while native shock remains active", exception);
        nextEffectsLog = Time.unscaledTime + 10f;
      }
    }
  }

  void UpdateEffects(DroneState state, Transform drone, IShockableWithGun? next, Camera? camera) {
    // Still in the one-second back-off that follows a failed update.
    if (Time.unscaledTime < nextEffectsRetry) return;
    Initialize(drone);
    mount!.SetActive(state.Deployed && state.Mode == DroneModel.ZapGun);
    VisualPose pose = Plugin.Instance.RenderPose(state);
    float yaw = pose.Yaw;
    float pitch = pose.Pitch;
    // LocalLook may overwrite yaw and pitch, so the local view wins over the replicated pose when
    // placing the effects.
    Plugin.Instance.View.LocalLook(state.Id, ref yaw, ref pitch);
    Quaternion lookRotation = Quaternion.Euler(pitch, yaw, 0f);
    // The origin sits at the drone's camera: lifted by CameraHeight and pushed CameraForward along
    // the look direction.
    Vector3 origin = new Vector3(pose.X, pose.Y, pose.Z)
      + Vector3.up * DroneModel.CameraHeight
      + lookRotation * Vector3.forward * DroneModel.CameraForward;
    // The mount hangs 0.12 below the origin, with world-aligned rotation because the arc and
    // lightning use world space.
    mount.transform.position = origin + Vector3.down * .12f;
    mount.transform.rotation = Quaternion.identity;
    // The start clip plays once per activation, because only Stop clears active.
    if (!active) {
      active = true;
      if (template!.beginShockClips is { Length: > 0 } begin && begin[0]) audio!.PlayOneShot(begin[0]);
    }
    if (audio!.clip && !audio.isPlaying) audio.Play();
    if (mainLoop && mainLoop.clip && !mainLoop.isPlaying) mainLoop.Play();
    Vector3 start = origin;
    Vector3 end = next!.GetShockablePosition();
    UpdateArc(start, end);
    if (!lightning) return;
    // Nodes land at i/3 along the line: 0, 1/3, 2/3 and 1 for the four nodes.
    for (int i = 0; i < path.Count; i++) path[i].transform.position = Vector3.Lerp(start, end, i / 3f);
    lightning.Camera = camera;
    lightning.enabled = true;
    if (lightningRoot) lightningRoot.SetActive(true);
    // New bolts are triggered at most every 0.05 s, which is about 20 per second.
    if (Time.unscaledTime < nextBolt) return;
    nextBolt = Time.unscaledTime + .05f;
    try {
      lightning.Trigger(new List<Vector3> { start, Vector3.Lerp(start, end, .33f), Vector3.Lerp(start, end, .66f), end }, true);
    } catch (Exception exception) {
      if (Time.unscaledTime >= nextEffectsLog) {
        Plugin.Instance.Report("Native zap lightning failed; using drone arc", exception);
        nextEffectsLog = Time.unscaledTime + 10f;
      }
    }
  }

  /// <summary>
  /// Builds a jittering arc between the two points. For a near-vertical axis the cross product with
  /// up is almost zero (sqrMagnitude below 0.01), so right is used to find the side direction
  /// instead.
  /// </summary>
  void UpdateArc(Vector3 start, Vector3 end) {
    if (!arc) return;
    Vector3 axis = (end - start).normalized;
    Vector3 side = Vector3.Cross(axis, Vector3.up);
    if (side.sqrMagnitude < .01f) side = Vector3.Cross(axis, Vector3.right);
    side.Normalize();
    Vector3 normal = Vector3.Cross(side, axis).normalized;
    // Time is cut into 25 steps per second, so the jitter pattern changes 25 times a second, not
    // on every frame.
    float frame = Mathf.Floor(Time.unscaledTime * 25f);
    for (int i = 0; i < arcPoints.Length; i++) {
      float t = i / (float)(arcPoints.Length - 1);
      // The sine envelope is 0 at both ends and 0.09 in the middle; with 17 points, i = 8 gives t
      // = 0.5 and the full offset.
      float amplitude = Mathf.Sin(t * Mathf.PI) * .09f;
      arcPoints[i] = Vector3.Lerp(start, end, t)
        + amplitude * (side * Mathf.Sin(i * 9.7f + frame * 7.1f) + normal * Mathf.Sin(i * 5.3f + frame * 11.3f));
    }
    arc.SetPositions(arcPoints);
    arc.enabled = true;
  }

  /// <summary>
  /// Returns early when there is no target, the effects are idle and no shock session has started,
  /// so Stop is cheap to call on every idle Tick.
  /// </summary>
  internal void Stop() {
    if (target == null && !active && !shock.Started) return;
    IShockableWithGun? previous = target;
    // The ids are reset to ulong.MaxValue, so the next shocking Tick takes its target again.
    target = null; targetId = pilotId = ulong.MaxValue;
    if (shock.End()) {
      // The target is stopped only while its Unity object still exists. Each step is wrapped on
      // its own so one failure does not skip the other.
      if (previous is UnityEngine.Object o && o) {
        // End a native shock immediately so a released trigger cannot linger.
        try { previous.StopShockingWithGun(); } catch (Exception exception) {
          if (Plugin.Instance) Plugin.Instance.Report("Zap gun target stop failed", exception); }
        try { ApplyAfterStun(previous, shockPilot); } catch (Exception exception) {
          if (Plugin.Instance) Plugin.Instance.Report("Zap gun lingering stun failed", exception); }
      }
    }
    shockPilot = null;
    if (audio && audio.isPlaying) audio.Stop();
    if (mainLoop) mainLoop.Stop();
    if (arc) arc.enabled = false;
    if (lightningRoot) lightningRoot.SetActive(false);
    // The finish clip plays only if effects were actually active, not just because a shock was
    // started.
    if (active && audio && template && template.finishShockClips is { Length: > 0 } finish && finish[0]) audio.PlayOneShot(finish[0]);
    active = false;
  }

  // Keep the shocked enemy stunned briefly after the shock ends so it does not
  // resume chasing or attacking immediately.
  static void ApplyAfterStun(IShockableWithGun previous, PlayerControllerB? pilot) {
    // Uses the target itself as the enemy, or else an enemy found under its network object, and
    // stuns a living enemy for one second credited to the pilot.
    NetworkObject? network = previous.GetNetworkObject();
    EnemyAI? enemy = previous as EnemyAI;
    if (!enemy && network) enemy = network.GetComponentInChildren<EnemyAI>(true);
    if (enemy && !enemy.isEnemyDead) enemy.SetEnemyStunned(true, 1f, pilot);
  }

  /// <summary>
  /// Calls Stop first so the native shock ends, then destroys the mount and everything under it.
  /// The material is destroyed separately because no GameObject owns it.
  /// </summary>
  public void Dispose() {
    Stop();
    if (audio) audio.Stop();
    if (mount) {
      mount.SetActive(false);
      UnityEngine.Object.Destroy(mount);
    }
    if (arcMaterial) UnityEngine.Object.Destroy(arcMaterial);
    mount = null; arcMaterial = null;
  }
}

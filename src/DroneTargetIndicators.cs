/*
 * Draws on-screen badges for the drone camera: a spray-paint aim marker, plus either ZAP badges
 * over enemies the drone can hit or a REVIVE badge over a dead player's body, depending on mode.
 * Target lists are cached and rebuilt on short timers. Both draw paths catch their own exceptions
 * and report at most one failure every ten seconds, using a shared timer.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace UtilityDrone;

internal sealed class DroneTargetIndicators
{
    EnemyAI[] enemies = System.Array.Empty<EnemyAI>();
    readonly List<IShockableWithGun> zappable = new List<IShockableWithGun>();
    PlayerControllerB revive;
    /// <summary>
    /// Both draw methods share nextError, and Reset leaves it unchanged.
    /// </summary>
    float nextScan, nextTargets, nextError;
    int lastMode = -1;
    int paintFrame = -1;
    bool paintHit;
    RaycastHit paintSurface;

    internal void DrawPaint(Camera camera, DroneState state, VisualPose pose, float yaw, float pitch)
    {
        if (!camera || state.Charge <= 0f) return;
        Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
        Vector3 origin = new Vector3(pose.X, pose.Y, pose.Z) + Vector3.up * DroneModel.CameraHeight + rotation * Vector3.forward * DroneModel.CameraForward;
        try
        {
            // The aim raycast runs once per frame; later calls in the same frame reuse the cached
            // hit.
            if (paintFrame != Time.frameCount)
            {
                paintFrame = Time.frameCount;
                paintHit = DroneSprayPaint.AimSurface(origin, rotation * Vector3.forward, out paintSurface);
            }
            // Without a hit, the marker sits 7 units straight ahead.
            DroneHud.DrawPaintAim(camera,
                paintHit ? paintSurface.point : origin + rotation * Vector3.forward * 7f,
                paintHit, paintHit ? paintSurface.distance : 0f);
        }
        catch (System.Exception error)
        {
            if (Time.unscaledTime < nextError) return;
            nextError = Time.unscaledTime + 10f;
            Plugin.Instance.Report("Drone paint aiming indicator failed", error);
        }
    }

    internal void Reset()
    {
        enemies = System.Array.Empty<EnemyAI>(); zappable.Clear(); revive = null;
        nextScan = nextTargets = 0f; lastMode = -1;
        paintFrame = -1; paintHit = false;
    }

    internal void Draw(Plugin plugin, Camera camera, DroneState state, int mode, float yaw, float pitch)
    {
        // Mode 0 shows zap targets and mode 1 shows revive; any other mode, or an empty battery,
        // clears the targets.
        if (mode < 0 || mode > 1 || state.Charge <= 0f) { zappable.Clear(); revive = null; return; }
        DroneMarker marker = plugin.Marker(state.Id);
        if (!marker || !camera) return;
        try
        {
            VisualPose pose = plugin.RenderPose(state);
            // A small state at the rendered pose and camera angles drives the aim checks, so the
            // badges match what the camera shows.
            var local = new DroneState
            {
                Position = new Vector3(pose.X, pose.Y, pose.Z), Yaw = yaw, Pitch = pitch,
                Enemy = state.Enemy, Zapping = state.Zapping
            };
            // Targets are rebuilt every .05 seconds, or at once when the mode changes; the enemy
            // list itself is rescanned only every .5 seconds.
            if (lastMode != mode || Time.unscaledTime >= nextTargets)
            {
                lastMode = mode; nextTargets = Time.unscaledTime + .05f;
                zappable.Clear(); revive = null;
                // Revive needs at least a quarter charge, and this is checked again when drawing.
                if (mode == 1 && state.Charge >= .25f) revive = World.Body(local, marker.transform);
                if (mode == 0)
                {
                    if (Time.unscaledTime >= nextScan) { enemies = UnityEngine.Object.FindObjectsOfType<EnemyAI>(); nextScan = Time.unscaledTime + .5f; }
                    foreach (EnemyAI enemy in enemies)
                        if (enemy && !enemy.isEnemyDead && DroneZapGun.Resolve(enemy.gameObject, "") is { } target && World.CanAimZap(local, marker.transform, target, out _)) zappable.Add(target);
                }
            }
            if (mode == 1 && state.Charge >= .25f && revive && Medical.Available(revive) && revive.deadBody.bodyParts is { Length: > 0 } && revive.deadBody.bodyParts[0])
                DroneHud.DrawTargetBadge(camera, revive.deadBody.bodyParts[0].position + Vector3.up * .9f, 1, "REVIVE");
            foreach (IShockableWithGun target in zappable)
            {
                var network = target.GetNetworkObject();
                if (!network || !network.IsSpawned) continue;
                Vector3 position = target.GetShockablePosition();
                float top = position.y + .5f;
                // The badge sits .25 above the tallest enabled skinned mesh, or .25 above position
                // plus .5 if no mesh reaches higher.
                foreach (var body in network.GetComponentsInChildren<SkinnedMeshRenderer>())
                    if (body && body.enabled) top = Mathf.Max(top, body.bounds.max.y);
                position.y = top + .25f;
                DroneHud.DrawTargetBadge(camera, position, 0, "ZAP");
            }
        }
        catch (System.Exception error)
        {
            if (Time.unscaledTime < nextError) return;
            nextError = Time.unscaledTime + 10f;
            plugin.Report("Drone target indicator failed", error);
        }
    }
}

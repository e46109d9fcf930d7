/*
 * Puts the drone's store price on the terminal, builds and applies the drone's generated surface
 * textures, and draws the HUD aim indicators for each drone module. DroneSurface lazily turns
 * SurfaceRules' byte maps into three cached textures. Meshes get planar UVs from
 * SurfaceRules.Project before Apply binds those textures to a material. DroneTargetIndicators
 * keeps one cache of aim results per instance, and each Draw method refreshes it on its own timer
 * while drawing the HUD on every call. Failures inside a Draw method are caught and reported
 * through the plugin at most once every ten seconds, and Reset clears most of the cached targets
 * and timers.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace UtilityDrone;

/// <summary>
/// Harmony postfix that runs after each Terminal's Start and pushes the configured store price into
/// DroneItem.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Terminal), "Start")]
internal static class DroneStorePricePatch
{
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix()
    {
        DroneItem.ApplyPrice(Plugin.Instance.StorePrice, true);
    }
}

/// <summary>
/// Generated albedo, normal and mask textures are cached in static fields and shared by every
/// material that Apply touches.
/// </summary>
internal static class DroneSurface
{
    private static Texture2D albedo;
    private static Texture2D normal;
    private static Texture2D mask;

    /// <summary>
    /// Pixels arrive as RGBA byte quadruples in row order, so a full 256×256 map needs 262,144
    /// bytes. Integer division ignores any trailing bytes that don't make a whole quadruple.
    /// </summary>
    private static Texture2D Texture(string name, byte[] pixels, bool linear)
    {
        const int side = 256;
        // A mip chain is created. The linear flag is false for albedo so it is sampled as sRGB,
        // and true for normal and mask data so their values are read without gamma conversion.
        var result = new Texture2D(side, side, TextureFormat.RGBA32, true, linear);
        result.name = name;
        result.wrapMode = TextureWrapMode.Repeat;
        result.filterMode = FilterMode.Trilinear;
        result.anisoLevel = 4;
        // HideAndDontSave keeps the texture out of the hierarchy, out of saved scenes and alive
        // across scene loads.
        result.hideFlags = HideFlags.HideAndDontSave;

        var colors = new Color32[pixels.Length / 4];
        for (var index = 0; index < colors.Length; index++)
            colors[index] = new Color32(pixels[index * 4], pixels[index * 4 + 1], pixels[index * 4 + 2], pixels[index * 4 + 3]);

        result.SetPixels32(colors);
        // Regenerates mipmaps from level 0 and makes the texture non-readable, which frees its CPU
        // copy; its pixels can't be read or rewritten afterwards.
        result.Apply(true, true);
        return result;
    }

    private static void Ensure()
    {
        // Uses Unity's null check, so destroyed textures count as missing. If any one is missing,
        // all three are rebuilt.
        if (albedo && normal && mask) return;

        var maps = SurfaceRules.Generate();
        albedo = Texture("Drone surface albedo", maps.Albedo, false);
        normal = Texture("Drone surface normal", maps.Normal, true);
        mask = Texture("Drone surface mask", maps.Mask, true);
    }

    /// <summary>
    /// Each vertex gets a UV from its position shifted by offset together with its normal, so one
    /// offset moves the whole pattern across the mesh.
    /// </summary>
    internal static void Project(Mesh mesh, Vector3 offset)
    {
        var vertices = mesh.vertices;
        var normals = mesh.normals;
        // A mesh without normals returns an empty array, so the mismatch leaves its UVs and
        // tangents untouched.
        if (normals.Length != vertices.Length) return;

        var uvs = new Vector2[vertices.Length];
        for (var index = 0; index < vertices.Length; index++)
        {
            var position = vertices[index] + offset;
            var normal = normals[index];
            SurfaceRules.Project(position.x, position.y, position.z, normal.x, normal.y, normal.z,
                out var u, out var v);
            uvs[index] = new Vector2(u, v);
        }

        mesh.uv = uvs;
        // Tangents depend on the new UVs and are needed for the tangent-space normal map that
        // Apply enables.
        mesh.RecalculateTangents();
    }

    /// <summary>
    /// Every property is set only if the material's shader declares it, so shaders lacking a map or
    /// slider are left alone. Ensure runs first, so the first call pays for texture generation.
    /// </summary>
    internal static void Apply(Material material, float smoothness, float metallic)
    {
        Ensure();

        if (material.HasProperty("_BaseColorMap"))
            material.SetTexture("_BaseColorMap", albedo);

        if (material.HasProperty("_NormalMap"))
        {
            material.SetTexture("_NormalMap", normal);
            // The normal map strength is fixed at 0.7 whatever the smoothness or metallic
            // arguments are.
            if (material.HasProperty("_NormalScale")) material.SetFloat("_NormalScale", 0.7f);
            // The keywords select the shader variant that samples the assigned normal map.
            material.EnableKeyword("_NORMALMAP");
            material.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
        }

        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);

        if (material.HasProperty("_MaskMap"))
        {
            material.SetTexture("_MaskMap", mask);
            material.EnableKeyword("_MASKMAP");
            // Smoothness is remapped to a band of ±0.25 around the requested value, clamped to
            // 0..1. For example, 0.9 gives 0.65..1.0 and 0.1 gives 0..0.35.
            if (material.HasProperty("_SmoothnessRemapMin")) material.SetFloat("_SmoothnessRemapMin", Mathf.Max(0f, smoothness - 0.25f));
            if (material.HasProperty("_SmoothnessRemapMax")) material.SetFloat("_SmoothnessRemapMax", Mathf.Min(1f, smoothness + 0.25f));
            // Metallic is remapped to run from the requested value up to full metal.
            if (material.HasProperty("_MetallicRemapMin")) material.SetFloat("_MetallicRemapMin", metallic);
            if (material.HasProperty("_MetallicRemapMax")) material.SetFloat("_MetallicRemapMax", 1f);
        }
    }
}

/// <summary>
/// Holds the cached aim results for the drone HUD. World queries are throttled: enemy scans run
/// every 1 s, zap targets refresh every 0.05 s, paint runs once per frame and most module aims run
/// every 0.1 s, while drawing happens on every call.
/// </summary>
internal sealed class DroneTargetIndicators
{
    private readonly List<EnemyAI> enemies = new();
    private readonly List<IShockableWithGun> zappable = new();
    private PlayerControllerB revive;
    private float nextScan;
    private float nextTargets;
    /// <summary>
    /// One error timer is shared by all indicators, so a report from any of them suppresses the
    /// others' reports for 10 s.
    /// </summary>
    private float nextError;
    /// <summary>
    /// -1 matches no real mode, so the first Draw always refreshes its targets.
    /// </summary>
    private int lastMode = -1;
    /// <summary>
    /// -1 matches no frame, so the first DrawPaint call always raycasts.
    /// </summary>
    private int paintFrame = -1;
    private bool paintHit;
    private RaycastHit paintSurface;
    private float nextWeed;
    private bool weedFound;
    private Vector3 weedPlant;
    private float nextHeal;
    private PlayerControllerB healAim;
    private float nextNeedle;
    private PlayerControllerB needleAim;
    private float nextMagnet;
    private PlayerControllerB magnetPlayer;
    private VehicleController magnetCruiser;
    private GrabbableObject magnetBody;
    private float nextHack;
    private float nextGrenade;
    private readonly List<Vector3> grenadePath = new();
    private readonly List<NetworkBehaviour> pinged = new();
    /// <summary>
    /// Starts at negative infinity, so the time since a ping is infinite until the first sonar ping
    /// happens.
    /// </summary>
    private float lastTrapPing = float.NegativeInfinity;
    private float nextGrapple;
    private PlayerControllerB grapplePlayer;
    private GrabbableObject grappleItem;
    private InteractTrigger grappleCabinet;
    private CentipedeAI grappleFlea;
    private NutcrackerEnemyAI grappleNut;
    private Vector3 cabinetPoint;
    private NetworkBehaviour hackAim;
    private float nextTrapPing;

    /// <summary>
    /// Shown only while the battery holds charge. The plant probe runs ten times a second, and the
    /// aim state is drawn every call from the cached result.
    /// </summary>
    internal void DrawWeed(Camera camera, DroneState state, VisualPose pose, float yaw, float pitch)
    {
        if (!camera || state.Charge <= 0f) return;
        try
        {
            if (Time.unscaledTime >= nextWeed)
            {
                nextWeed = Time.unscaledTime + 0.1f;
                // Rebuilds the camera's world position: pose plus camera height, pushed along the
                // aim direction by the camera's forward offset.
                var forward = Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward;
                var eye = new Vector3(pose.X, pose.Y, pose.Z) + Vector3.up * DroneModel.CameraHeight + forward * DroneModel.CameraForward;
                // Plant search is skipped while the ship is in orbit, and it probes a point 1.8
                // units ahead of the camera.
                weedFound = !StartOfRound.Instance.inShipPhase
                    && World.WeedTarget(eye + forward * 1.8f, state.Inside, out weedPlant, out _, out _);
            }
            DroneHud.DrawWeedAim(weedFound);
            if (weedFound) DroneHud.DrawTargetBadge(camera, weedPlant + Vector3.up * 0.9f, ModuleRules.WeedMode, "PLANT", null);
        }
        catch (Exception error)
        {
            if (Time.unscaledTime >= nextError)
            {
                nextError = Time.unscaledTime + 10f;
                Plugin.Instance.Report("Drone weed-killer aiming indicator failed", error);
            }
        }
    }

    internal void DrawHeal(Plugin plugin, Camera camera, DroneState state, VisualPose pose, float yaw, float pitch)
    {
        if (!camera || state.Charge <= 0f) return;
        var drone = plugin.Marker(state.Id);
        if (!drone) return;
        try
        {
            // ulong.MaxValue in Healing means no patient is held. Otherwise the held player is
            // resolved and takes priority over aiming.
            var secured = state.Healing == ulong.MaxValue ? null : plugin.Player(state.Healing);
            if (Time.unscaledTime >= nextHeal)
            {
                nextHeal = Time.unscaledTime + 0.1f;
                // While a patient is held the aim scan is skipped and healAim is cleared. The
                // probe state carries only the pose and the aim angles.
                healAim = secured ? null : World.HealTarget(new DroneState
                {
                    Position = new Vector3(pose.X, pose.Y, pose.Z),
                    Yaw = yaw,
                    Pitch = pitch
                }, drone.transform);
            }

            var target = secured ? secured : healAim;
            // A missing or dead target draws the aim as inactive and no badge.
            if (!target || target.isPlayerDead) { DroneHud.DrawHealAim(false, ""); return; }
            DroneHud.DrawHealAim(true, "");
            // The badge reads HEALING for the held patient and HEAL for an aimed one, and shows
            // current health against PlayerHealthCap's maximum.
            DroneHud.DrawTargetBadge(camera, World.HealPoint(target) + Vector3.up * 1.3f, ModuleRules.HealMode,
                secured ? "HEALING" : "HEAL", $"{target.health}/{PlayerHealthCap.For(target)} HP");
        }
        catch (Exception error)
        {
            if (Time.unscaledTime >= nextError)
            {
                nextError = Time.unscaledTime + 10f;
                Plugin.Instance.Report("Drone healing beam aiming indicator failed", error);
            }
        }
    }

    /// <summary>
    /// Unlike the weed and heal indicators, this one is not gated on charge. Needle count and empty
    /// state are drawn even with a flat battery.
    /// </summary>
    internal void DrawNeedle(Plugin plugin, Camera camera, DroneState state, VisualPose pose, float yaw, float pitch)
    {
        if (!camera) return;
        var drone = plugin.Marker(state.Id);
        if (!drone) return;
        try
        {
            if (Time.unscaledTime >= nextNeedle)
            {
                nextNeedle = Time.unscaledTime + 0.1f;
                needleAim = World.NeedleTarget(new DroneState
                {
                    Position = new Vector3(pose.X, pose.Y, pose.Z),
                    Yaw = yaw,
                    Pitch = pitch
                }, drone.transform);
            }
            // The shown count is measured against a fixed magazine of 4, for example "2/4".
            var count = $"{state.Needles}/4";
            if (state.Needles <= 0 || !needleAim || needleAim.isPlayerDead)
            {
                DroneHud.DrawNeedleAim(false, count, state.Needles <= 0);
                return;
            }
            DroneHud.DrawNeedleAim(true, count, false);
            DroneHud.DrawTargetBadge(camera, World.HealPoint(needleAim) + Vector3.up * 1.3f, NeedleRules.Mode, "INJECT", null);
        }
        catch (Exception error)
        {
            if (Time.unscaledTime >= nextError)
            {
                nextError = Time.unscaledTime + 10f;
                Plugin.Instance.Report("Drone needle gun aiming indicator failed", error);
            }
        }
    }

    internal void DrawMagnet(Plugin plugin, Camera camera, DroneState state, VisualPose pose)
    {
        if (!camera) return;
        var drone = plugin.Marker(state.Id);
        if (!drone) return;
        try
        {
            // While something is carried, the aim shows drop progress and no new target is
            // searched.
            if (state.CarryKind != CarryKind.None)
            {
                DroneHud.DrawMagnetAim(true, state.DropProgress);
                return;
            }
            if (state.Charge <= 0f) { DroneHud.DrawMagnetAim(false, 0f); return; }
            if (Time.unscaledTime >= nextMagnet)
            {
                nextMagnet = Time.unscaledTime + 0.1f;
                // Only the pose position and pilot are passed. The search fills all three outputs,
                // and the draw below picks player, then body, then cruiser.
                World.MagnetTarget(new DroneState
                {
                    Position = new Vector3(pose.X, pose.Y, pose.Z),
                    Pilot = state.Pilot
                }, drone.transform, out magnetPlayer, out magnetCruiser, out magnetBody);
            }
            if (magnetPlayer)
            {
                DroneHud.DrawMagnetAim(true, 0f);
                DroneHud.DrawTargetBadge(camera, magnetPlayer.transform.position + Vector3.up * MagnetRules.PlayerHeight, ModuleRules.MagnetMode, "MAGNET");
            }
            else if (BodyPins.BodyOf(magnetBody) is { } body)
            {
                DroneHud.DrawMagnetAim(true, 0f);
                DroneHud.DrawTargetBadge(camera, BodyPins.Chest(body) + Vector3.up * 0.3f, ModuleRules.MagnetMode, "MAGNET");
            }
            else if (magnetCruiser)
            {
                DroneHud.DrawMagnetAim(true, 0f);
                DroneHud.DrawTargetBadge(camera, magnetCruiser.boundsCollider.bounds.center, ModuleRules.MagnetMode, "MAGNET");
            }
            else DroneHud.DrawMagnetAim(false, 0f);
        }
        catch (Exception error)
        {
            if (Time.unscaledTime >= nextError)
            {
                nextError = Time.unscaledTime + 10f;
                Plugin.Instance.Report("Drone magnet indicator failed", error);
            }
        }
    }

    /// <summary>
    /// Has no throttling or exception guard, so it runs its lookups on every call. The remaining
    /// time is shown to one decimal, for example "HACKING TRAP  3.5s" when the trap can't be
    /// resolved.
    /// </summary>
    internal void DrawHackProgress(Plugin plugin, DroneState state)
    {
        var trap = plugin.Trap(state.Hacking);
        DroneHud.DrawHackAim(
            $"HACKING {(trap ? World.TrapName(trap) : "TRAP")}  {HackRules.Remaining(state.HackProgress, plugin.HackSeconds(state.Hacking)):0.0}s",
            state.HackProgress);
        if (trap && HackRules.InBlast(World.TrapDistance(trap, state.Position)))
            DroneHud.DrawBlastWarning("WARNING: INSIDE BLAST RADIUS");
    }

    internal void DrawGrapple(Plugin plugin, Camera camera, DroneState state, VisualPose pose, float yaw, float pitch)
    {
        if (!camera) return;
        var drone = plugin.Marker(state.Id);
        if (!drone) return;
        try
        {
            // While a hook is attached the label names the target, falling back to EMPLOYEE or
            // ITEM when the player or item can't be resolved, and no new aim is searched.
            if (state.GrappleKind != GrappleKind.None)
            {
                var name = state.GrappleKind == GrappleKind.Body ? plugin.Player(state.Grappling)?.playerUsername.ToUpperInvariant() ?? "EMPLOYEE"
                    : plugin.Item(state.Grappling)?.itemProperties?.itemName?.ToUpperInvariant() ?? "ITEM";
                DroneHud.DrawGrappleAim(true, plugin.GrappleTooHeavy(state)
                    ? $"{name} TOO HEAVY (OVER {GrappleRules.MaxItemPounds:0} LB)  CLICK TO LET GO"
                    : $"REELING IN {name}  CLICK TO LET GO");
                return;
            }
            // Below the fire cost nothing is drawn at all, not even an inactive aim.
            if (state.Charge < GrappleRules.FireCost) return;

            if (Time.unscaledTime >= nextGrapple)
            {
                nextGrapple = Time.unscaledTime + 0.1f;
                var aim = new DroneState { Position = new Vector3(pose.X, pose.Y, pose.Z), Yaw = yaw, Pitch = pitch };
                grappleFlea = plugin.GrappleFlea(aim, drone.transform);
                // The nutcracker is searched only when no snare flea is in aim, so a flea always
                // wins.
                grappleNut = grappleFlea ? null : plugin.GrappleNutcracker(aim, drone.transform);
                // The aim outputs are refreshed together with the flea and nutcracker; the draw
                // priority below is flea, nutcracker, cabinet, player, item.
                plugin.GrappleAim(aim, drone.transform, out grapplePlayer, out grappleItem, out grappleCabinet, out cabinetPoint);
            }
            // A cached flea still needs to be Yankable at draw time. Otherwise the nutcracker and
            // later branches are tried.
            if (grappleFlea && Plugin.Yankable(grappleFlea))
            {
                DroneHud.DrawGrappleAim(true, "CLICK TO YANK THE SNARE FLEA");
                // The badge goes 0.3 above the flea when its behaviour state equals FleaOnHead,
                // and 0.3 below it otherwise.
                DroneHud.DrawTargetBadge(camera,
                    grappleFlea.transform.position + (grappleFlea.currentBehaviourStateIndex == GrappleRules.FleaOnHead ? Vector3.up : Vector3.down) * 0.3f,
                    ModuleRules.GrappleMode, "PULL");
            }
            else if (grappleNut && Plugin.Armed(grappleNut) && plugin.NutcrackerGun(grappleNut) is { } gun)
            {
                DroneHud.DrawGrappleAim(true, "CLICK TO PULL THE NUTCRACKER'S SHOTGUN");
                DroneHud.DrawTargetBadge(camera, gun.transform.position + Vector3.up * 0.3f, ModuleRules.GrappleMode, "PULL");
            }
            else if (grappleCabinet)
            {
                DroneHud.DrawGrappleAim(true, "CLICK TO YANK THE DOOR");
                DroneHud.DrawTargetBadge(camera, cabinetPoint + Vector3.up * 0.2f, ModuleRules.GrappleMode, "PULL");
            }
            else if (grapplePlayer)
            {
                DroneHud.DrawGrappleAim(true, "");
                DroneHud.DrawTargetBadge(camera, grapplePlayer.transform.position + Vector3.up * 2.3f, ModuleRules.GrappleMode, "HOOK");
            }
            else if (grappleItem)
            {
                DroneHud.DrawGrappleAim(true, "");
                DroneHud.DrawTargetBadge(camera, grappleItem.transform.position + Vector3.up * 0.45f, ModuleRules.GrappleMode, "HOOK");
            }
            else DroneHud.DrawGrappleAim(false, "");
        }
        catch (Exception error)
        {
            if (Time.unscaledTime >= nextError)
            {
                nextError = Time.unscaledTime + 10f;
                Plugin.Instance.Report("Drone grapple indicator failed", error);
            }
        }
    }

    internal void DrawHack(Plugin plugin, Camera camera, DroneState state, VisualPose pose, float yaw, float pitch)
    {
        if (!camera || state.Charge <= 0f) return;
        var drone = plugin.Marker(state.Id);
        if (!drone) return;
        try
        {
            if (Time.unscaledTime >= nextHack)
            {
                nextHack = Time.unscaledTime + 0.1f;
                hackAim = World.HackTarget(new DroneState
                {
                    Position = new Vector3(pose.X, pose.Y, pose.Z),
                    Yaw = yaw,
                    Pitch = pitch
                }, drone.transform);
            }

            // Trap distances here are measured from the pose position, not from the camera eye
            // used by other indicators.
            var eye = new Vector3(pose.X, pose.Y, pose.Z);
            // The sonar ping runs on its own HackRules.PingSeconds timer. Each ping rebuilds the
            // list of traps in range, restarts the pulse and plays the sonar sound locally.
            if (Time.unscaledTime >= nextTrapPing)
            {
                nextTrapPing = Time.unscaledTime + HackRules.PingSeconds;
                pinged.Clear();
                foreach (var trap in TrapIndex.All())
                {
                    if (!trap || !trap.IsSpawned) continue;
                    // Exploded landmines are left out when the ping list is built. They are
                    // checked again while drawing, since one can explode between pings.
                    if (trap is Landmine armed && armed.hasExploded) continue;
                    if (!HackRules.InPing(World.TrapDistance(trap, eye))) continue;
                    pinged.Add(trap);
                }
                lastTrapPing = Time.unscaledTime;
                plugin.PlayLocal(DroneAudio.Sonar(), 1f);
            }

            DroneHud.DrawSonarPulse(Time.unscaledTime - lastTrapPing);
            foreach (var trap in pinged)
            {
                // Each drawn trap is re-checked on every call. The aimed trap is skipped here
                // because it gets its own HACK badge below.
                if (!trap || !trap.IsSpawned || trap == hackAim) continue;
                if (trap is Landmine dud && dud.hasExploded) continue;
                DroneHud.DrawTargetBadge(camera, World.TrapPoint(trap) + Vector3.up * 0.5f, ModuleRules.HackMode,
                    World.TrapName(trap), $"{World.TrapDistance(trap, eye):0}m");
            }

            if (!hackAim) return;
            var distance = World.TrapDistance(hackAim, eye);
            DroneHud.DrawTargetBadge(camera, World.TrapPoint(hackAim) + Vector3.up * 0.5f, ModuleRules.HackMode, "HACK",
                $"{distance:0}m");
            // The blast warning is shown only for the aimed trap, and only when its distance is
            // inside the blast radius.
            if (HackRules.InBlast(distance))
                DroneHud.DrawBlastWarning("WARNING: INSIDE BLAST RADIUS — MOVE BACK BEFORE HACKING");
        }
        catch (Exception error)
        {
            if (Time.unscaledTime >= nextError)
            {
                nextError = Time.unscaledTime + 10f;
                Plugin.Instance.Report("Drone trap hacker indicator failed", error);
            }
        }
    }

    internal void DrawGrenade(Camera camera, DroneState state, VisualPose pose, float yaw, float pitch)
    {
        if (!camera) return;
        try
        {
            // Ready needs a finished reload, charge and at least one grenade. The arc is drawn
            // only when all three hold.
            var ready = GrenadeRules.Ready(state.GrenadeReload) && state.Charge > 0f && state.Grenades > 0;
            if (Time.unscaledTime >= nextGrenade)
            {
                nextGrenade = Time.unscaledTime + 0.1f;
                // The predicted path starts at the muzzle, with velocity along the aim direction
                // scaled by LaunchSpeed, and runs for the fuse time into the reused grenadePath
                // list.
                LaunchedGrenade.Path(DroneGrenadeLauncher.Muzzle(new Vector3(pose.X, pose.Y, pose.Z), yaw),
                    Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward * GrenadeRules.LaunchSpeed,
                    LaunchedGrenade.FuseSeconds(), grenadePath);
            }
            var empty = state.Grenades <= 0;
            // The count is clamped at zero, and the reload flag is raised only while grenades
            // remain but the launcher isn't ready.
            DroneHud.DrawGrenadeAim(ready, $"{Math.Max(0, state.Grenades)}/3",
                empty, GrenadeRules.Loaded(state.GrenadeReload),
                !empty && !GrenadeRules.Ready(state.GrenadeReload));
            if (ready) DroneHud.DrawGrenadeArc(camera, grenadePath);
        }
        catch (Exception error)
        {
            if (Time.unscaledTime >= nextError)
            {
                nextError = Time.unscaledTime + 10f;
                Plugin.Instance.Report("Drone grenade launcher indicator failed", error);
            }
        }
    }

    internal void DrawPaint(Camera camera, DroneState state, VisualPose pose, float yaw, float pitch)
    {
        if (!camera || state.Charge <= 0f) return;
        var rotation = Quaternion.Euler(pitch, yaw, 0f);
        var eye = new Vector3(pose.X, pose.Y, pose.Z) + Vector3.up * DroneModel.CameraHeight + rotation * Vector3.forward * DroneModel.CameraForward;
        try
        {
            // The surface raycast runs at most once per rendered frame. Repeat calls in the same
            // frame reuse the hit.
            if (paintFrame != Time.frameCount)
            {
                paintFrame = Time.frameCount;
                paintHit = DroneSprayPaint.AimSurface(eye, rotation * Vector3.forward, out paintSurface);
            }
            // On a miss the crosshair is placed at full spray range along the aim line.
            DroneHud.DrawPaintAim(camera, paintHit ? paintSurface.point : eye + rotation * Vector3.forward * Rules.SprayRange, paintHit);
        }
        catch (Exception error)
        {
            if (Time.unscaledTime >= nextError)
            {
                nextError = Time.unscaledTime + 10f;
                Plugin.Instance.Report("Drone paint aiming indicator failed", error);
            }
        }
    }

    /// <summary>
    /// Clears most cached targets and zeroes the timers, so the next call to each indicator
    /// re-queries at once. needleAim, the grapple targets, grenadePath, nextError and nextGrenade
    /// keep their values.
    /// </summary>
    internal void Reset()
    {
        enemies.Clear();
        zappable.Clear();
        revive = null;
        nextScan = nextTargets = nextWeed = nextHeal = nextMagnet = nextHack
            = nextTrapPing = 0f;
        lastTrapPing = float.NegativeInfinity;
        pinged.Clear();
        lastMode = -1;
        paintFrame = -1;
        paintHit = false;
        weedFound = false;
        healAim = null;
        magnetPlayer = null;
        magnetCruiser = null;
        magnetBody = null;
        hackAim = null;
    }

    /// <summary>
    /// Only modes 0 (zap) and 1 are handled. Any other mode, or an empty battery, clears the zap
    /// and revive targets and draws nothing.
    /// </summary>
    internal void Draw(Plugin plugin, Camera camera, DroneState state, int mode, float yaw, float pitch)
    {
        if (mode < 0 || mode > 1 || state.Charge <= 0f)
        {
            zappable.Clear();
            revive = null;
            return;
        }

        var drone = plugin.Marker(state.Id);
        if (!drone || !camera) return;

        try
        {
            var pose = plugin.RenderPose(state);
            // The aim probe uses the rendered pose and current angles and copies Enemy and Zapping
            // from the live state.
            var aim = new DroneState { Position = new Vector3(pose.X, pose.Y, pose.Z), Yaw = yaw, Pitch = pitch,
                Enemy = state.Enemy, Zapping = state.Zapping };
            // Targets refresh every 0.05 s, and at once when the mode changes so the previous
            // mode's badges don't linger.
            if (lastMode != mode || Time.unscaledTime >= nextTargets)
            {
                lastMode = mode;
                nextTargets = Time.unscaledTime + 0.05f;
                zappable.Clear();
                revive = null;
                // A revive body is searched only in the defib mode, with enough battery and
                // revives left.
                if (mode == DefibRules.Mode && DefibRules.Affordable(state.Charge, plugin.Appearance.Battery)
                    && DefibRules.HasUses(plugin.RevivesUsed))
                    revive = World.Body(aim, drone.transform);
                if (mode == 0)
                {
                    if (Time.unscaledTime >= nextScan)
                    {
                        // The enemy list is rebuilt at most once a second from live enemies within
                        // the zap search radius, which is checked on squared distance.
                        nextScan = Time.unscaledTime + 1f;
                        enemies.Clear();
                        var spawned = RoundManager.Instance ? RoundManager.Instance.SpawnedEnemies : null;
                        if (spawned != null)
                            foreach (var enemy in spawned)
                            {
                                if (!enemy || enemy.isEnemyDead) continue;
                                var delta = enemy.transform.position - aim.Position;
                                if (Rules.WithinZapSearch(delta.sqrMagnitude)) enemies.Add(enemy);
                            }
                    }
                    foreach (var enemy in enemies)
                    {
                        if (!enemy || enemy.isEnemyDead) continue;
                        var gun = DroneZapGun.Resolve(enemy.gameObject, "");
                        // Each cached enemy is re-checked on every refresh and kept only if it
                        // resolves to a zap target the drone can currently aim at.
                        if (gun != null && World.CanAimZap(aim, drone.transform, gun, out _))
                            zappable.Add(gun);
                    }
                }
            }

            // The revive conditions are checked again at draw time because charge, uses or the
            // body can change between refreshes.
            if (mode == DefibRules.Mode && DefibRules.Affordable(state.Charge, plugin.Appearance.Battery)
                && DefibRules.HasUses(plugin.RevivesUsed) && revive && Medical.Available(revive) && revive.deadBody.bodyParts is { Length: > 0 }
                && revive.deadBody.bodyParts[0])
                DroneHud.DrawTargetBadge(camera, revive.deadBody.bodyParts[0].position + Vector3.up * 0.9f, DefibRules.Mode, "REVIVE");

            foreach (var gun in zappable)
            {
                var network = gun.GetNetworkObject();
                if (!network || !network.IsSpawned) continue;
                var aimPoint = gun.GetShockablePosition();
                // The badge sits 0.25 above the higher of the shock point + 0.5 and the top of any
                // enabled skinned mesh. For example, shock y 1.0 with a mesh top of 2.1 gives
                // 2.35, and with no mesh it gives 1.75.
                var topY = aimPoint.y + 0.5f;
                foreach (var part in network.GetComponentsInChildren<SkinnedMeshRenderer>())
                    if (part && part.enabled) topY = Mathf.Max(topY, part.bounds.max.y);
                aimPoint.y = topY + 0.25f;
                DroneHud.DrawTargetBadge(camera, aimPoint, 0, "ZAP");
            }
        }
        catch (Exception error)
        {
            if (Time.unscaledTime >= nextError)
            {
                nextError = Time.unscaledTime + 10f;
                plugin.Report("Drone target indicator failed", error);
            }
        }
    }
}

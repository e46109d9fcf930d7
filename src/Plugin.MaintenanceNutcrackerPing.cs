/*
 * Covers five drone features: maintenance kits, needle-gun shots, nutcrackers hunting drones,
 * colored pings, and sapsuckers chasing drones that carry their eggs. Most follow one pattern: a
 * local tick submits a Command, a handler that receives a sender id checks it and emits a
 * GameEvent, and an Apply method acts on the event on every peer. Nutcracker hunts keep two
 * records. `hunts` holds the hunts this peer's HuntStep runs, and `NutcrackerHunts` maps
 * nutcracker ids to drone ids and is filled only from hunt events. Maintenance input needs three
 * members to run in turn: TickMaintenance sets the hold state, then LateTickMaintenance and
 * DrawMaintenance read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace UtilityDrone;
public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Returns the drone the local player is aiming a held, unpocketed maintenance kit at, or null.
    /// It rejects dead players and any open menu or drone screen. It then casts a ray from the
    /// gameplay camera using the player's own private interactable mask and grab distance, read by
    /// reflection, so reach matches normal item grabbing. The hit object must be an unheld
    /// GrabbableObject whose network id is a Fleet key. The drone must not be rebuilding and must
    /// be within storage reach.
    /// </summary>
    private DroneState MaintenanceTarget(PlayerControllerB local)
    {
        if (!local || local.isPlayerDead || local.inTerminalMenu || local.isTypingChat || local.quickMenuManager.isMenuOpen || View.Active || DockUI.Active || Storage.Active)
            return null;
        var held = local.currentlyHeldObjectServer;
        if (!MaintenanceKitItem.IsKit(held) || held.isPocketed)
            return null;
        var camera = local.gameplayCamera.transform;
        // Both private fields are looked up through AccessTools on every call.
        var mask = (int)AccessTools.Field(typeof(PlayerControllerB), "interactableObjectsMask").GetValue(local);
        var distance = (float)AccessTools.Field(typeof(PlayerControllerB), "grabDistance").GetValue(local);
        if (!Physics.Raycast(camera.position, camera.forward, out var hit, distance, mask, QueryTriggerInteraction.UseGlobal))
            return null;
        var hover = hit.collider.GetComponentInParent<GrabbableObject>();
        // Fleet is keyed by the drone item's NetworkObjectId, so the grabbable's id doubles as the
        // drone id.
        if (!hover || hover.isHeld || !Fleet.TryGetValue(hover.NetworkObjectId, out var state))
            return null;
        if (state.Rebuild > 0 || !CanAccessStorage(state, local))
            return null;
        return state;
    }

    /// <summary>
    /// Runs the hold-to-maintain gesture each frame. While E, or the interact action, is held on a
    /// valid target, maintenanceHold grows; at full progress exactly one command is sent.
    /// maintenanceSent then blocks any repeat until the key is released. The kit's Working
    /// animation stays on only for the kit in active use.
    /// </summary>
    private void TickMaintenance()
    {
        var local = Local;
        var state = local ? MaintenanceTarget(local) : null;
        // ulong.MaxValue marks "no target" for code that reads maintenanceDrone.
        maintenanceDrone = state?.Id ?? ulong.MaxValue;
        var held = InteractAction?.IsPressed() == true || Keyboard.current?.eKey.isPressed == true;
        var kit = state != null ? local.currentlyHeldObjectServer as MaintenanceKitItem : null;
        // The gesture only runs before the command for this press has been sent.
        var visual = state != null && held && !maintenanceSent;
        if (workingKit)
        {
            // Stops the previous kit's animation when the hold ends or the player switched kits,
            // so no kit keeps animating after use.
            if (!visual || workingKit != kit)
                workingKit.Working(false);
        }
        workingKit = visual ? kit : null;
        if (!visual)
        {
            // Losing the target resets progress. maintenanceSent clears only on key release, so
            // looking away and back while still holding E does not send again.
            maintenanceHold = 0f;
            if (!held)
                maintenanceSent = false;
            return;
        }
        kit.Working(true);
        // Unscaled delta time keeps the hold duration independent of Time.timeScale.
        maintenanceHold = MaintenanceRules.Hold(maintenanceHold, true, Time.unscaledDeltaTime);
        if (MaintenanceRules.Progress(maintenanceHold) < 1f)
            return;
        maintenanceSent = true;
        maintenanceHold = 0f;
        kit.Working(false);
        workingKit = null;
        // Checks need locally so the player gets a tip instead of a wasted request; the handler
        // checks again.
        if (!MaintenanceRules.Needed(state.Charge, state.Health, HealthRules.Enabled))
        {
            Tip("The drone doesn't need maintenance.");
            return;
        }
        // Sends the kit's network id so the handler can confirm this same kit is still in hand.
        Submit(new Command
        {
            Op = 24,
            Drone = state.Id,
            Item = kit.NetworkObjectId
        });
    }

    /// <summary>
    /// Writes the hold prompt into the player's cursor tip while MaintenanceOwnsInput is true.
    /// ownsMaintenanceTip records that this code wrote the tip, so only its own text is later
    /// cleared.
    /// </summary>
    private void LateTickMaintenance()
    {
        var local = Local;
        if (!local || !local.cursorTip)
            return;
        if (MaintenanceOwnsInput)
        {
            local.cursorTip.text = "Repair and heal drone : [Hold E]";
            if (local.cursorIcon)
            {
                local.cursorIcon.sprite = local.grabItemIcon;
                local.cursorIcon.enabled = true;
            }
            ownsMaintenanceTip = true;
        }
        else if (ownsMaintenanceTip)
        {
            // Clears the tip only if it still shows our prompt; text written since by other code
            // is left alone.
            if (local.cursorTip.text == "Repair and heal drone : [Hold E]")
            {
                local.cursorTip.text = "";
                if (local.cursorIcon)
                    local.cursorIcon.enabled = false;
            }
            ownsMaintenanceTip = false;
        }
    }

    private void DrawMaintenance()
    {
        if (MaintenanceOwnsInput)
            DroneHud.DrawMaintenanceProgress(MaintenanceRules.Progress(maintenanceHold));
    }

    /// <summary>
    /// Handles one sender's maintenance request. The one-second per-sender throttle is set before
    /// any check, so rejected requests also count. For example, a request at 10.2 stores 11.2, and
    /// a second request at 10.9 is dropped without a reply. On success, charge becomes 1 and health
    /// HealthRules.Max, then an event and a fleet broadcast follow.
    /// </summary>
    private void MaintainDrone(DroneState state, PlayerControllerB player, ulong sender, ulong itemId)
    {
        if (nextMaintenance.TryGetValue(sender, out var next) && Time.unscaledTime < next)
            return;
        nextMaintenance[sender] = Time.unscaledTime + 1f;
        if (state.Rebuild > 0f)
        {
            Tell(sender, BombRules.Rebuilding(state.Rebuild));
            return;
        }
        if (!CanAccessStorage(state, player))
        {
            Tell(sender, "Move closer to the drone to maintain it.");
            return;
        }
        var kit = Item(itemId);
        // Rejects kits that are not the sender's currently held object, so an id for a kit
        // elsewhere cannot be consumed.
        if (!MaintenanceKitItem.IsKit(kit) || kit != player.currentlyHeldObjectServer || kit.isPocketed)
        {
            Tell(sender, "Hold the maintenance kit to maintain the drone.");
            return;
        }
        if (!MaintenanceRules.Needed(state.Charge, state.Health, HealthRules.Enabled))
        {
            Tell(sender, "The drone doesn't need maintenance.");
            return;
        }
        state.Charge = 1f;
        state.Health = HealthRules.Max;
        // Item carries the drone id, so the kit id travels as decimal text for ApplyMaintenance to
        // parse back.
        Emit(new GameEvent { Kind = MaintenanceRules.Event, Item = state.Id, Client = sender, Text = itemId.ToString() });
        BroadcastFleet();
    }

    /// <summary>
    /// On every peer, plays the finish chime at the drone's marker. Only the requesting client then
    /// despawns the kit, and only if it still holds that exact item, which consumes the kit.
    /// </summary>
    private void ApplyMaintenance(GameEvent e)
    {
        var marker = Marker(e.Item);
        if (marker && marker.Warning)
            marker.Warning.PlayOneShot(DroneAudio.FinishedChime(), FlightRules.OneShotVolume);
        // Unparsable text skips the despawn.
        if (e.Client != LocalId || !ulong.TryParse(e.Text, out var itemId))
            return;
        var item = Item(itemId);
        var local = Local;
        if (!item || !local || local.currentlyHeldObjectServer != item)
            return;
        local.DespawnHeldObject();
        Tip("Drone maintained: full battery and health.");
    }

    /// <summary>
    /// Fires one needle when the cooldown in runtime.NextNeedle has passed. An empty gun in needle
    /// mode, with the module installed, still starts a cooldown, so that path runs at most once per
    /// cooldown. Otherwise NeedleRules.CanFire decides; on firing, one needle is used and a shot
    /// event goes out.
    /// </summary>
    private void FireNeedle(DroneState state, Runtime runtime, Transform drone)
    {
        if (Time.unscaledTime < runtime.NextNeedle)
            return;
        if (state.Needles <= 0 && ModuleRules.Has(Appearance.Modules, NeedleRules.Mode) && state.Mode == NeedleRules.Mode)
        {
            runtime.NextNeedle = Time.unscaledTime + NeedleRules.Cooldown;
            return;
        }
        if (!NeedleRules.CanFire(Appearance.Modules, state.Mode, state.Deployed, state.Returning, state.Busy, state.Needles))
            return;
        runtime.NextNeedle = Time.unscaledTime + NeedleRules.Cooldown;
        --state.Needles;
        var target = World.NeedleTarget(state, drone);
        // A hit aims at the target's heal point. A miss aims NeedleRules.Range units along the
        // drone's aim rotation from its eye.
        var aim = (bool)target ? World.HealPoint(target) : World.Eye(state) + World.Aim(state) * Vector3.forward * NeedleRules.Range;
        Emit(new GameEvent
        {
            Kind = 24,
            Item = state.Id,
            Client = target ? PlayerIds.IdOf(target) : ulong.MaxValue,
            Position = aim
        });
        Tell(state.Pilot, target
            ? $"Injected {target.playerUsername}. {state.Needles} needles left."
            : $"Missed. {state.Needles} needles left.");
        Logger.LogInfo(target
            ? $"Needle gun: drone {state.Id} injected {target.playerUsername} (client {PlayerIds.IdOf(target)})."
            : $"Needle gun: drone {state.Id} missed.");
        BroadcastFleet();
    }

    /// <summary>
    /// On every peer, applies the stimulant if this client was the target and is alive. It then
    /// draws the dart from the module's muzzle to the event position. Muzzle position is the module
    /// pose position plus DroneNeedleGun.Muzzle rotated by the pose yaw.
    /// </summary>
    private void ApplyNeedle(GameEvent e)
    {
        var local = Local;
        if (e.Client == LocalId && local && !local.isPlayerDead)
        {
            Logger.LogInfo($"Needle gun: stimulant received from drone {e.Item}.");
            if (!NeedleBuff.Start(local))
                Tip($"Stimulant injected: faster, tougher and harder hitting for {20f:0} seconds.");
        }
        // The try covers only the visuals, so a drawing failure is reported after the buff has
        // already been applied.
        try
        {
            var marker = Marker(e.Item);
            if (marker && Fleet.TryGetValue(e.Item, out var state))
            {
                ModulePose(state, out var position, out var yaw, out _);
                DroneNeedleGun.For(marker).Fire(position + Quaternion.Euler(0f, yaw, 0f) * DroneNeedleGun.Muzzle, e.Position);
            }
        }
        catch (Exception error)
        {
            Report("Drone needle shot could not be drawn", error);
        }
    }

    /// <summary>
    /// Advances the local buff, then each marked drone's needle-gun visual. A visual is also ticked
    /// when disabled if its module already exists, so an existing module keeps receiving state
    /// after the gun is turned off.
    /// </summary>
    private void TickNeedleGuns()
    {
        NeedleBuff.Tick(Local);
        var installed = ModuleRules.Has(Appearance.Modules, NeedleRules.Mode);
        foreach (var state in Fleet.Values)
        {
            var enabled = installed && !ModulesOff(state);
            var marker = Marker(state.Id);
            if (marker && (marker.NeedleModule != null || enabled))
                DroneNeedleGun.For(marker).Tick(enabled, state.Needles, state.Docked);
        }
    }

    /// <summary>
    /// Unity's overloaded bool treats destroyed objects as false, so this returns a true C# null
    /// for a missing or destroyed gun.
    /// </summary>
    internal ShotgunItem NutcrackerGun(NutcrackerEnemyAI nut)
    {
        var gun = Gun(nut);
        return gun ? gun : null;
    }

    /// <summary>
    /// These accessors return references into the nutcracker's fields. Setting SinceFiring to 100
    /// and clearing aim and reload flags drops any pending shot state.
    /// </summary>
    internal static void Unready(NutcrackerEnemyAI nut)
    {
        Reloading(nut) = false;
        Aiming(nut) = false;
        SinceFiring(nut) = 100f;
    }

    /// <summary>
    /// Runs on each nutcracker update when drone health is enabled. Any peer may hand a hunting
    /// nutcracker back to the local player; only the server owner runs the hunt itself. The first
    /// exception is reported, and nutcrackerReported suppresses the rest.
    /// </summary>
    internal void NutcrackerUpdated(NutcrackerEnemyAI nut)
    {
        if (!HealthRules.Enabled || !nut || !nut.IsSpawned)
            return;
        try
        {
            var id = nut.NetworkObjectId;
            if (NutcrackerHunts.ContainsKey(id))
                YieldToPlayer(nut, id);
            if (Server && nut.IsOwner)
                HuntStep(nut, id);
        }
        catch (Exception error)
        {
            if (!nutcrackerReported)
                Report("Nutcracker drone hunt failed", error);
            nutcrackerReported = true;
        }
    }

    /// <summary>
    /// Ends a drone hunt when the local player moves within the nutcracker's line of sight, and
    /// retargets the nutcracker to that player. LocalMoving is a reflected method invoked on the
    /// nutcracker.
    /// </summary>
    private void YieldToPlayer(NutcrackerEnemyAI nut, ulong id)
    {
        var local = Local;
        if (!local || local.isPlayerDead || !local.isPlayerControlled || nut.isEnemyDead)
            return;
        if (!nut.CheckLineOfSightForLocalPlayer(70f, 25, 1))
            return;
        var moving = LocalMoving != null && (bool)LocalMoving.Invoke(nut, null);
        if (!moving)
            return;
        // Removing the mirror entry first stops this client from sending the retarget RPC again
        // next frame.
        NutcrackerHunts.Remove(id);
        nut.SwitchTargetServerRpc((int)local.playerClientId);
    }

    /// <summary>
    /// Drives one nutcracker's drone hunt. The hunt ends if the nutcracker dies, loses its gun or
    /// is disarmed, and pauses while it is stunned. A new hunt starts only when the nutcracker is
    /// idle: inspecting in state 1, or in state 2 having lost its player longer than LostPlayer. It
    /// then picks the first huntable drone that is moving and seen.
    /// </summary>
    private void HuntStep(NutcrackerEnemyAI nut, ulong id)
    {
        var hunting = NutcrackerHunts.TryGetValue(id, out var targeted);
        if (nut.isEnemyDead || !Gun(nut) || Disarmed(nut))
        {
            if (hunting)
                EndHunt(id);
            return;
        }
        if (nut.stunNormalizedTimer > 0f)
            return;

        // Motion is sampled at most once per frame however many nutcrackers call this.
        SampleMotion();
        if (!hunting)
        {
            var idle = nut.currentBehaviourStateIndex == 1 && Inspecting(nut) || nut.currentBehaviourStateIndex == 2 && SinceSeeing(nut) > NutcrackerRules.LostPlayer;
            if (!idle)
                return;
            foreach (var drone in Fleet.Values.ToList())
                if (Huntable(drone) && motion.TryGetValue(drone.Id, out var sample) && sample.Moving && Sees(nut, drone))
                {
                    StartHunt(nut, id, drone);
                    break;
                }
            return;
        }
        // A target position different from hunt.Written means something else retargeted the
        // nutcracker, for example toward a player, so the drone hunt yields.
        if (nut.currentBehaviourStateIndex != 2 || !hunts.TryGetValue(id, out var hunt) || TargetPosition(nut) != hunt.Written || !Fleet.TryGetValue(targeted, out var tracked) || !Huntable(tracked))
        {
            EndHunt(id);
            return;
        }
        // Out of sight, the hunt continues toward the last written position without updating it.
        if (!Sees(nut, tracked))
            return;
        Track(nut, hunt, tracked);
        var gun = Gun(nut);
        var ray = gun.shotgunRayPoint ? gun.shotgunRayPoint : nut.transform;
        // Turn compares only horizontal directions, and counts as 0 when either is nearly
        // vertical. Example: gun facing +z with drone offset (3,5,3) gives 45 degrees.
        var offset = tracked.Position - ray.position;
        var horizontal = new Vector3(offset.x, 0f, offset.z);
        var aim = new Vector3(ray.forward.x, 0f, ray.forward.z);
        var turn = horizontal.sqrMagnitude > 0.0001f && aim.sqrMagnitude > 0.0001f
            ? Vector3.Angle(aim, horizontal) : 0f;
        if (NutcrackerRules.CanFire(offset.magnitude, turn, SinceFiring(nut), SinceKicking(nut), gun.shellsLoaded, Aiming(nut), Reloading(nut)))
        {
            // Zeroing SinceFiring and agent speed holds the nutcracker still. AimGunServerRpc then
            // starts the game's own aim-and-fire sequence, whose shot direction NutcrackerAim
            // bends toward the drone.
            SinceFiring(nut) = 0f;
            if (nut.agent)
                nut.agent.speed = 0f;
            nut.AimGunServerRpc(nut.transform.position);
        }
    }

    private static bool Huntable(DroneState s)
    {
        return HealthRules.CanTakeDamage(s.Deployed, s.Docked, s.Returning, s.Rebuild) && !HealthRules.Wrecked(s.Health);
    }

    /// <summary>
    /// Needs the drone inside NutcrackerRules' sight range and cone from the eye's forward, then a
    /// clear line. The line is tested against the round's collider mask, or a fixed fallback mask
    /// when no round exists.
    /// </summary>
    private bool Sees(NutcrackerEnemyAI nut, DroneState drone)
    {
        var eye = nut.eye ? nut.eye : nut.transform;
        var offset = drone.Position - eye.position;
        if (!NutcrackerRules.InSight(offset.magnitude, Vector3.Angle(eye.forward, offset)))
            return false;
        var obstructions = StartOfRound.Instance
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
            : -5;
        return ClearShot(eye.position, drone.Position, Item(drone.Id), obstructions);
    }

    /// <summary>
    /// Snaps the drone to the navmesh within 5 units, or uses its raw position without a
    /// RoundManager. The result is written to both the nutcracker target and hunt.Written so
    /// HuntStep can detect outside retargeting. Resetting SinceSeeing keeps the target from
    /// counting as lost.
    /// </summary>
    private static void Track(NutcrackerEnemyAI nut, Hunt hunt, DroneState drone)
    {
        var navigation = RoundManager.Instance
            ? RoundManager.Instance.GetNavMeshPosition(drone.Position, default, 5f, -1)
            : drone.Position;
        TargetPosition(nut) = hunt.Written = navigation;
        SinceSeeing(nut) = 0f;
    }

    private void StartHunt(NutcrackerEnemyAI nut, ulong id, DroneState drone)
    {
        // The server-side record; clients learn of the hunt only through the emitted event.
        var hunt = hunts[id] = new Hunt();
        nut.StopInspection();
        if (nut.currentBehaviourStateIndex != 2)
            nut.SwitchToBehaviourState(2);
        Track(nut, hunt, drone);
        // Client carries the nutcracker id and Item the drone id; ApplyNutcrackerHunt reads them
        // in that layout.
        Emit(new GameEvent { Kind = NutcrackerRules.HuntEvent, Client = id, Item = drone.Id, Position = nut.transform.position });
        Info($"Nutcracker {id} spotted drone {drone.Id} moving and is hunting it");
    }

    private void EndHunt(ulong id)
    {
        hunts.Remove(id);
        Emit(new GameEvent { Kind = NutcrackerRules.HuntEndEvent, Client = id });
    }

    /// <summary>
    /// Keeps the per-peer mirror of nutcracker id to hunted drone id. Every event kind other than
    /// HuntEvent removes the entry.
    /// </summary>
    private void ApplyNutcrackerHunt(GameEvent e)
    {
        if (e.Kind == NutcrackerRules.HuntEvent)
            NutcrackerHunts[e.Client] = e.Item;
        else
            NutcrackerHunts.Remove(e.Client);
    }

    /// <summary>
    /// Clears the mirror entry and, on the server, ends an active hunt, so the drone hunt does not
    /// continue once this path is reached.
    /// </summary>
    internal void NutcrackerTookPlayer(NutcrackerEnemyAI nut)
    {
        if (!nut || !nut.IsSpawned)
            return;
        var id = nut.NetworkObjectId;
        NutcrackerHunts.Remove(id);
        if (Server && hunts.ContainsKey(id))
            EndHunt(id);
    }

    /// <summary>
    /// Updates each drone's motion sample once per frame. A newly seen drone gets a baseline with
    /// no movement verdict. Later samples refresh only after SampleSeconds have elapsed; distance
    /// moved plus combined yaw and pitch change then decide Moving. DeltaAngle takes the short way,
    /// so yaw 350 to 10 counts as 20 degrees.
    /// </summary>
    private void SampleMotion()
    {
        if (motionFrame == Time.frameCount)
            return;
        motionFrame = Time.frameCount;
        var now = Time.time;
        foreach (var drone in Fleet.Values)
        {
            if (!motion.TryGetValue(drone.Id, out var sample))
            {
                motion[drone.Id] = new Motion { Position = drone.Position, Yaw = drone.Yaw, Pitch = drone.Pitch, Time = now };
                continue;
            }
            var elapsed = now - sample.Time;
            if (elapsed < NutcrackerRules.SampleSeconds)
                continue;
            var turn = Mathf.Abs(Mathf.DeltaAngle(sample.Yaw, drone.Yaw)) + Mathf.Abs(Mathf.DeltaAngle(sample.Pitch, drone.Pitch));
            sample.Moving = NutcrackerRules.Moving(Vector3.Distance(sample.Position, drone.Position), turn, elapsed);
            sample.Position = drone.Position;
            sample.Yaw = drone.Yaw;
            sample.Pitch = drone.Pitch;
            sample.Time = now;
        }
    }

    /// <summary>
    /// Turns the nutcracker's torso toward the hunted drone on the horizontal plane. In Unity's
    /// coordinates, a positive cross-product y means the drone lies to the right of forward.
    /// </summary>
    internal void NutcrackerTurning(NutcrackerEnemyAI nut)
    {
        if (!nut || !nut.IsSpawned || !NutcrackerHunts.TryGetValue(nut.NetworkObjectId, out var id) || !Fleet.TryGetValue(id, out var drone))
            return;
        var direction = drone.Position - nut.transform.position;
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.0001f)
            return;
        var crossY = Vector3.Cross(nut.transform.forward, direction).y;
        TorsoTarget(nut) = NutcrackerRules.TorsoDegrees(Vector3.Angle(nut.transform.forward, direction), crossY > 0f);
        TorsoSpeed(nut) = 455f;
    }

    /// <summary>
    /// The set holds object references, so destroyed nutcrackers test false and MarkDisarmed prunes
    /// them on every add.
    /// </summary>
    internal static bool Disarmed(NutcrackerEnemyAI nut) => nut && disarmed.Contains(nut);

    internal static void MarkDisarmed(NutcrackerEnemyAI nut)
    {
        disarmed.RemoveWhere(value => !value);
        disarmed.Add(nut);
    }

    /// <summary>
    /// Needs a held gun, a nutcracker not already disarmed, and the reflected drop method. It sends
    /// the drop RPC, then invokes the drop method directly at the same point if this peer is still
    /// not marked disarmed. Any hunt is ended. Returns whether the gun is no longer held by an
    /// enemy afterwards.
    /// </summary>
    internal bool Disarm(NutcrackerEnemyAI nut, out ShotgunItem gun)
    {
        gun = Gun(nut);
        if (!gun || Disarmed(nut) || DropGunMethod is null)
            return false;
        var droppedAt = gun.transform.position;
        nut.DropGunClientRpc(droppedAt);
        if (!Disarmed(nut))
            DropGunMethod.Invoke(nut, new object[] { droppedAt });
        if (NutcrackerHunts.ContainsKey(nut.NetworkObjectId) || hunts.ContainsKey(nut.NetworkObjectId))
            EndHunt(nut.NetworkObjectId);
        Info($"Grapple pulled the shotgun out of nutcracker {nut.NetworkObjectId}'s hands");
        return !gun.isHeldByEnemy;
    }

    /// <summary>
    /// Bends a hunting nutcracker's shot toward its drone. The gun's horizontal heading is kept,
    /// and ShotPitch computes a pitch from horizontal distance and height difference. Rotating by
    /// minus pitch about the right axis raises the shot for positive pitch. The original forward is
    /// returned when the heading is nearly vertical or the muzzle is not finite.
    /// </summary>
    internal Vector3 NutcrackerAim(NutcrackerEnemyAI nut, Vector3 muzzle, Vector3 forward)
    {
        if (!nut || !nut.IsSpawned || !NutcrackerHunts.TryGetValue(nut.NetworkObjectId, out var id) || !Fleet.TryGetValue(id, out var drone))
            return forward;
        var horizontal = new Vector3(forward.x, 0f, forward.z);
        if (horizontal.sqrMagnitude < 0.000001f || !Finite(muzzle))
            return forward;
        var direction = drone.Position - muzzle;
        var firing = new Vector3(direction.x, 0f, direction.z);
        var pitch = NutcrackerRules.ShotPitch(firing.magnitude, direction.y);
        return Quaternion.AngleAxis(-pitch, Vector3.Cross(Vector3.up, horizontal).normalized) * horizontal.normalized;
    }

    /// <summary>
    /// Pings are keyed by drone and color, so each drone holds one ping per color and a new one
    /// replaces the old.
    /// </summary>
    internal bool PingActive(ulong drone, int color) => pings.ContainsKey((drone, color));

    /// <summary>
    /// Yaw is wrapped into 0 to 360, so -30 becomes 330. The color rides in Item.
    /// </summary>
    internal void SendPing(ulong drone, uint token, float yaw, float pitch, string text, int color)
    {
        Submit(new Command
        {
            Op = 17,
            Drone = drone,
            Token = token,
            Yaw = Mathf.Repeat(yaw, 360f),
            Pitch = pitch,
            Mode = ModuleRules.PingMode,
            Text = PingRules.Clean(text),
            Item = (ulong)color
        });
    }

    /// <summary>
    /// Places a ping for the lease holder whose token matches. Cooldown and invalid colors are
    /// dropped silently. A temporary state with the requested yaw and pitch makes PingPoint cast
    /// from the drone along the pilot's aim rather than the drone's stored heading. The event
    /// carries the color in Epoch.
    /// </summary>
    private void PlacePing(DroneState s, Runtime runtime, PlayerControllerB player, ulong sender, Command c, Transform drone)
    {
        if (runtime.Lease.Owner != sender || runtime.Lease.Token != c.Token || !TabletRules.CanFlyFrom(player.isInHangarShipRoom))
            return;
        if (!PingRules.CanUse(Appearance.Modules, s.Deployed, s.Returning, s.Busy, s.Charge) || StartOfRound.Instance.inShipPhase)
        {
            Tell(sender, "The pinger can't place a ping right now.");
            return;
        }
        if (Time.unscaledTime < runtime.NextPing || !PingRules.ValidColor(c.Item))
            return;
        var aimed = new DroneState { Position = s.Position, Yaw = c.Yaw, Pitch = c.Pitch, Inside = s.Inside };
        if (!World.PingPoint(aimed, drone, PingRules.Range, out var point))
        {
            Tell(sender, PingRules.Miss);
            return;
        }
        // The cooldown starts only after a hit, so misses do not consume it.
        runtime.NextPing = Time.unscaledTime + PingRules.Cooldown;
        Emit(new GameEvent
        {
            Kind = 27,
            Item = s.Id,
            Client = sender,
            Position = point,
            Inside = s.Inside,
            Text = PingRules.Clean(c.Text),
            Epoch = (uint)c.Item
        });
    }

    /// <summary>
    /// Stores or replaces the ping on every peer, except in ship phase or for invalid colors. The
    /// placing client hears the ping sound; others hear a softer click.
    /// </summary>
    private void ApplyPing(GameEvent e)
    {
        if (StartOfRound.Instance && StartOfRound.Instance.inShipPhase)
            return;
        if (!PingRules.ValidColor(e.Epoch))
            return;
        var color = (int)e.Epoch;
        var text = PingRules.Clean(e.Text);
        pings[(e.Item, color)] = new PingMark(e.Position, e.Inside, text, color);
        Tip("New " + PingRules.ColorNames[color].ToLowerInvariant() + " ping: " + text);
        if (e.Client == LocalId)
            PlayLocal(DroneAudio.Ping(), 1f);
        else
            PlayLocal(DroneAudio.UiClick(), 0.8f);
    }

    /// <summary>
    /// Lazily creates one hidden, persistent audio source and reuses it. A spatialBlend of 0 makes
    /// the sound non-positional.
    /// </summary>
    internal void PlayLocal(AudioClip clip, float volume)
    {
        if (!pingAudio)
        {
            var holder = new GameObject("Drone ping sound") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(holder);
            pingAudio = holder.AddComponent<AudioSource>();
            pingAudio.playOnAwake = false;
            pingAudio.spatialBlend = 0f;
        }
        pingAudio.PlayOneShot(clip, volume);
    }

    /// <summary>
    /// Ticks each marked drone's pinger visual. All pings are cleared once the round ends, ship
    /// phase begins or networking stops, so none carry into the next round.
    /// </summary>
    private void TickPings()
    {
        var installed = ModuleRules.Has(Appearance.Modules, ModuleRules.PingMode);
        foreach (var state in Fleet.Values)
        {
            var enabled = installed && !ModulesOff(state);
            var marker = Marker(state.Id);
            if (marker)
                DronePinger.For(marker).Tick(enabled);
        }
        if (pings.Count > 0 && (!StartOfRound.Instance || StartOfRound.Instance.inShipPhase || !network || !network.IsListening))
            pings.Clear();
    }

    /// <summary>
    /// Draws only on Repaint events, since OnGUI runs several event passes per frame. When viewing
    /// through a drone, its render camera and inside flag decide visibility; otherwise the player's
    /// active camera and factory flag do.
    /// </summary>
    private void DrawPings()
    {
        if (pings.Count == 0 || Event.current.type != EventType.Repaint)
            return;
        var local = Local;
        var round = StartOfRound.Instance;
        if (!local || !round || local.isPlayerDead)
            return;
        Camera camera;
        bool inside;
        if (View.Active)
        {
            if (!Fleet.TryGetValue(View.Drone, out var state))
                return;
            camera = View.RenderCamera;
            inside = state.Inside;
        }
        else
        {
            if (DockUI.Active || Storage.Active || local.inTerminalMenu || local.quickMenuManager && local.quickMenuManager.isMenuOpen)
                return;
            camera = round.activeCamera;
            inside = local.isInsideFactory;
        }
        if (!camera || !camera.isActiveAndEnabled)
            return;
        var eye = camera.transform.position;
        foreach (var mark in pings.Values)
        {
            if (PingRules.Visible(mark.Inside, inside))
                PingMarkers.Draw(camera, mark.Position, Vector3.Distance(eye, mark.Position), mark.Text, mark.Color);
        }
    }

    /// <summary>
    /// A missing config entry counts as enabled.
    /// </summary>
    private bool SapsuckersOn
    {
        get
        {
            return sapsuckerConfig == null || sapsuckerConfig.Value;
        }
    }

    private DroneState EggThief(GiantKiwiAI bird)
    {
        return EggThief(bird, out _);
    }

    /// <summary>
    /// Finds the first spawned egg of this bird that a drone carries, either in cargo via
    /// cargoOwners or on an item grapple. Returns that drone with the egg id in taken, or null with
    /// taken left at ulong.MaxValue.
    /// </summary>
    private DroneState EggThief(GiantKiwiAI bird, out ulong taken)
    {
        taken = ulong.MaxValue;
        if (bird.eggs == null || bird.eggs.Count == 0)
            return null;
        // cargoOwners is read right after this call, so it is refreshed first.
        CargoIds();
        foreach (var egg in bird.eggs)
        {
            if (!egg || !egg.NetworkObject || !egg.NetworkObject.IsSpawned)
                continue;
            var id = egg.NetworkObjectId;
            if (cargoOwners.TryGetValue(id, out var owner))
            {
                taken = id;
                return owner.Item1;
            }
            foreach (var drone in Fleet.Values)
            {
                if (drone.GrappleKind == GrappleRules.Item && drone.Grappling == id)
                {
                    taken = id;
                    return drone;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Only acts when this drone is the bird's current egg thief. The egg is dropped from cargo or
    /// freed from the grapple, whichever holds it.
    /// </summary>
    private void KnockEggLoose(GiantKiwiAI bird, DroneState drone)
    {
        var thief = EggThief(bird, out var eggId);
        if (thief == null || thief.Id != drone.Id || eggId == ulong.MaxValue)
            return;
        if (drone.Cargo.Contains(eggId))
            Drop(drone, eggId, null);
        else if (drone.GrappleKind == GrappleRules.Item && drone.Grappling == eggId)
            ReleaseGrapple(drone);
        Info($"Sapsucker {bird.NetworkObjectId} knocked its egg loose from drone {drone.Id}");
    }

    /// <summary>
    /// Steers a chasing sapsucker toward the drone holding its egg. Returns true when there is no
    /// chase to run here: not server owner, no chase, chase ended, or error. Returns false after
    /// steering or while stunned. The chase ends if sapsuckers or health are off, the bird leaves
    /// state 2 or dies, or the thief changes or cannot be attacked.
    /// </summary>
    internal bool SapsuckerThinking(GiantKiwiAI bird)
    {
        if (!Server || !bird || !bird.IsSpawned || !bird.IsOwner || !birdChases.TryGetValue(bird, out var chase))
            return true;
        try
        {
            var thief = EggThief(bird);
            if (!SapsuckersOn || !HealthRules.Enabled || bird.isEnemyDead || bird.currentBehaviourStateIndex != 2 || thief == null || thief.Id != chase.Drone || !Attackable(thief))
            {
                EndBirdHunt(bird, true);
                return true;
            }
            // Each sighting refreshes chase.Seen; SapsuckerRules.Lost judges time since the last
            // one.
            if (EnemySees(bird, thief, SapsuckerRules.Sees))
                chase.Seen = Time.time;
            else if (SapsuckerRules.Lost(Time.time - chase.Seen))
            {
                Info($"Sapsucker {bird.NetworkObjectId} lost drone {thief.Id}");
                EndBirdHunt(bird, true);
                return true;
            }
            // A stunned bird keeps its chase but is not steered this tick.
            if (bird.stunNormalizedTimer > 0f)
                return false;
            SteerTo(bird, thief);
            return false;
        }
        catch (Exception error)
        {
            // Only the first failure is reported, and every failure returns true.
            if (!sapsuckerReported)
                Report("Sapsucker drone hunt failed", error);
            sapsuckerReported = true;
            return true;
        }
    }
}

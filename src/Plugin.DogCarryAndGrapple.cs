/*
 * Covers two jobs: eyeless dogs grabbing, dropping or throwing drones, and the drone's grapple
 * line, from choosing a target through firing, stepping, releasing and the per-frame pull. Dog
 * events change DogHolds and the dog's animation state through ApplyDog, and DogHolding keeps a
 * holding dog standing still. FireGrapple writes Grappling and GrappleKind on the DroneState and
 * emits a latch event. StepGrapple drains charge and calls ReleaseGrapple, which emits a release
 * event that ApplyGrappleRelease turns into dropping the target. TickGrapples then moves every
 * held player, item or body each frame, using the timers, cooldowns and held sets that
 * ClearGrapples resets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using UnityRandom = UnityEngine.Random;

namespace UtilityDrone;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Ends a dog's hold on a drone. When the drone is thrown, it gets a launch velocity along the
    /// dog's flat facing, tumble time, a spell of bump protection and throw damage. A let-go event
    /// carries the impulse, which is zero for a plain drop, and a flying drone's pilot is told what
    /// happened.
    /// </summary>
    private void LetGoOfDrone(ulong id, DroneState drone, MouthDogAI dog, bool thrown)
    {
        dogHolds.Remove(id);
        if (dog)
        {
            // Stamps the moment this dog let go, for as long as the dog object still exists.
            dogRest[dog] = Time.time;
        }

        var impulse = Vector3.zero;
        if (thrown && drone is not null && dog)
        {
            var forward = dog.transform.forward;
            // Flattens the facing so the throw leaves horizontally and ThrowLift alone supplies
            // the upward part.
            forward.y = 0f;
            // A squared length under 0.01 means a horizontal length under 0.1. For example (0,
            // 0.999, 0.04) flattens to 0.0016 and falls back to world forward instead of
            // normalising a near-zero vector.
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }

            impulse = forward.normalized * EyelessDogRules.ThrowSpeed + Vector3.up * EyelessDogRules.ThrowLift;
            if (running.TryGetValue(id, out var loose))
            {
                loose.Velocity = impulse;
                loose.Tumble = EyelessDogRules.TumbleSeconds;
                // Max only ever pushes the next bump-damage time later, so a longer protection
                // window already in place is kept.
                loose.NextBumpDamage = Mathf.Max(loose.NextBumpDamage, Time.unscaledTime + EyelessDogRules.ThrowShield);
            }
        }

        // The event is emitted even when the drone or dog is gone. Client falls back to 0 and
        // Position to the origin.
        Emit(new GameEvent
        {
            Kind = EyelessDogRules.LetGoEvent,
            Client = dog ? dog.NetworkObjectId : 0UL,
            Item = id,
            Position = drone is not null ? drone.Position : Vector3.zero,
            Direction = impulse
        });

        if (drone is not null)
        {
            if (thrown)
            {
                DamageDrone(id, EyelessDogRules.ThrowDamage);
            }

            // ulong.MaxValue serves as the no-pilot value here, just as it marks an empty
            // Grappling below.
            if (Flying(drone) && drone.Pilot != ulong.MaxValue)
            {
                Tell(drone.Pilot, thrown ? "The eyeless dog threw the drone!" : "The eyeless dog dropped the drone.");
            }

            Info($"Eyeless dog {(dog ? $"{dog.NetworkObjectId}" : "?")} {(thrown ? "threw" : "dropped")} drone {id}");
            BroadcastFleet();
        }
    }

    // Where the carried drone is right now: welded at the dog's mouth. False when not carried.
    private bool DogCarry(DroneState s, out Vector3 at)
    {
        // Preset so the out value is the drone's own position whenever the method returns false.
        at = s.Position;
        if (!dogHolds.TryGetValue(s.Id, out var hold) || !hold.Dog) return false;
        var mouth = DogMouth(hold.Dog);
        // Without a mouth transform, the point is 1.2 above the dog's root and 1.2 ahead along its
        // facing.
        at = mouth ? mouth.position : hold.Dog.transform.position + Vector3.up * 1.2f + hold.Dog.transform.forward * 1.2f;
        // A non-finite point counts as not carried, even though at has been overwritten.
        return Finite(at);
    }

    private MouthDogAI DogById(ulong id)
    {
        // Yields null when there is no spawn manager, the id is unknown, the object is destroyed,
        // or it has no MouthDogAI.
        return Spawns is not null && Spawns.SpawnedObjects.TryGetValue(id, out var obj) && obj
            ? obj.GetComponent<MouthDogAI>()
            : null;
    }

    /// <summary>
    /// Applies a dog grab or let-go event on this client. DogHolds is updated before the dog is
    /// looked up, so the hold is recorded or cleared even when the dog is missing or dead.
    /// </summary>
    private void ApplyDog(GameEvent e)
    {
        DroneLens.Slobber(e.Item);
        var dog = DogById(e.Client);
        if (e.Kind == EyelessDogRules.GrabEvent)
        {
            DogHolds[e.Item] = e.Client;
            if (!dog || dog.isEnemyDead) return;
            // Put it in its mouth: the kill state, the bite animation and its sound.
            DogKilling(dog) = true;
            dog.SwitchToBehaviourStateOnLocalClient(3);
            if (dog.creatureAnimator) dog.creatureAnimator.SetTrigger("EndLungeKill");
            AudioClip kill = DogKillSound(dog);
            if (dog.creatureVoice && kill)
            {
                dog.creatureVoice.pitch = UnityRandom.Range(0.96f, 1.04f);
                dog.creatureVoice.PlayOneShot(kill, 1f);
            }
        }
        else
        {
            DogHolds.Remove(e.Item);
            // Only a living dog that is still flagged as killing is reset, so a let-go for a dog
            // that never showed the grab leaves its behaviour alone.
            if (!dog || dog.isEnemyDead || !DogKilling(dog)) return;
            DogKilling(dog) = false;
            // Clears the lunge flags, sets suspicion to 2 and marks the lunge as ending before the
            // behaviour state switch.
            DogSuspicion(dog) = 2;
            DogLunging(dog) = false;
            DogEndingLunge(dog) = true;
            dog.SwitchToBehaviourStateOnLocalClient(2);
        }
    }

    // While the eyeless dog holds a drone it stands still: its owner pins the agent's speed to zero.
    internal void DogHolding(MouthDogAI dog)
    {
        // Only the owning client touches the NavMeshAgent. A dog with no agent, or one owned
        // elsewhere, is skipped.
        if (!dog || !dog.IsOwner || !dog.agent) return;
        // DogHolds maps drone ids to dog network ids, so this scans the values for this dog.
        if (!DogHolds.ContainsValue(dog.NetworkObjectId)) return;
        dog.agent.speed = 0f;
    }

    // The dead body an item stands for, if any.
    private static DeadBodyInfo BodyOf(GrabbableObject item) => BodyPins.BodyOf(item);

    // The point the grapple line leaves the drone from, just below and ahead of its camera.
    internal Vector3 GrappleHook(DroneState state)
    {
        // Builds the hook from the module's pose with pitch and yaw but no roll. It sits at camera
        // height, 0.06 below the camera and 0.02 beyond its forward offset, in the module's frame.
        ModulePose(state, out var modOrigin, out var modYaw, out var modPitch);
        var modRotation = Quaternion.Euler(modPitch, modYaw, 0f);
        return modOrigin + Vector3.up * DroneModel.CameraHeight
            + modRotation * new Vector3(0f, -0.06f, DroneModel.CameraForward + 0.02f);
    }

    // One point to aim the hook at on a player.
    private static Vector3 PlayerPoint(PlayerControllerB player) => player.transform.position + Vector3.up * 1.3f;

    /// <summary>
    /// The world point the line reaches for. It is null when nothing is grappled or the grappled
    /// player or item no longer resolves.
    /// </summary>
    internal Vector3? GrapplePoint(DroneState state)
    {
        if (state.GrappleKind == GrappleRules.Player)
        {
            var player = Player(state.Grappling);
            return player ? PlayerPoint(player) : (Vector3?)null;
        }

        if (state.GrappleKind == GrappleRules.Item)
        {
            var item = Item(state.Grappling);
            return item ? item.transform.position : (Vector3?)null;
        }

        return null;
    }

    // Whether the thing the drone is winching in weighs more than its motor can lift. Dead bodies are
    // never too heavy.
    internal bool GrappleTooHeavy(DroneState state)
    {
        // Only item grapples can be too heavy, and a missing item is never too heavy. Without
        // itemProperties, NaN is passed on and CanReel decides what that means.
        if (state.GrappleKind != GrappleRules.Item) return false;
        var item = Item(state.Grappling);
        return item is not null && !BodyOf(item)
            && !GrappleRules.CanReel(GrappleRules.Item, item.itemProperties ? Rules.ItemPounds(item.itemProperties.weight) : float.NaN);
    }

    // Whether some drone already carries or winches this player or item.
    private bool PlayerTaken(PlayerControllerB player)
        => Fleet.Values.Any(s => s.CarryKind == CarryKind.Player && s.Carrying == PlayerIds.IdOf(player)
            || s.GrappleKind == GrappleRules.Player && s.Grappling == PlayerIds.IdOf(player));

    /// <summary>
    /// An item is taken when a drone grapples it as an item or carries it as a body.
    /// </summary>
    private bool ItemTaken(GrabbableObject item)
        => Fleet.Values.Any(s => s.GrappleKind == GrappleRules.Item && s.Grappling == item.NetworkObjectId
            || s.CarryKind == CarryKind.Body && s.Carrying == item.NetworkObjectId);

    /// <summary>
    /// An item can be grappled only if it is spawned on the network, grabbable, held by neither a
    /// player nor an enemy, not deactivated, not a drone marker, not cargo, and not a docked
    /// apparatus.
    /// </summary>
    private bool CanGrappleItem(GrabbableObject item) => item && item.NetworkObject && item.NetworkObject.IsSpawned
        && item.grabbable && !item.isHeld && !item.isHeldByEnemy && !item.deactivated
        && !DroneMarker.Known(item) && !IsCargo(item.NetworkObjectId)
        && !(item is LungProp dockedApparatus && dockedApparatus.isLungDocked);

    // Players at the terminal, on a ladder or in a vehicle animation are left alone.
    private bool CanGrapplePlayer(PlayerControllerB player) => World.CanStayHeld(player)
        && !player.inTerminalMenu && !player.isClimbingLadder && !player.inVehicleAnimation;

    // Items near the eye, re-collected at most twice a second. One sphere overlap serves every
    // drone's aim-cone test instead of scanning every spawned object each frame.
    private List<GrabbableObject> GrappleItems(Vector3 centre)
    {
        // The list is collected around the eye of whichever drone asks first after the interval
        // ends. Until the next refresh, later callers get that same list.
        if (Time.unscaledTime >= nextGrappleItems)
        {
            nextGrappleItems = Time.unscaledTime + GrappleRules.ItemSearchSeconds;
            grappleItems.Clear();
            grappleSeen.Clear();
            // Trigger colliders are included. The count is capped by the length of grappleHits, so
            // hits beyond the buffer are dropped.
            int count = Physics.OverlapSphereNonAlloc(centre, GrappleRules.ItemSearchRadius, grappleHits,
                GrappleRules.ItemLayers, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                var item = grappleHits[i] ? grappleHits[i].GetComponentInParent<GrabbableObject>() : null;
                // Items with several colliders appear once, because grappleSeen filters repeats.
                if (item && grappleSeen.Add(item)) grappleItems.Add(item);
            }
        }

        return grappleItems;
    }

    // The single thing a drone's grapple line would follow from its aim: the player or item whose centre
    // is closest to its sight line, inside the cone around it. Players win over items.
    internal void GrappleTarget(DroneState state, Transform drone, out PlayerControllerB player,
        out GrabbableObject item)
    {
        // A lower score is a better aim: lateral distance from the sight line divided by a slack
        // that grows with depth. An offset of 0.5 m therefore scores lower the farther away the
        // target is, so the cone widens with distance.
        player = null;
        item = null;
        var eye = World.Eye(state);
        var dir = World.Aim(state) * Vector3.forward;
        var best = float.MaxValue;

        var round = StartOfRound.Instance;
        if (round)
        {
            foreach (var other in round.allPlayerScripts)
            {
                if (!other || !CanGrapplePlayer(other) || PlayerTaken(other)) continue;
                if (InAim(PlayerPoint(other), other.transform, out var score))
                {
                    best = score;
                    player = other;
                }
            }
        }

        // Any eligible player in the cone ends the search, even when an item would score better.
        if (player) return;

        foreach (var candidate in GrappleItems(eye))
        {
            if (!CanGrappleItem(candidate) || ItemTaken(candidate)) continue;
            if (InAim(candidate.transform.position, candidate.transform, out var score))
            {
                best = score;
                item = candidate;
            }
        }

        // Shares best with both loops, so a candidate must beat everything seen so far. Negative
        // depth is clamped to zero in the slack, and GrappleRules.InAim decides whether it is
        // accepted. The sight test runs last, only for candidates that would win.
        bool InAim(Vector3 point, Transform centre, out float score)
        {
            var along = point - eye;
            var depth = Vector3.Dot(along, dir);
            var lateral = (along - dir * depth).magnitude;
            score = lateral / (GrappleRules.AimSlack + Mathf.Max(0f, depth) * GrappleRules.AimSlackPerMetre);
            return GrappleRules.InAim(depth, lateral) && score < best && World.Sight(eye, point, drone, centre);
        }
    }

    // Names what stands between the hook and a player, at most every three seconds.
    private void LogHookBlocked(Transform target, Collider blocker)
    {
        // Logs only when the target is a player, and at most once per BlockedLogSeconds.
        if (!target.GetComponent<PlayerControllerB>() || Time.unscaledTime < nextHookBlockedLog) return;
        nextHookBlockedLog = Time.unscaledTime + GrappleRules.BlockedLogSeconds;
        var held = blocker.GetComponentInParent<GrabbableObject>();
        // Records the blocker's name, its layer, its root object, and, if it belongs to an item,
        // who holds that item.
        Info("Grapple: line to " + target.name + " blocked by " + blocker.name
            + " (layer " + LayerMask.LayerToName(blocker.gameObject.layer)
            + ", under " + (blocker.transform.root ? blocker.transform.root.name : "nothing")
            + (held ? ", item " + held.name + " held by " + (held.playerHeldBy ? held.playerHeldBy.playerUsername : "nobody") : "")
            + ").");
    }

    /// <summary>
    /// Binds the flea's inDroppingOffPlayerAnim field by name. If the lookup throws, it returns
    /// null, and Yankable then treats the flea as not letting go.
    /// </summary>
    private static AccessTools.FieldRef<CentipedeAI, bool> FleaLettingGo()
    {
        try
        {
            return AccessTools.FieldRefAccess<CentipedeAI, bool>("inDroppingOffPlayerAnim");
        }
        catch
        {
            return null;
        }
    }

    internal static bool Yankable(CentipedeAI flea)
    {
        if (!flea || flea.isEnemyDead) return false;
        return GrappleRules.FleaYankable(flea.currentBehaviourStateIndex, flea.clingingToPlayer,
            fleaLettingGo is not null && fleaLettingGo(flea));
    }

    /// <summary>
    /// Picks the yankable flea with the lowest aim score, using the same score and cone as
    /// GrappleTarget, that the eye can see.
    /// </summary>
    internal CentipedeAI GrappleFlea(DroneState state, Transform drone)
    {
        var rm = RoundManager.Instance;
        if (!rm || rm.SpawnedEnemies is null) return null;
        var eye = World.Eye(state);
        var dir = World.Aim(state) * Vector3.forward;
        CentipedeAI pick = null;
        var best = float.MaxValue;
        foreach (var enemy in rm.SpawnedEnemies)
        {
            if (enemy is not CentipedeAI flea || !Yankable(flea)) continue;
            var point = flea.transform.position;
            var along = point - eye;
            var depth = Vector3.Dot(along, dir);
            var lateral = (along - dir * depth).magnitude;
            var score = lateral / (GrappleRules.AimSlack + Mathf.Max(0f, depth) * GrappleRules.AimSlackPerMetre);
            if (!GrappleRules.InAim(depth, lateral) || score >= best || !World.Sight(eye, point, drone, flea.transform)) continue;
            best = score;
            pick = flea;
        }

        return pick;
    }

    private void YankFlea(DroneState state, CentipedeAI flea)
    {
        // Spend is asked to lower the charge by FireCost, floored at zero. A one-second cooldown
        // follows.
        state.Charge = Spend(state.Charge, Mathf.Max(0f, state.Charge - GrappleRules.FireCost));
        nextGrapple[state.Id] = Time.unscaledTime + 1f;
        var point = flea.transform.position;
        KnockFleaLoose(flea, "Grapple");
        // Epoch 3 marks a yank. No line stays attached and GrappleKind is untouched, so
        // ApplyGrappleLatch only plays a quick pull.
        Emit(new GameEvent { Kind = GrappleRules.LatchEvent, Item = state.Id, Client = ulong.MaxValue, Epoch = 3u, Position = point });
    }

    internal static bool Armed(NutcrackerEnemyAI nut)
    {
        if (!nut || nut.isEnemyDead) return false;
        var shotgun = Gun(nut);
        // The is-null test catches a plain null and !shotgun catches a destroyed Unity object.
        // Only a gun still held by the enemy counts.
        if (shotgun is null || !shotgun || !shotgun.isHeldByEnemy) return false;
        return !Disarmed(nut);
    }

    /// <summary>
    /// Aims at the nutcracker's gun rather than its body and takes the lowest-scoring armed one.
    /// </summary>
    internal NutcrackerEnemyAI GrappleNutcracker(DroneState state, Transform drone)
    {
        var rm = RoundManager.Instance;
        if (!rm || rm.SpawnedEnemies is null) return null;
        var eye = World.Eye(state);
        var dir = World.Aim(state) * Vector3.forward;
        NutcrackerEnemyAI pick = null;
        var best = float.MaxValue;
        foreach (var enemy in rm.SpawnedEnemies)
        {
            if (enemy is not NutcrackerEnemyAI nut || !Armed(nut)) continue;
            var gun = Gun(nut);
            var point = gun.transform.position;
            var along = point - eye;
            var depth = Vector3.Dot(along, dir);
            var lateral = (along - dir * depth).magnitude;
            var score = lateral / (GrappleRules.AimSlack + Mathf.Max(0f, depth) * GrappleRules.AimSlackPerMetre);
            if (!GrappleRules.InAim(depth, lateral) || score >= best) continue;
            var blocker = World.Blocker(eye, point, drone, nut.transform);
            // A hit on the gun itself does not count as blocked, because its own colliders sit at
            // the aim point. Any other blocker rejects this nutcracker.
            if (blocker && blocker.GetComponentInParent<GrabbableObject>() != gun) continue;
            best = score;
            pick = nut;
        }

        return pick;
    }

    /// <summary>
    /// A flea in the on-head state is made to react as if hurt. Any other flea gets the fall server
    /// RPC for its owner. A failure is reported under the caller's label and does not propagate.
    /// </summary>
    internal void KnockFleaLoose(CentipedeAI flea, string by)
    {
        try
        {
            if (flea.currentBehaviourStateIndex == GrappleRules.FleaOnHead) flea.ReactBehaviourToBeingHurt();
            else flea.TriggerCentipedeFallServerRpc(flea.OwnerClientId);
        }
        catch (Exception error)
        {
            Report(by + " snare flea knock loose failed", error);
        }
    }

    private void ZapFlea(IShockableWithGun target)
    {
        var flea = World.ZappableFlea(target.GetNetworkObject());
        if (!flea) return;
        var id = flea.NetworkObjectId;
        // Each flea has a retry window. The window is stamped before knocking, so a failed attempt
        // still waits ZapFleaRetrySeconds.
        if (fleaZapped.TryGetValue(id, out var until) && Time.unscaledTime < until) return;
        fleaZapped[id] = Time.unscaledTime + Rules.ZapFleaRetrySeconds;
        KnockFleaLoose(flea, "Zap gun");
    }

    // What the drone's aim locks onto: a player first, else the nearer of a loose item and a cabinet.
    internal void GrappleAim(DroneState state, Transform drone, out PlayerControllerB player, out GrabbableObject item, out InteractTrigger cabinet, out Vector3 cabinetPoint)
    {
        GrappleTarget(state, drone, out player, out item);
        cabinet = null;
        cabinetPoint = default;
        if (player) return;
        var target = World.CabinetTarget(state, drone, GrappleRules.Range, out var point, out var cabinetDistance);
        if (!target) return;
        if (item && Vector3.Distance(World.Eye(state), item.transform.position) < cabinetDistance) return;
        cabinet = target;
        cabinetPoint = point;
        item = null;
    }

    // A cabinet with a door animation is opened through it; anything else is pressed like any trigger.
    private void YankCabinet(DroneState state, InteractTrigger cabinet, Vector3 point)
    {
        // Needs the local player to drive the door animation. Without one, nothing happens and no
        // charge is spent.
        var hand = Local;
        if (!hand) return;
        state.Charge = Spend(state.Charge, Mathf.Max(0f, state.Charge - GrappleRules.FireCost));
        // Uses CabinetCooldown rather than the normal release Cooldown.
        nextGrapple[state.Id] = Time.unscaledTime + GrappleRules.CabinetCooldown;
        var source = cabinet.GetComponent<Collider>();
        // The door is found through the trigger's collider. With no collider or no door, the
        // trigger is simply pressed.
        var door = source ? World.CabinetFor(source) : null;
        if (door)
        {
            try
            {
                door.TriggerAnimation(hand);
            }
            catch (Exception error)
            {
                Report("Grapple cabinet yank failed", error);
            }
        }
        else Press(cabinet);
        Emit(new GameEvent { Kind = GrappleRules.LatchEvent, Item = state.Id, Client = ulong.MaxValue, Epoch = 3u, Position = point });
    }

    /// <summary>
    /// Firing while already grappling acts as a release. Otherwise it checks the cooldown and
    /// usability, then tries a flea yank, then a nutcracker's gun, then the aimed player, item or
    /// cabinet.
    /// </summary>
    private void FireGrapple(DroneState state, Transform drone, ulong sender)
    {
        if (state.GrappleKind != GrappleRules.None)
        {
            ReleaseGrapple(state);
            return;
        }

        if (nextGrapple.TryGetValue(state.Id, out var next) && Time.unscaledTime < next) return;
        if (!GrappleRules.CanUse(Appearance.Modules, state.Mode, state.Deployed, state.Returning, state.Busy, state.Charge)) return;

        var flea = GrappleFlea(state, drone);
        if (flea)
        {
            // Flea and cabinet yanks spend their own charge and return before the shared latch
            // code below.
            YankFlea(state, flea);
            return;
        }

        var nut = GrappleNutcracker(state, drone);
        if (nut)
        {
            // If disarming fails or the freed shotgun can't be grappled, nothing is latched and no
            // charge is spent.
            if (!Disarm(nut, out var shotgun) || !CanGrappleItem(shotgun)) return;
            state.Grappling = shotgun.NetworkObjectId;
            state.GrappleKind = GrappleRules.Item;
        }
        else
        {
            GrappleAim(state, drone, out var player, out var item, out var cabinet, out var cabinetPoint);
            if (cabinet)
            {
                YankCabinet(state, cabinet, cabinetPoint);
                return;
            }
            if (player) { state.Grappling = PlayerIds.IdOf(player); state.GrappleKind = GrappleRules.Player; }
            else if (item) { state.Grappling = item.NetworkObjectId; state.GrappleKind = GrappleRules.Item; }
            else return;
        }

        state.Charge = Spend(state.Charge, Mathf.Max(0f, state.Charge - GrappleRules.FireCost));
        // Zeroes the elapsed and blocked timers that StepGrapple accumulates.
        grappleTime[state.Id] = 0f;
        grappleBlocked[state.Id] = 0f;
        // Epoch carries the GrappleKind. Position falls back to the eye when the target point
        // can't be resolved.
        Emit(new GameEvent { Kind = GrappleRules.LatchEvent, Item = state.Id, Client = state.Grappling, Epoch = (uint)state.GrappleKind, Position = GrapplePoint(state) ?? World.Eye(state) });
    }

    // Drains the charge while the line holds something and lets go once it has arrived, snapped,
    // taken too long, lost sight of it, or the drone can no longer hold it.
    private void StepGrapple(DroneState state, Transform drone, float dt)
    {
        // Releases at once if the drone is stowed, returning or out of charge, or if the target is
        // gone or no longer eligible.
        if (state.GrappleKind == GrappleRules.None) return;
        var ready = state.Deployed && !state.Returning && state.Charge > 0f;
        if (state.GrappleKind == GrappleRules.Player)
        {
            var player = Player(state.Grappling);
            ready &= player && CanGrapplePlayer(player);
        }
        else
        {
            var item = Item(state.Grappling);
            ready &= item && !item.isHeld && !item.isHeldByEnemy && !IsCargo(item.NetworkObjectId);
        }
        var goal = GrapplePoint(state);
        if (!ready || goal is null)
        {
            ReleaseGrapple(state);
            return;
        }

        state.Charge = Spend(state.Charge, GrappleRules.Drain(state.Charge, dt));
        var hook = GrappleHook(state);
        // Total time on the line, added up step by step for MaxSeconds.
        var elapsed = grappleTime[state.Id] = (grappleTime.TryGetValue(state.Id, out var base0) ? base0 : 0f) + dt;
        var body = state.GrappleKind == GrappleRules.Player ? null : BodyOf(Item(state.Grappling));
        // The sight test ignores the target's own transform, or the body's transform when the item
        // stands for a dead body.
        var blockSight = state.GrappleKind == GrappleRules.Player ? Player(state.Grappling).transform
            : body is not null ? body.transform : Item(state.Grappling).transform;
        // Any step with clear sight resets the blocked timer to zero, so only BlockedSeconds of
        // unbroken obstruction releases the line.
        var blocked = grappleBlocked[state.Id] = World.Sight(hook, goal.Value, drone, blockSight)
            ? 0f
            : (grappleBlocked.TryGetValue(state.Id, out var base1) ? base1 : 0f) + dt;
        var gap = Vector3.Distance(hook, goal.Value);
        // A too-heavy item is never reeled in, so arrival and MaxSeconds don't apply to it. Only
        // Snapped on the gap, or being blocked, lets it go.
        bool snapped = GrappleTooHeavy(state) ? GrappleRules.Snapped(gap)
            : GrappleRules.Arrived(state.GrappleKind, gap) || elapsed >= GrappleRules.MaxSeconds;
        if (snapped || blocked >= GrappleRules.BlockedSeconds) ReleaseGrapple(state);
    }

    // Lets go of whatever the line holds, tells everyone where it was dropped and starts a short cooldown.
    private void ReleaseGrapple(DroneState state)
    {
        if (state.GrappleKind == GrappleRules.None) return;
        // The drop point is the item's position when it still resolves. Otherwise, and always for
        // players, it is the drone's eye.
        var carryPoint = state.GrappleKind == GrappleRules.Item
            ? Item(state.Grappling)?.transform.position ?? World.Eye(state)
            : World.Eye(state);
        // Emitted before Grappling and GrappleKind are cleared, because the event reads both.
        Emit(new GameEvent
        {
            Kind = GrappleRules.ReleaseEvent,
            Item = state.Id,
            Client = state.Grappling,
            Epoch = (uint)state.GrappleKind,
            Position = carryPoint,
            Inside = state.Inside,
            InShip = InShip(carryPoint)
        });
        state.Grappling = ulong.MaxValue;
        state.GrappleKind = GrappleRules.None;
        grappleTime.Remove(state.Id);
        grappleBlocked.Remove(state.Id);
        nextGrapple[state.Id] = Time.unscaledTime + GrappleRules.Cooldown;
    }

    // Shows the line firing, or a quick yank when the hook only pulled something loose.
    private void ApplyGrappleLatch(GameEvent e)
    {
        var marker = Marker(e.Item);
        if (!marker) return;
        // Epoch 3 comes only from flea and cabinet yanks. Any other epoch shows a full latch.
        if (e.Epoch == 3u) { DroneGrapple.For(marker).Yank(e.Position); return; }
        DroneGrapple.For(marker).Fire();
    }

    private void ApplyGrappleRelease(GameEvent e)
    {
        var marker = Marker(e.Item);
        if (marker) DroneGrapple.For(marker).Release();
        // Clears the drone's grapple only if it still names this target, so a newer latch is not
        // wiped.
        if (Fleet.TryGetValue(e.Item, out var drone) && drone.Grappling == e.Client)
        {
            drone.Grappling = ulong.MaxValue;
            drone.GrappleKind = GrappleRules.None;
        }

        if (e.Epoch == GrappleRules.Item)
        {
            var item = Item(e.Client);
            // A body is unpinned. A free, non-cargo item is set down at the event's position with
            // the inside and in-ship flags.
            if (BodyOf(item)) grappledBodies.Release(e.Item);
            else if (item && !item.isHeld && !item.isHeldByEnemy && !IsCargo(e.Client))
            {
                World.ReleaseCargo(item, e.Position, e.Inside, e.InShip, null);
            }
        }
        else
        {
            var player = Player(e.Client);
            // Only players this client is actually holding are released.
            if (player is not null && grappledPlayers.Contains(player)) LetGoOfGrappled(player);
        }
    }

    // Every client, once per frame: draws each drone's line and pulls what it holds toward the hook,
    // at most one body per drone. Whatever no drone holds any more is let go.
    private void TickGrapples()
    {
        // Both collections are reused and emptied each frame. They collect what is still held so
        // the loops at the end can let go of the rest.
        var wanted = grapplePlayers; wanted.Clear();
        var bodies = grappleBodies; bodies.Clear();
        var hold = ModuleRules.Has(Appearance.Modules, ModuleRules.GrappleMode);
        foreach (var s in Fleet.Values)
        {
            // The line is shown only when the grapple module is in the appearance and this drone's
            // modules are on.
            var shown = hold && !ModulesOff(s);
            var marker = Marker(s.Id);
            if (!marker) continue;
            // Drones with no grapple module and nothing to show are skipped.
            if (marker.GrappleModule == null && !shown) continue;
            var grapple = DroneGrapple.For(marker);
            var hook = GrappleHook(s);
            var goal = GrapplePoint(s);
            if (s.GrappleKind == GrappleRules.None || goal is null)
            {
                grapple.Tick(shown, null, hook);
                continue;
            }

            // The pull distance for this frame, from the speed for this grapple kind.
            var step = GrappleRules.Speed(s.GrappleKind) * Time.deltaTime;
            if (s.GrappleKind == GrappleRules.Player)
            {
                var player = Player(s.Grappling);
                if (!player.isPlayerDead)
                {
                    wanted.Add(player);
                    // PlayerPoint sits 1.3 above the feet, so the feet are aimed 1.3 below the
                    // hook and kept within 0.98 of it.
                    HoldGrappled(player, KeepWithin(player.transform.position, hook - Vector3.up * 1.3f, 0.98f), step);
                }
            }
            else
            {
                var item = Item(s.Grappling);
                var body = BodyOf(item);
                if (body is not null)
                {
                    // A body someone has picked up is not pinned. Left out of bodies, it is
                    // released below.
                    if (!item.isHeld && !item.isHeldByEnemy)
                    {
                        bodies.Add(s.Id);
                        grappledBodies.Pin(s.Id, body, at => KeepWithin(at, hook, 0.48f), step);
                    }
                }
                else if (!item.isHeld && !item.isHeldByEnemy && !GrappleTooHeavy(s))
                {
                    var at = Vector3.MoveTowards(item.transform.position,
                        KeepWithin(item.transform.position, hook, 0.48f), step);
                    item.transform.position = at;
                    var local = item.transform.parent ? item.transform.parent.InverseTransformPoint(at) : at;
                    // The fall fields are set in parent space to the new spot and marked as
                    // landed, so the item's own fall logic doesn't pull it back.
                    item.targetFloorPosition = item.startFallingPosition = local;
                    item.fallTime = 1f;
                    item.reachedFloorTarget = item.hasHitGround = true;
                }
            }

            // GrapplePoint is recomputed after the move, so the line ends where the target now is.
            grapple.Tick(shown, GrapplePoint(s), hook);
        }

        // Copied to an array because LetGoOfGrappled removes from grappledPlayers.
        foreach (var gone in grappledPlayers.ToArray())
        {
            if (!wanted.Contains(gone)) LetGoOfGrappled(gone);
        }

        foreach (var id in grappledBodies.Drones)
        {
            if (!bodies.Contains(id)) grappledBodies.Release(id);
        }
    }

    // Keeps a grappled player in an interact animation and moves them toward the goal.
    private void HoldGrappled(PlayerControllerB player, Vector3 goal, float step)
    {
        // Puts the player in an interact animation with sync turned off, then moves them at most
        // step metres toward goal.
        grappledPlayers.Add(player);
        player.inSpecialInteractAnimation = true;
        player.freeRotationInInteractAnimation = true;
        player.disableSyncInAnimation = true;
        player.transform.position = Vector3.MoveTowards(player.transform.position, goal, step);
    }

    private void LetGoOfGrappled(PlayerControllerB player)
    {
        // Removed first, so a destroyed player still leaves the held set.
        grappledPlayers.Remove(player);
        if (!player) return;
        player.disableSyncInAnimation = false;
        // A player held by an enemy animation keeps its interact flags. Only the sync flag is
        // restored.
        if (player.inAnimationWithEnemy) return;
        player.inSpecialInteractAnimation = false;
        player.freeRotationInInteractAnimation = false;
        player.ResetZAndXRotation();
        if (player == Local)
        {
            player.ResetFallGravity();
            return;
        }

        // A remote player's serverPlayerPosition is set to where the pull left them.
        player.serverPlayerPosition = player.transform.localPosition;
    }

    private void ClearGrapples()
    {
        // Releases held players first so their animation flags are restored, then empties every
        // timer, cooldown and flea retry window.
        foreach (var player in grappledPlayers.ToArray()) LetGoOfGrappled(player);
        grappledBodies.Clear();
        grappleTime.Clear();
        grappleBlocked.Clear();
        nextGrapple.Clear();
        fleaZapped.Clear();
    }
}

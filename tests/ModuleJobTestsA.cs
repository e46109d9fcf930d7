/*
 * Drives each active module through the engine. A test fits a module by its index, selects it,
 * places game objects in front of the drone, presses or holds the left button for a set number of
 * frames, then checks the state of the drone and of the target. Helpers spawn networked objects
 * (doors, enemies, cruisers) and send commands as the crewmate's own client would. Aside and Gone
 * also assert that the engine logged no exceptions. Dispose releases the button and closes the
 * view after every test, so a failed test does not leave input held for the next one. The
 * crewmate's command sequence is static and keeps rising across tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace UtilityDrone.Tests;

// The active modules, fitted at the dock, picked with the wheel and used with the
// left button while piloting; the targets are stand-in game objects placed in front of the drone.
public class ModuleJobTestsA : IDisposable
{
    static ButtonControl Use => Mouse.current.leftButton;

    // Each test ends with the button up and the pilot view closed, passed or not.
    public void Dispose()
    {
        // Releases the button and lets two frames pass so the module sees the release.
        if (Use.isPressed) { Use.Release(); Engine.Frames(2); }
        if (Plugin.Instance.View.Active) Host.Press(Key.Escape);
    }

    [Fact]
    public void HoldingTheZapGunOnAnEnemyStunsIt()
    {
        // Sets up the game's zap gun before fitting module 0.
        Host.Vanilla<PatcherTool>("Zap gun");
        Host.Fit(0);
        var drone = Host.Select(0);
        var enemy = Enemy(Ahead(drone, 5f));
        Use.Press();
        // Holds for 60 frames, one second, before checking that the shock has taken.
        Engine.Frames(60);
        Assert.Equal((true, true, enemy.NetworkObjectId), (enemy.stunNormalizedTimer > 0, drone.Zapping, drone.Enemy));
        // Letting go ends the shock; the lingering stun (1 s) wears off.
        Use.Release();
        // 80 frames, about 1.33 s, is longer than the 1 s lingering stun.
        Engine.Frames(80);
        Assert.Equal((false, 0f), (drone.Zapping, enemy.stunNormalizedTimer));
        Gone(enemy);
    }

    [Fact]
    public void HoldingTheDefibrillatorStillOverABodyRevivesWithinThePerMoonLimit()
    {
        var mate = Host.Crewmate;
        Host.Fit(1);
        var drone = Host.Select(1);
        var limit = (BepInEx.Configuration.ConfigEntry<int>)Plugin.Instance.Config["Modules", "DefibrillatorRevivesPerMoon"];
        // Allows exactly one more revive than have been used so far.
        limit.Value = Plugin.Instance.RevivesUsed + 1;
        Kill(mate, Ahead(drone, 2f) - Vector3.up * 0.5f);
        // Holds for 330 frames, five and a half seconds, over the body.
        Hold(Use, 330);
        // The mate comes back with 20 health and the count of revives reaches the limit.
        Assert.Equal((false, 20, limit.Value), (mate.isPlayerDead, mate.health, Plugin.Instance.RevivesUsed));
        Kill(mate, Ahead(drone, 2f) - Vector3.up * 0.5f);
        Hold(Use, 330);
        // With the limit reached, the second body stays dead.
        Assert.True(mate.isPlayerDead);
        limit.Value = 0;
        Hold(Use, 330);
        // With the limit set to 0, the revive goes ahead, so 0 lifts the cap.
        Assert.False(mate.isPlayerDead);
        // Also checks that no exceptions were logged.
        Aside(mate);
    }

    [Fact]
    public void ClickingTheLockpickerAtALockedDoorUnlocksItAfterItsTime()
    {
        Host.Fit(2);
        var drone = Host.Select(2);
        var door = Spawned<DoorLock>("Door", Ahead(drone, 1.5f));
        door.LockDoor();
        // The unlock takes the host's LockpickerPerDoor cost (20 of 100 points), besides the flight's drain.
        var cost = (BepInEx.Configuration.ConfigEntry<float>)Plugin.Instance.Config["Battery", "LockpickerPerDoor"];
        cost.Value = 20f;
        // A six-frame click starts the unlock.
        Hold(Use, 6);
        Engine.Frames(600);
        // After 600 frames the door is still locked and still being picked.
        Assert.Equal((true, door.NetworkObjectId), (door.isLocked, drone.LockDoor));
        float before = drone.Charge;
        // After 330 more frames (930 in all, 15.5 s at 60 frames a second) the door must be open.
        Engine.Frames(330);
        Assert.Equal((false, ulong.MaxValue), (door.isLocked, drone.LockDoor));
        // Charge runs from 0 to 1, so 20 of 100 points is 0.2; the extra 0.01 allows for the
        // flight's drain over the 330 frames.
        Assert.InRange(before - drone.Charge, 0.2f, 0.21f);
        // Restores the default so later tests pay the usual cost.
        cost.Value = CostRules.Defaults[CostRules.Lockpick];
        Gone(door);
    }

    [Fact]
    public void HoldingTheSprayPaintWhileTurningPlacesMarksOnTheWall()
    {
        Host.Vanilla<SprayPaintItem>("Spray paint");
        Host.Fit(3);
        var drone = Host.Select(3);
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        // An 8 × 8 m wall, 0.2 m thick, placed 2 m ahead.
        wall.transform.position = Ahead(drone, 2f); wall.size = new Vector3(8f, 8f, 0.2f);
        var marks = SprayPaintItem.sprayPaintDecals.Count;
        Use.Press();
        // Turning 4 units a frame for 40 frames sweeps the nozzle across the wall.
        for (int i = 0; i < 40; i++) { Mouse.current.SetDelta(new Vector2(4f, 0f)); Engine.Frames(1); }
        Use.Release();
        Engine.Frames(2);
        // The sweep must leave at least three new decals.
        Assert.True(SprayPaintItem.sprayPaintDecals.Count >= marks + 3);
        Gone(wall);
    }

    [Fact]
    public void ClickingTheShotgunSpendsAStoredShellAndHurtsTheEnemyAhead()
    {
        var gun = Host.Vanilla<ShotgunItem>("Shotgun");
        Host.Fit(4);
        var drone = Host.Select(4);
        var shell = Spawned<GunAmmo>("Ammo", drone.Position + Vector3.back);
        shell.ammoType = gun.gunCompatibleAmmoID; shell.itemProperties = ScriptableObject.CreateInstance<Item>();
        // The drone's cargo holds only this shell, so exactly one shot is available.
        drone.Cargo = new[] { shell.NetworkObjectId };
        var enemy = Enemy(Ahead(drone, 5f));
        enemy.enemyHP = 10;
        Hold(Use, 6);
        // One shot takes 3 off 10 HP, uses the only shell and destroys its object.
        Assert.Equal((7, 0, false), (enemy.enemyHP, drone.Shells, (bool)shell));
        // No shell left: a later click fires nothing.
        Engine.Frames(150);
        // After waiting 150 frames, a second click with an empty store fires nothing.
        Hold(Use, 6);
        Assert.Equal(7, enemy.enemyHP);
        Gone(enemy);
    }

    [Fact]
    public void ClickingTheWeedKillerAtMoldRemovesItPlantByPlant()
    {
        var bottle = Host.Vanilla<SprayPaintItem>("Weed killer");
        bottle.isWeedKillerSprayBottle = true;
        // Gives the bottle a particle system for its spray effect.
        bottle.sprayParticle = bottle.gameObject.AddComponent<ParticleSystem>();
        Host.Fit(5);
        var drone = Host.Select(5);
        // Two plants of one patch, 0.7 m apart, both within reach of the nozzle.
        var spots = new[] { Ahead(drone, 1.8f), Ahead(drone, 1.8f) + World.Aim(drone) * Vector3.right * 0.7f };
        var mold = new GameObject("MoldSpreadManager").AddComponent<MoldSpreadManager>();
        mold.grassInstancer = mold.gameObject.AddComponent<BatchAllMeshChildren>();
        // One batch of grass matrices that both plants join.
        mold.grassInstancer.Batches.Add(new List<Matrix4x4>());
        // Each plant is registered in all three places the manager keeps: batched positions, batch
        // matrices and generated mold.
        var growths = spots.Select(spot =>
        {
            mold.grassInstancer.batchedPositions.Add(spot);
            mold.grassInstancer.Batches[0].Add(Matrix4x4.TRS(spot, Quaternion.identity, Vector3.one * 2f));
            var growth = new GameObject("Mold"); growth.transform.position = spot;
            mold.generatedMold.Add(growth);
            return growth;
        }).ToArray();
        // The drone looks for growths once a second.
        Engine.Frames(61);
        Hold(Use, 6);
        Engine.Frames(30);
        // The first click removes only the plant on the aim line; the other plant, 0.7 m to the
        // side, stays.
        Assert.Equal((false, true, 1), (growths[0].activeSelf, growths[1].activeSelf, mold.generatedMold.Count));
        Hold(Use, 6);
        Engine.Frames(30);
        // The second click removes the other plant and empties both the generated list and the
        // batched positions.
        Assert.Equal((false, 0, 0), (growths[1].activeSelf, mold.generatedMold.Count, mold.grassInstancer.batchedPositions.Count));
        Object.Destroy(mold.gameObject);
    }

    [Fact]
    public void HoldingTheHealingBeamOnACrewmateRaisesHealthToItsCap()
    {
        var mate = Host.Crewmate;
        Host.Fit(6);
        var drone = Host.Select(6);
        // 3 m ahead and 1.2 m below the drone's eye places the crewmate in the beam.
        mate.transform.position = Ahead(drone, 3f) - Vector3.up * 1.2f;
        mate.health = 90;
        Use.Press();
        Engine.Frames(60);
        Assert.Equal(mate.actualClientId, drone.Healing);
        // After one second the crewmate is healing but not yet full.
        Assert.InRange(mate.health, 91, 99);
        Engine.Frames(120);
        // After three seconds in all, the crewmate is at 100.
        Assert.Equal(100, mate.health);
        // The healed player's own client reports the full slot, which ends the beam.
        FromCrewmate(new Command { Op = (int)Op.HealFull, Drone = drone.Id, Item = 100 });
        Assert.Equal(ulong.MaxValue, drone.Healing);
        Use.Release();
        // Moves the crewmate away and checks that no exceptions were logged.
        Aside(mate);
    }

    [Fact]
    public void ClickingTheMagnetOverACrewmateCarriesThemUntilHeldToDropOrLetGo()
    {
        var mate = Host.Crewmate;
        Host.Fit(7);
        var drone = Host.Select(7);
        // 3 m straight below the drone, within the magnet's reach.
        mate.transform.position = drone.Position + Vector3.down * 3f;
        var start = mate.transform.position.y;
        Hold(Use, 6);
        // Carry kind 1 is a player, identified by their client id.
        Assert.Equal((1, mate.actualClientId), (drone.CarryKind, drone.Carrying));
        // Holding Space for 40 frames climbs, lifting the crewmate more than 0.5 m.
        Host.Press(Key.Space, 40);
        Assert.True(mate.transform.position.y > start + 0.5f);
        // A 40-frame hold drops the load, while a 6-frame click picks it up again.
        Hold(Use, 40);
        Assert.Equal(0, drone.CarryKind);
        Hold(Use, 6);
        Assert.Equal(1, drone.CarryKind);
        // The carried crewmate's own client can ask to be dropped.
        FromCrewmate(new Command { Op = (int)Op.MagnetDrop, Drone = drone.Id });
        Assert.Equal(0, drone.CarryKind);
        Aside(mate);
    }

    [Fact]
    public void ClickingTheMagnetOverABodyCarriesItWithTheDroneUntilHeldToDrop()
    {
        var mate = Host.Crewmate;
        Host.Fit(7);
        var drone = Host.Select(7);
        // Kills the crewmate 3.5 m below the drone so the body lies within the magnet's reach.
        Kill(mate, drone.Position + Vector3.down * 3.5f);
        var body = mate.deadBody;
        var start = body.bodyParts[5].position.y;
        Hold(Use, 6);
        // Carry kind 3 is a body, identified by its grab object's network id.
        Assert.Equal((3, body.grabBodyObject.NetworkObjectId), (drone.CarryKind, drone.Carrying));
        Host.Press(Key.Space, 40);
        Assert.True(body.bodyParts[5].position.y > start + 0.5f);
        Hold(Use, 40);
        // After the drop the body is attached to nothing.
        Assert.Equal((0, null), (drone.CarryKind, body.attachedTo));
        // The crewmate is revived as a revival event does it on every client.
        Medical.Restore(mate.actualClientId, mate.transform.position, false);
        Aside(mate);
    }

    [Fact]
    public void ClickingTheMagnetOverTheCruiserLiftsItWithTheDroneUntilHeldToDrop()
    {
        Host.Fit(7);
        var drone = Host.Select(7);
        // The cruiser is placed 2 m below the drone.
        var cruiser = Cruiser(drone.Position + Vector3.down * 2f);
        // The drone looks for vehicles once a second.
        Engine.Frames(61);
        var start = cruiser.transform.position.y;
        Hold(Use, 6);
        // Carry kind 2 is a vehicle; its driver seat can't be used while it is carried.
        Assert.Equal((2, cruiser.NetworkObjectId, false), (drone.CarryKind, drone.Carrying, cruiser.driverSeatTrigger.interactable));
        Host.Press(Key.Space, 40);
        Assert.True(cruiser.transform.position.y > start + 1f);
        Hold(Use, 40);
        // Dropping it makes the seat usable again.
        Assert.Equal((0, true), (drone.CarryKind, cruiser.driverSeatTrigger.interactable));
        Gone(cruiser);
    }

    static Vector3 Ahead(DroneState drone, float metres) => World.Eye(drone) + World.Aim(drone) * Vector3.forward * metres;

    /// <summary>
    /// Presses, waits the given number of frames, releases, then waits two frames for the release
    /// to register.
    /// </summary>
    static void Hold(ButtonControl button, int frames)
    {
        button.Press();
        Engine.Frames(frames);
        button.Release();
        Engine.Frames(2);
    }

    /// <summary>
    /// Moves the player first so the body falls at that spot.
    /// </summary>
    static void Kill(PlayerControllerB player, Vector3 at)
    {
        player.transform.position = at;
        player.KillPlayer(Vector3.zero);
    }

    // A command as the crewmate's client sends it: the length-prefixed packet on the request channel.
    static uint sequence;
    /// <summary>
    /// The sequence is incremented before each command, so every command carries a higher number
    /// than the last; the packet is preceded by its four-byte length from BitConverter.
    /// </summary>
    static void FromCrewmate(Command command)
    {
        command.Seq = ++sequence;
        var packet = PacketCodec.Encode(command);
        NetworkManager.Singleton.CustomMessagingManager.Deliver("fenvalio.utilitydrone.request.v1", Host.Crewmate.actualClientId,
            BitConverter.GetBytes(packet.Length).Concat(packet).ToArray());
        // Two frames for the host to read and act on the command.
        Engine.Frames(2);
    }

    // A stand-in game object with a solid box, spawned on the network.
    static T Spawned<T>(string name, Vector3 at) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = at;
        // The box collider gives the object a solid shape for the drone's checks to hit.
        go.AddComponent<BoxCollider>();
        var net = go.AddComponent<NetworkObject>();
        var thing = go.AddComponent<T>();
        // Spawns only after every component is added, so the spawned object is complete.
        net.Spawn();
        return thing;
    }

    // A stand-in enemy with its hit box, spawned on the network.
    static EnemyAI Enemy(Vector3 at)
    {
        var go = new GameObject("Enemy");
        go.transform.position = at;
        var net = go.AddComponent<NetworkObject>();
        var enemy = go.AddComponent<EnemyAI>();
        var box = new GameObject("HitBox"); box.transform.SetParent(go.transform, false);
        box.AddComponent<BoxCollider>().isTrigger = true;
        // A trigger hit box whose detector points back to the enemy, so a hit on the box reaches
        // it.
        box.AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
        net.Spawn();
        return enemy;
    }

    // The crewmate steps out of the drone's way.
    static void Aside(PlayerControllerB mate)
    {
        // A fixed spot away from where the tests place the drone's targets.
        mate.transform.position = new Vector3(6f, -3.5f, -5f);
        Engine.Frames(2);
        Assert.Empty(Engine.Exceptions);
    }

    // A stand-in company cruiser: its bounds box, bodies and seats, spawned on the network.
    static VehicleController Cruiser(Vector3 at)
    {
        var go = new GameObject("Cruiser");
        go.transform.position = at;
        var net = go.AddComponent<NetworkObject>();
        var cruiser = go.AddComponent<VehicleController>();
        cruiser.boundsCollider = go.AddComponent<BoxCollider>();
        cruiser.boundsCollider.size = new Vector3(2f, 1.5f, 4f);
        cruiser.mainRigidbody = go.AddComponent<Rigidbody>();
        // Creates a child object under the cruiser that carries one component of type T.
        T Part<T>(string name) where T : Component { var part = new GameObject(name); part.transform.SetParent(go.transform, false); return part.AddComponent<T>(); }
        cruiser.ragdollPhysicsBody = Part<Rigidbody>("Ragdoll body");
        cruiser.windwiperPhysicsBody1 = Part<Rigidbody>("Wiper 1");
        cruiser.windwiperPhysicsBody2 = Part<Rigidbody>("Wiper 2");
        cruiser.driverSeatTrigger = Part<InteractTrigger>("Driver seat");
        cruiser.passengerSeatTrigger = Part<InteractTrigger>("Passenger seat");
        // Marks the cruiser as spawned, as the game does for a delivered vehicle.
        cruiser.hasBeenSpawned = true;
        net.Spawn();
        return cruiser;
    }

    static void Gone(Component thing)
    {
        Object.Destroy(thing.gameObject);
        // One frame lets the destroy take effect before checking that no exceptions were logged.
        Engine.Frames(1);
        Assert.Empty(Engine.Exceptions);
    }
}

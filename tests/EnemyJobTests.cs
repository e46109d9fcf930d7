/*
 * Each test flies the one drone to a point far from the ship and places an enemy built with only
 * the parts the patches read: enemy type, trigger hit box, animator, nav agent, torso and gun. It
 * then steps frames until the enemy's behaviour state and the plugin's tables (ButlerHunts,
 * NutcrackerHunts, TurretAims, SapsuckerHunts, the dog, bug and snake holds) show the reaction.
 * Switches in Plugin.HealthSection are turned off and on to show that each reaction follows its
 * setting. Every test restores its switch, despawns what it made and calls Mend in a finally
 * block, so the next test finds a docked, whole, charged drone.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace UtilityDrone.Tests;

// Enemies react to the drone. Each stand-in enemy runs its patched Update, LateUpdate
// and AI interval from the engine loop, next to the drone flying alone far from the ship.
public class EnemyJobTests
{
    static Plugin P => Plugin.Instance;

    [Fact]
    public void AButlerWatchesALoneDroneThenHuntsAndStabsItWhileSwitchedOn()
    {
        var drone = Flying();
        // The butler is placed one metre below and one metre behind the drone, turned to face it.
        var butler = Enemy<ButlerEnemyAI>(drone, new Vector3(0f, -1f, -1f));
        var setting = Setting("ButlersHuntDrone");
        float health = drone.Health;
        try
        {
            // For seven seconds at 60 frames a second the switch is off, and the butler stays in
            // state 0 and does no damage.
            setting.Value = false; Engine.Frames(420);
            Assert.Equal((0, health), (butler.currentBehaviourStateIndex, drone.Health));
            // Once switched on, within the same time it reaches state 2 and records the drone in
            // ButlerHunts under its network id.
            setting.Value = true; Engine.Frames(420);
            Assert.Equal((2, drone.Id), (butler.currentBehaviourStateIndex, P.ButlerHunts[butler.NetworkObjectId]));
            // Two more seconds let the stab land.
            Engine.Frames(120);
            Assert.True(drone.Health < health);
            // Switching off drops the hunt within 15 frames.
            setting.Value = false; Engine.Frames(15);
            Assert.False(butler.currentBehaviourStateIndex == 2 || P.ButlerHunts.ContainsKey(butler.NetworkObjectId));
        }
        finally { setting.Value = true; Gone(butler); Mend(drone); }
    }

    [Fact]
    public void AnEyelessDogHearingTheBoomboxGrabsTheDroneShakesItAndThrowsIt()
    {
        // Fits and selects mode 9. After Host.Use the drone's Boombox flag must be set.
        var drone = Flying(9);
        var dog = Enemy<MouthDogAI>(drone, new Vector3(0f, -2f, -1.5f));
        var setting = Setting("EyelessDogsAttackDrone");
        try
        {
            setting.Value = false; Host.Use(); Engine.Frames(180);
            Assert.True(drone.Boombox && !P.HeldByDog(drone.Id));
            setting.Value = true;
            // Waits up to 600 frames for the dog to take hold, and the dog must then be in state
            // 3.
            Host.Wait(() => P.HeldByDog(drone.Id), 600);
            Assert.Equal((true, 3), (P.HeldByDog(drone.Id), dog.currentBehaviourStateIndex));
            Host.Use();
            float health = drone.Health;
            // Waits for the shake time at 60 frames a second plus 10 frames. For example, a 2 s
            // shake waits 130 frames.
            Engine.Frames((int)(EyelessDogRules.ShakeSeconds * 60) + 10);
            Assert.Equal((false, 2), (P.HeldByDog(drone.Id), dog.currentBehaviourStateIndex));
            // The throw costs exactly the scaled throw damage, to three decimals.
            Assert.Equal(health - HealthRules.Scaled(EyelessDogRules.ThrowDamage), drone.Health, 3);
        }
        finally { setting.Value = true; Gone(dog); Mend(drone); }
    }

    [Fact]
    public void ALootBugGrabsALowDroneRaisesItsArmsAndDropsItAtItsNest()
    {
        var drone = Flying();
        // A floor 1.5 m under the drone for the bug to stand on.
        var floor = Floor(drone.Position + Vector3.down * 1.5f);
        var bug = Enemy<HoarderBugAI>(drone, new Vector3(0f, -1.3f, -0.5f));
        // The animator is added so the arm layer weight can be read.
        bug.creatureAnimator = bug.gameObject.AddComponent<Animator>();
        // The nest is placed 10 m to the side of the bug.
        bug.nestPosition = bug.transform.position + Vector3.right * 10f;
        var setting = Setting("LootBugsGrabDrone");
        try
        {
            setting.Value = false; Engine.Frames(60);
            Assert.False(P.HeldByLootBug(drone.Id));
            setting.Value = true;
            Host.Wait(() => P.HeldByLootBug(drone.Id), 120);
            Engine.Frames(60);
            // While carrying, the bug is in state 1 with its arm layer above 0.8, and the drone is
            // held 0.8 m above it.
            Assert.Equal((true, 1), (P.HeldByLootBug(drone.Id), bug.currentBehaviourStateIndex));
            Assert.True(bug.creatureAnimator.GetLayerWeight(1) > 0.8f);
            Assert.True(Vector3.Distance(drone.Position, bug.transform.position + Vector3.up * 0.8f) < 0.1f);
            // Moving the bug onto its nest makes it drop the drone within four frames, 0.4 m above
            // the nest.
            bug.transform.position = bug.nestPosition;
            Engine.Frames(4);
            Assert.False(P.HeldByLootBug(drone.Id));
            Assert.True(Vector3.Distance(drone.Position, bug.nestPosition + Vector3.up * 0.4f) < 0.1f);
        }
        finally { setting.Value = true; Gone(bug); UnityEngine.Object.Destroy(floor); Mend(drone); }
    }

    [Fact]
    public void ANutcrackerSeeingTheDroneMoveTurnsItsTorsoAimsUpAndShootsIt()
    {
        // Turned 40° away, the drone on its right and then on its left, the torso brings the gun round.
        foreach (float away in new[] { -40f, 40f })
        {
            var drone = Flying();
            // The nutcracker is placed 12 m below and 16 m behind the drone.
            var nut = Armed(Enemy<NutcrackerEnemyAI>(drone, new Vector3(0f, -12f, -16f)), out var gun);
            nut.transform.Rotate(0f, away, 0f);
            float health = drone.Health;
            try
            {
                // Holding W for 15 frames moves the drone. The nutcracker sees the movement and
                // starts hunting in state 2.
                Host.Press(Key.W, 15);
                Assert.Equal((2, drone.Id), (nut.currentBehaviourStateIndex, P.NutcrackerHunts[nut.NetworkObjectId]));
                Host.Wait(() => drone.Health < health, 360);
                // One shot: health falls by the scaled 40 damage and one shell stays loaded.
                Assert.Equal(health - HealthRules.Scaled(40f), drone.Health, 3);
                Assert.Equal(1, gun.shellsLoaded);
            }
            finally { Gone(nut); Mend(drone); }
        }
    }

    [Fact]
    public void EnemiesLeaveAStillDroneFlyingHighWithCompanyAndWithoutTheirEgg()
    {
        var drone = Flying();
        // A floor 3 m below the drone, under all four enemies.
        var floor = Floor(drone.Position + Vector3.down * 3f);
        var butler = Enemy<ButlerEnemyAI>(drone, new Vector3(0f, -1f, -1f));
        var bug = Enemy<HoarderBugAI>(drone, new Vector3(0.5f, -1.3f, 0f));
        var nut = Armed(Enemy<NutcrackerEnemyAI>(drone, new Vector3(-3f, -2.9f, -3f)), out _);
        var bird = Enemy<GiantKiwiAI>(drone, new Vector3(2f, -2.9f, -2f));
        // The kiwi's egg is left next to the bird and not on the drone.
        bird.eggs.Add(Host.Spawned<KiwiBabyItem>(bird.transform.position));
        var stand = Host.Player.transform.position;
        // The player is placed 13 m away and 3 m below, as the company nearby.
        Host.Player.transform.position = drone.Position + new Vector3(0f, -3f, 13f);
        try
        {
            Engine.Frames(420);
            // Every enemy stays idle, and the nutcracker keeps the inspecting state 1 that Armed
            // gave it.
            Assert.Equal((0, 0, 1, 0), (butler.currentBehaviourStateIndex, bug.currentBehaviourStateIndex, nut.currentBehaviourStateIndex, bird.currentBehaviourStateIndex));
            Assert.False(P.HeldByLootBug(drone.Id) || P.NutcrackerHunts.ContainsKey(nut.NetworkObjectId) || P.SapsuckerHunts.ContainsKey(bird.NetworkObjectId));
        }
        finally
        {
            Host.Player.transform.position = stand;
            // The egg is despawned along with the enemies.
            foreach (var thing in new NetworkBehaviour[] { butler, bug, nut, bird, bird.eggs[0] }) Gone(thing);
            UnityEngine.Object.Destroy(floor); Mend(drone);
        }
    }

    [Fact]
    public void ATurretSpotsTheDroneInItsSweepTurnsToItAndFires()
    {
        var drone = Flying();
        var turret = new GameObject("Turret").AddComponent<Turret>();
        // The turret sits 5 m from the drone, along a direction turned 25 degrees from straight
        // behind it.
        turret.transform.position = drone.Position - Quaternion.Euler(0f, 25f, 0f) * Vector3.forward * 5f;
        // Centre point and forward point share the turret's transform. The compass and aim point
        // are nested under it for the turret to turn.
        turret.centerPoint = turret.forwardFacingPos = turret.transform;
        turret.turnTowardsObjectCompass = new GameObject("Compass").transform;
        turret.turnTowardsObjectCompass.SetParent(turret.transform, false);
        turret.aimPoint = new GameObject("Aim").transform;
        turret.aimPoint.SetParent(turret.turnTowardsObjectCompass, false);
        turret.gameObject.AddComponent<NetworkObject>().Spawn();
        float health = drone.Health;
        try
        {
            // Up to 60 frames for the turret to take aim.
            Host.Wait(() => P.TurretAims.ContainsKey(turret.NetworkObjectId), 60);
            Assert.Equal((TurretMode.Charging, drone.Id), (turret.turretMode, P.TurretAims[turret.NetworkObjectId]));
            Host.Wait(() => drone.Health < health, 180);
            Assert.Equal((TurretMode.Firing, health - HealthRules.Scaled(TrapRules.TurretDamage)), (turret.turretMode, drone.Health));
        }
        finally { Gone(turret); Mend(drone); }
    }

    [Fact]
    public void ASapsuckerAttacksTheDroneCarryingItsEggAndPecksIt()
    {
        var drone = Flying();
        // Escape shuts the pilot view so the player can pick up the egg.
        Host.Press(Key.Escape);
        var floor = Floor(drone.Position + Vector3.down * 1.6f);
        var egg = Host.Spawned<KiwiBabyItem>(drone.Position + Vector3.right * 2f);
        egg.itemProperties = ScriptableObject.CreateInstance<Item>(); egg.itemProperties.weight = 1.05f;
        // Layer 6, a collider and the grabbable flag let the player pick the egg up.
        egg.gameObject.layer = 6; egg.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.3f; egg.grabbable = true;
        Engine.Frames(30);
        var stand = Host.Player.transform.position;
        var setting = Setting("SapsuckersDefendEggs");
        GiantKiwiAI bird = null;
        try
        {
            Host.LookAt(egg); Host.Press(Key.E); Engine.Frames(5);
            Host.LookAt(P.Item(drone.Id));
            // The store is sent straight as a command while the player looks at the drone.
            P.Submit(new Command { Op = (int)Op.StoreCargo, Drone = drone.Id, Item = egg.NetworkObjectId });
            Host.Press(Key.G); Engine.Frames(15);
            Assert.Contains(egg.NetworkObjectId, drone.Cargo);
            // The player returns to the original spot before the bird appears.
            Host.Player.transform.position = stand;
            bird = Enemy<GiantKiwiAI>(drone, new Vector3(0f, -1.5f, -1.8f));
            bird.eggs.Add(egg);
            float health = drone.Health;
            // Up to 60 frames for the bird to reach state 2.
            Host.Wait(() => bird.currentBehaviourStateIndex == 2, 60);
            Assert.Equal((true, drone.Id), (bird.screeching, P.SapsuckerHunts[bird.NetworkObjectId]));
            Host.Wait(() => drone.Health < health, 180);
            Assert.Equal(health - HealthRules.Scaled(SapsuckerRules.PeckDamage), drone.Health, 3);
            setting.Value = false; Engine.Frames(15);
            Assert.False(bird.currentBehaviourStateIndex == 2 || P.SapsuckerHunts.ContainsKey(bird.NetworkObjectId));
        }
        finally
        {
            setting.Value = true;
            // The egg is taken out of cargo before it is despawned.
            if (drone.Cargo.Contains(egg.NetworkObjectId))
            { Host.LookAt(P.Item(drone.Id)); P.Submit(new Command { Op = (int)Op.RemoveCargo, Drone = drone.Id, Item = egg.NetworkObjectId }); }
            Host.Player.transform.position = stand;
            TabletInHand();
            Gone(bird); Gone(egg); UnityEngine.Object.Destroy(floor); Mend(drone);
        }
    }

    [Fact]
    public void TwoTulipSnakesLeapOntoTheDroneAndLiftItOff()
    {
        var drone = Flying();
        var floor = Floor(drone.Position + Vector3.down * 3f);
        // One snake close under the drone, the other leaping at it from about 5 m.
        var snakes = new[] { new Vector3(-0.8f, -1f, -1f), new Vector3(0.8f, -1f, -5f) }.Select(at => Enemy<FlowerSnakeEnemy>(drone, at)).ToArray();
        var setting = Setting("TulipSnakesGrabDrone");
        try
        {
            // With the switch off, the loop waits until real time passes TulipSnakeRules.Cooldown,
            // then waits 30 more frames, and no snake may latch on.
            setting.Value = false; Host.Wait(() => Time.realtimeSinceStartup > TulipSnakeRules.Cooldown, 1200); Engine.Frames(30);
            Assert.Equal(0, P.SnakesOnDrone(drone.Id));
            setting.Value = true;
            Host.Wait(() => P.SnakesOnDrone(drone.Id) == 2, 120);
            float height = drone.Position.y;
            Engine.Frames(60);
            Assert.Equal(2, P.SnakesOnDrone(drone.Id));
            // The two snakes lift the drone more than 0.5 m within one second.
            Assert.True(drone.Position.y > height + 0.5f);
            Assert.All(snakes, s => Assert.True(Vector3.Distance(s.transform.position, drone.Position) < 0.5f));
        }
        finally { setting.Value = true; foreach (var s in snakes) Gone(s); UnityEngine.Object.Destroy(floor); Mend(drone); }
    }

    [Fact]
    public void AHygrodereTheDroneTouchesHurtsItWhileSwitchedOn()
    {
        var drone = Flying();
        // The slime is spawned right on the drone with a 2 m hit box, so the two overlap at once.
        var slime = Enemy<BlobAI>(drone, Vector3.zero, 2f);
        var setting = Setting("HygroderesHurtDrone");
        float health = drone.Health;
        try
        {
            // With the switch off, 10 frames of contact do no damage.
            setting.Value = false; Engine.Frames(10);
            Assert.Equal(health, drone.Health);
            setting.Value = true; Engine.Frames(10);
            Assert.Equal(health - HealthRules.Scaled(HygrodereRules.Damage), drone.Health, 3);
        }
        finally { setting.Value = true; Gone(slime); Mend(drone); }
    }

    [Fact]
    public void ACoilheadInViewOfTheDroneCameraHoldsStillUntilTheDroneLeaves()
    {
        var drone = Flying();
        // The coilhead is placed ten metres ahead of the drone and one metre below it.
        var coil = Enemy<SpringManAI>(drone, new Vector3(0f, -1f, 10f));
        // A nav agent is added so its speed can be read.
        coil.agent = coil.gameObject.AddComponent<NavMeshAgent>();
        try
        {
            Engine.Frames(2);
            Assert.Equal((true, 0f), (coil.stoppingMovement, coil.agent.speed));
            // Holding G for 70 frames starts the return, and the coilhead moves again at speed
            // 14.5.
            Host.Press(Key.G, 70);
            Assert.True(drone.Returning);
            Assert.Equal((false, 14.5f), (coil.stoppingMovement, coil.agent.speed));
        }
        finally { Gone(coil); Mend(drone); }
    }

    // Far from the ship and its crew: the drone flies there alone (with the module in hand when
    // given), at full health.
    static readonly Vector3 Away = new Vector3(-70f, 10f, 70f);

    static DroneState Flying(int mode = -1)
    {
        // With no station this dereferences null and throws, as in the other test files.
        var drone = (Host.Station ? P : null).Fleet.Values.Single();
        // Any damage or rebuild is mended at the dock first.
        if (drone.Health < HealthRules.Max || drone.Rebuild > 0f) Mend(drone);
        TabletInHand();
        if (mode >= 0) { Host.Fit(mode); Host.Select(mode); }
        // Only a launch from the dock needs 120 frames to clear it.
        bool launch = drone.Docked;
        Host.Fly();
        if (launch) Engine.Frames(120);
        Assert.True(P.View.Active);
        // Moves the drone to Away, levels it and increments Epoch together with the position
        // change.
        drone.Position = Away; drone.Yaw = drone.Pitch = 0f; drone.Epoch++;
        Engine.Frames(2);
        return drone;
    }

    // Back at the dock with full health and charge, the view shut.
    static void Mend(DroneState drone)
    {
        TabletInHand();
        // Recalls only a drone that is out, not already returning and not being rebuilt.
        if (!drone.Docked && !drone.Returning && drone.Rebuild <= 0f) { Host.Fly(); Host.Press(Key.G, 70); }
        // Waits up to 12000 frames for the drone to be docked, whole, charged and rebuilt.
        Host.Wait(() => drone.Docked && drone.Health >= HealthRules.Max && drone.Charge >= 1f && drone.Rebuild <= 0f, 12000);
        if (P.View.Active) Host.Press(Key.Escape);
    }

    // A pilot tablet in a pocket is taken back in hand (as the player scrolls to its slot).
    static void TabletInHand()
    {
        int slot = Array.IndexOf(Host.Player.ItemSlots, PilotTabletItem.Carried);
        // IndexOf gives -1 when no tablet is carried, and then nothing is switched.
        if (slot >= 0 && Host.Player.currentItemSlot != slot) Host.Player.SwitchToItemSlot(slot);
    }

    /// <summary>
    /// The key must exist in the health section as a bool entry, or the lookup or the cast throws.
    /// </summary>
    static ConfigEntry<bool> Setting(string key) => (ConfigEntry<bool>)P.Config[Plugin.HealthSection, key];

    // The use button held for a tenth of a second (the drone steps at 20 Hz).


    // A stand-in enemy that far from the drone, facing it across the ground, with its hit box (a
    // trigger on the enemies layer) of that size around it.
    static T Enemy<T>(DroneState drone, Vector3 offset, float size = 1f) where T : EnemyAI
    {
        var enemy = Host.Spawned<T>(drone.Position + offset);
        // Faces back along the offset flattened onto the ground. An offset straight up or down
        // falls back to forward.
        enemy.transform.rotation = Quaternion.LookRotation(new Vector3(-offset.x, 0f, -offset.z).normalized is var look && look != Vector3.zero ? look : Vector3.forward);
        // Each enemy gets a fresh EnemyType.
        enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        var box = new GameObject("HitBox") { layer = 19 };
        box.transform.SetParent(enemy.transform, false);
        var body = box.AddComponent<BoxCollider>(); body.isTrigger = true; body.size = Vector3.one * size;
        // EnemyAICollisionDetect links the trigger to the enemy.
        box.AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
        return enemy;
    }

    // A nutcracker inspecting, its shotgun in its hands on a torso that turns.
    static NutcrackerEnemyAI Armed(NutcrackerEnemyAI nut, out ShotgunItem gun)
    {
        nut.torsoContainer = new GameObject("Torso").transform;
        nut.torsoContainer.SetParent(nut.transform, false);
        gun = new GameObject("Shotgun").AddComponent<ShotgunItem>();
        gun.transform.SetParent(nut.torsoContainer, false); gun.transform.localPosition = new Vector3(0f, 1.5f, 0.5f);
        gun.shotgunRayPoint = new GameObject("Muzzle").transform; gun.shotgunRayPoint.SetParent(gun.transform, false);
        gun.isHeldByEnemy = true; gun.heldByEnemy = nut;
        // The private gun and isInspecting fields are set through Harmony field references.
        AccessTools.FieldRefAccess<NutcrackerEnemyAI, ShotgunItem>("gun")(nut) = gun;
        AccessTools.FieldRefAccess<NutcrackerEnemyAI, bool>("isInspecting")(nut) = true;
        // Switches to state 1, the inspecting state that the other tests expect from an armed
        // nutcracker.
        nut.SwitchToBehaviourState(1);
        return nut;
    }

    // A floor (room layer) whose top lies at that point.
    static GameObject Floor(Vector3 top)
    {
        var floor = new GameObject("Floor") { layer = 8 }.AddComponent<BoxCollider>();
        // The floor is 30 by 30 m and 0.2 m thick, centred 0.1 m below the given top.
        floor.transform.position = top + Vector3.down * 0.1f; floor.size = new Vector3(30f, 0.2f, 30f);
        return floor.gameObject;
    }

    static void Gone(NetworkBehaviour thing)
    {
        // Destroyed or null things are skipped.
        if (!thing) return;
        // Enemies are taken out of RoundManager's spawned list before they are despawned.
        if (thing is EnemyAI enemy) RoundManager.Instance.SpawnedEnemies.Remove(enemy);
        if (thing.IsSpawned) thing.NetworkObject.Despawn();
        // Destroyed only if it still exists after the despawn, then given two frames.
        if (thing) UnityEngine.Object.Destroy(thing.gameObject);
        Engine.Frames(2);
    }

}

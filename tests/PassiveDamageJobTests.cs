/*
 * Exercises the drone's passive modules, its health and its wear by driving a hosted session frame
 * by frame. Each test gets the drone in flight through Flying, builds walls, enemies, scrap, mines
 * or guns around it with the small builders at the end, and steps frames with Engine.Frames. It
 * then checks renderers, lights, GUI draws, audio one-shots and DroneState fields. All tests share
 * the single drone in P.Fleet, so each damaging test ends with Mend to bring it back docked at
 * full health and charge. Tests that change config values put them back in finally blocks, so the
 * next test starts from the defaults.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.StandIn;
using Xunit;

namespace UtilityDrone.Tests;

// The passive modules (thermal, scrap scanner, beacon, lightning rod), damage and wear.
public class PassiveDamageJobTests
{
    /// <summary>
    /// Shorthand for the running plugin instance; every test reads the fleet, config, markers and
    /// view through it.
    /// </summary>
    static Plugin P => Plugin.Instance;

    [Fact]
    public void ThermalScannerShowsEnemiesThroughWallsWithinRange()
    {
        var drone = Flying(13);
        // The wall 3 m ahead stands between the drone and both enemies, so only range decides
        // which one is drawn: the one at 20 m is expected among the pass targets and the one at 30
        // m is not.
        var wall = Wall(Ahead(drone, 3f));
        var near = Enemy(Ahead(drone, 20f)); var far = Enemy(Ahead(drone, 30f));
        // The checks only run after 70 frames, so the pass targets are whatever the scanner has
        // gathered by then.
        Engine.Frames(70);
        // Assert.Equal compares the two renderer sequences element by element, so the pass must
        // hold exactly the near enemy's renderers and nothing from the far one.
        Assert.Equal(near.GetComponentsInChildren<Renderer>(), Pass("Drone thermal scanner").Targets);
        Assert.True(P.Marker(drone.Id).transform.Find("Thermal scanner module").gameObject.activeSelf);
        // Removing the wall and the spawned things keeps them out of the shared scene that later
        // tests fly through.
        foreach (var thing in new Component[] { wall, near, far }) UnityEngine.Object.Destroy(thing.gameObject);
    }

    [Fact]
    public void ScrapScannerShowsLooseScrapThroughWallsWithinRange()
    {
        var drone = Flying(18);
        var wall = Wall(Ahead(drone, 3f));
        var near = Scrap(Ahead(drone, 10f)); var far = Scrap(Ahead(drone, 20f)); var held = Scrap(Ahead(drone, 8f));
        // The held scrap at 8 m is nearer than the near scrap, so its absence from the targets
        // shows that held items are left out whatever their distance.
        held.isHeld = true;
        Engine.Frames(70);
        Assert.Equal(near.GetComponentsInChildren<Renderer>(), Pass("Drone loot x-ray").Targets);
        Assert.True(P.Marker(drone.Id).transform.Find("Loot x-ray module").gameObject.activeSelf);
        foreach (var thing in new Component[] { wall, near, far, held }) UnityEngine.Object.Destroy(thing.gameObject);
    }

    [Fact]
    public void BeaconLightsTheDroneAndMarksItForThePlayerOnFoot()
    {
        var drone = Flying(15);
        // The multiplier is set to 2 so the expected intensity is BeaconRules.Lumens × 2; the
        // finally block puts it back to 1.
        var multiplier = (ConfigEntry<float>)P.Config["Modules", "BeaconBrightnessMultiplier"];
        multiplier.Value = 2f;
        try
        {
            // Escape leaves the pilot view, so the beacon is checked as the player on foot sees
            // it.
            Host.Press(Key.Escape);
            // The player stands 10 m behind and 1.6 m below the drone, a distance of √(10² + 1.6²)
            // ≈ 10.13 m, which the marker label is expected to show as "10 m".
            Host.Player.transform.position = drone.Position + new Vector3(0f, -1.6f, -10f);
            Host.Player.gameplayCamera.transform.LookAt(drone.Position);
            Engine.Frames(3);
            // The true argument includes inactive children, and Single fails unless exactly one
            // light is named "Beacon light".
            var light = P.Marker(drone.Id).GetComponentsInChildren<Light>(true).Single(l => l.name == "Beacon light");
            Assert.Equal((true, BeaconRules.Lumens * 2f), (light.enabled, light.GetComponent<HDAdditionalLightData>().intensity));
            Assert.Contains(GUI.Drawn, d => d.plain == "DRONE\n10 m");
        }
        finally { multiplier.Value = 1f; }
    }

    [Fact]
    public void LightningRodCatchesANearbyStrikeAndFillsTheBattery()
    {
        var drone = Flying(19);
        // Adding StormyWeather to a new object gives a weather instance whose LightningStrike the
        // test can call directly.
        var storm = new GameObject("Storm").AddComponent<StormyWeather>();
        float health = drone.Health;
        // The drone must start below full charge, or the full-charge check after the strike would
        // prove nothing.
        Assert.True(drone.Charge < 1f);
        // The strike is aimed about 15.8 m from the drone (15 m sideways, 5 m below), close enough
        // to be caught by the rod.
        storm.LightningStrike(drone.Position + new Vector3(15f, -5f, 0f), false);
        Assert.Equal(1f, drone.Charge);
        Engine.Frames(3);
        // lastStrikePosition within 1 m of the drone shows the bolt was pulled onto it, and
        // unchanged health shows the catch does no damage.
        Assert.True(Vector3.Distance(storm.lastStrikePosition, drone.Position) < 1f && drone.Health == health);
        Assert.True(Shows(RodRules.Struck));
        // A strike 45 m to the side is out of the rod's reach, so it must land exactly where it
        // was aimed.
        var far = drone.Position + Vector3.right * 45f;
        storm.LightningStrike(far, false);
        Assert.Equal(far, storm.lastStrikePosition);
        UnityEngine.Object.Destroy(storm.gameObject);
    }

    [Fact]
    public void ShovelAndShotgunHitsTakeTheDronesHealth()
    {
        var drone = Flying();
        float health = drone.Health;
        var shovel = Host.Spawned<Shovel>(drone.Position, "Shovel");
        // The host's own held item is saved and put back after the swing, so the shovel is in hand
        // only for HitShovel.
        var held = Host.Player.currentlyHeldObjectServer;
        // The shovel is marked as held by the host player and set as the held object before
        // HitShovel runs.
        shovel.isHeld = true; shovel.playerHeldBy = Host.Player; Host.Player.currentlyHeldObjectServer = shovel;
        Host.LookAt(P.Item(drone.Id));
        shovel.HitShovel();
        Host.Player.currentlyHeldObjectServer = held;
        // HealthRules.Scaled turns raw damage into drone health; the loss after the swing must
        // equal the scaled shovel damage, compared to three decimals.
        Assert.Equal(health - HealthRules.Scaled(HealthRules.ShovelDamage), drone.Health, 3);
        Shoot(drone, 20f);
        // The shotgun hit from 20 m adds 40 raw damage to the shovel's, so the total loss is
        // Scaled(ShovelDamage + 40).
        Assert.Equal(health - HealthRules.Scaled(HealthRules.ShovelDamage + 40f), drone.Health, 3);
        UnityEngine.Object.Destroy(shovel.gameObject);
        // Mend docks and repairs the drone so the next test starts whole.
        Mend(drone);
    }

    [Fact]
    public void MineBlastsHurtTheDroneInReachUnlessAWallStandsBetween()
    {
        var drone = Flying();
        Host.Player.transform.position = drone.Position + Vector3.back * 12f;
        float health = drone.Health;
        // The mine sits 6.85 m straight below the drone; setting it off is expected to cost
        // Scaled(50) health.
        var mine = Host.Spawned<Landmine>(drone.Position + Vector3.down * 6.85f, "Landmine");
        mine.SetOffMineAnimation();
        Assert.Equal(health - HealthRules.Scaled(50f), drone.Health, 3);
        var wall = Wall(drone.Position + Vector3.left * 2.9f);
        // Turned 90° about the vertical axis and put on layer 8, the 8 m wall at 2.9 m left stands
        // across the line between the drone and the next blast.
        wall.transform.rotation = Quaternion.Euler(0f, 90f, 0f); wall.gameObject.layer = 8;
        // This blast at 5.8 m left is behind the wall, and the one 7 m to the right is farther
        // than either range argument (5.7 or 6), so health must stay at the level left by the
        // first mine.
        Landmine.SpawnExplosion(drone.Position + Vector3.left * 5.8f, true, 5.7f, 6f);
        Landmine.SpawnExplosion(drone.Position + Vector3.right * 7f, true, 5.7f, 6f);
        Assert.Equal(health - HealthRules.Scaled(50f), drone.Health, 3);
        UnityEngine.Object.Destroy(mine.gameObject); UnityEngine.Object.Destroy(wall.gameObject);
        Mend(drone);
    }

    [Fact]
    public void TheHealthSettingsScaleOrSwitchOffTheDamage()
    {
        var drone = Flying();
        var scale = (ConfigEntry<float>)P.Config[Plugin.HealthSection, "DamageMultiplier"];
        var enabled = (ConfigEntry<bool>)P.Config[Plugin.HealthSection, "HealthEnabled"];
        // factor is the health taken by one raw point of damage, so each expected loss is raw
        // damage times factor.
        float health = drone.Health, factor = HealthRules.Scaled(1f);
        try
        {
            // Each config change is followed by 60 frames before firing, so the shot is taken
            // under the new setting.
            scale.Value = 2f; Engine.Frames(60);
            Shoot(drone, 25f);
            // With the multiplier at 2, the shot from 25 m must cost 40 × factor, twice a 20-point
            // hit.
            Assert.Equal(health - 40f * factor, drone.Health, 3);
            scale.Value = 1f; enabled.Value = false; Engine.Frames(60);
            Shoot(drone, 10f);
            // With health switched off the drone reads exactly 100 after a shot, even though the
            // earlier shot had lowered it.
            Assert.Equal(100f, drone.Health);
        }
        finally { scale.Value = 1f; enabled.Value = true; Engine.Frames(60); }
    }

    [Fact]
    public void FlyingOffAMineSetsItOffAndTheWreckedDroneBlowsUpAndGoesHomeForRepair()
    {
        var drone = Flying();
        while (drone.Health > HealthRules.Scaled(100f)) Shoot(drone, 20f); // what a hull upgrade saves
        Host.Player.transform.position = drone.Position + Vector3.back * 12f;
        // The number of one-shots already played is noted so the recall callout is looked for only
        // among sounds played after it.
        int said = HUDManager.Instance.UIAudio.OneShots.Count;
        var mine = Host.Spawned<Landmine>(drone.Position, "Landmine");
        // A 0.2 m trigger box and layer 21 are given to the mine spawned at the drone's position;
        // the next check expects the drone to register as the local player on it.
        var trigger = mine.gameObject.AddComponent<BoxCollider>(); trigger.isTrigger = true; trigger.size = Vector3.one * 0.2f;
        mine.gameObject.layer = 21;
        Engine.Frames(3);
        // Being on the mine without hasExploded means the mine has noticed the drone but has not
        // gone off yet.
        Assert.True(mine.localPlayerOnMine && !mine.hasExploded);
        // Holding W flies the drone off the mine, waiting (with a limit of 120) for the blast; the
        // six frames after release let the wreck effects start.
        Keyboard.current.Press(Key.W); Host.Wait(() => mine.hasExploded, 120); Keyboard.current.Release(Key.W); Engine.Frames(6);
        // The blast must take the remaining health to exactly 0 and start the drone returning.
        Assert.True(mine.hasExploded && drone.Health == 0 && drone.Returning);
        Assert.Contains(HUDManager.Instance.UIAudio.OneShots.Skip(said), s => s.clip.name == "Drone critical damage recalling");
        Assert.True(GameObject.Find("Drone wreck smoke").GetComponentsInChildren<ParticleSystem>().All(p => p.isPlaying));
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<AudioSource>(), a => a.name == "Drone wreck bang" && a.clip == DroneAudio.CloseExplosion());
        UnityEngine.Object.Destroy(mine.gameObject);
        Mend(drone);
        // Mend must bring the wrecked drone back docked at HealthRules.Max.
        Assert.True(drone.Docked && drone.Health == HealthRules.Max);
    }

    [Fact]
    public void CriticalDamageWarnsCracksTheViewAndWearsTheModel()
    {
        var drone = Flying();
        int said = HUDManager.Instance.UIAudio.OneShots.Count;
        // Shots from 20 m stop as soon as HealthRules.Tier reaches Critical, so the loop ends at
        // the first shot that crosses into that tier or after five shots.
        for (int i = 0; i < 5 && HealthRules.Tier(drone.Health) < HealthRules.Critical; i++) Shoot(drone, 20f);
        Engine.Frames(30);
        // Single requires the heavy damage warning to have played exactly once since the count
        // taken before the shots.
        var warning = HUDManager.Instance.UIAudio.OneShots.Skip(said).Select(s => s.clip).Single(c => c.name == "Drone heavy damage warning");
        // The same clip must also be the last one-shot on the "Drone damage callout" source.
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<AudioSource>(), a => a.name == "Drone damage callout" && a.OneShots.Last().clip == warning);
        // The view crack is checked as a drawn texture 1280 pixels wide among the GUI draws.
        Assert.Contains(GUI.Drawn, d => d.kind == "texture" && d.image && d.image.width == 1280);
        var wear = P.Marker(drone.Id).GetComponentsInChildren<Transform>().Select(t => t.name);
        Assert.Contains("Drone wear snapped leg", wear); Assert.Contains("Drone wear lens crack", wear);
        var smoke = UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Single(p => p.name == "Drone damage smoke");
        // The damage smoke must be playing at the emission rate DroneDamage.HeavySmoke.
        Assert.True(smoke.isPlaying && smoke.emission.rateOverTime.constant == DroneDamage.HeavySmoke);
        Mend(drone);
    }

    // Waits out a rebuild and mends a damaged drone, fits the modules at the dock when given, and
    // flies the drone a few metres on, clear of the station.
    static DroneState Flying(params int[] modes)
    {
        // When there is no station, P is replaced by null and reading Fleet throws, so a missing
        // station fails the test here; Single also requires exactly one drone in the fleet.
        var drone = (Host.Station ? P : null).Fleet.Values.Single();
        // A Rebuild above zero means the drone is still being rebuilt; the wait allows up to
        // 12000.
        Host.Wait(() => !(drone.Rebuild > 0f), 12000);
        if (drone.Health < HealthRules.Max) Mend(drone);
        if (modes.Length > 0) Host.Fit(modes);
        // A drone still at the dock must be fully charged before it is flown, and one on its way
        // home is waited out.
        Host.Wait(() => !drone.Returning && (!drone.Docked || drone.Charge >= 1f));
        // Whether the drone starts docked decides if 120 extra frames are spent on the launch.
        bool launch = drone.Docked;
        Host.Fly();
        if (launch) Engine.Frames(120);
        // W held for 45 frames carries the drone forward, and the 30 frames after release let it
        // settle.
        Keyboard.current.Press(Key.W); Engine.Frames(45); Keyboard.current.Release(Key.W); Engine.Frames(30);
        return drone;
    }

    // A crewmate fires a shotgun at the drone from that far to its right; the local player stands
    // behind the gun, out of its cone.
    static void Shoot(DroneState drone, float metres)
    {
        var gun = Host.Spawned<ShotgunItem>(drone.Position + Vector3.right * metres, "Shotgun");
        gun.isHeld = true; gun.playerHeldBy = Host.Crewmate;
        // The player stands 3 m past the gun on the side away from the drone, so the shot toward
        // -x travels away from them and straight at the drone.
        Host.Player.transform.position = drone.Position + Vector3.right * (metres + 3f);
        gun.ShootGun(gun.transform.position, Vector3.left);
        Engine.Frames(3);
        UnityEngine.Object.Destroy(gun.gameObject);
    }

    // Back at the dock with full health and charge, the view shut.
    static void Mend(DroneState drone)
    {
        // A drone in flight is taken over and recalled by holding G for 70 frames; one that is
        // docked or already returning skips this.
        if (!drone.Docked && !drone.Returning) { Host.Fly(); Host.Press(Key.G, 70); }
        // The wait allows up to 9000 for docking, health of at least 100 and a full battery.
        Host.Wait(() => drone.Docked && drone.Health >= 100f && drone.Charge >= 1f, 9000);
        // Escape closes the pilot view if it is still open after the recall.
        if (P.View.Active) Host.Press(Key.Escape);
    }

    /// <summary>
    /// FindObjectsOfTypeAll also returns objects that are not active; the v check drops destroyed
    /// volumes, and Single requires exactly one ThermalPass across the enabled volumes with that
    /// name.
    /// </summary>
    static ThermalPass Pass(string name) => Resources.FindObjectsOfTypeAll<CustomPassVolume>()
        .Where(v => v && v.name == name && v.enabled).SelectMany(v => v.customPasses).OfType<ThermalPass>().Single();

    /// <summary>
    /// A point the given metres along the drone's aim, measured from its eye position.
    /// </summary>
    static Vector3 Ahead(DroneState drone, float metres) => World.Eye(drone) + World.Aim(drone) * Vector3.forward * metres;

    static BoxCollider Wall(Vector3 at)
    {
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        // An 8 × 8 m box 0.2 m thick, facing along z unless it is rotated.
        wall.transform.position = at; wall.size = new Vector3(8f, 8f, 0.2f);
        return wall;
    }


    // A body that the camera draws, under a thing.
    static void Body(Component thing, int layer)
    {
        var body = new GameObject("Body") { layer = layer };
        body.transform.SetParent(thing.transform, false);
        // An empty mesh with a MeshRenderer gives the thing a Renderer among its children, which
        // is what the scanner passes are compared against.
        body.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        body.AddComponent<MeshRenderer>();
    }

    static EnemyAI Enemy(Vector3 at)
    {
        var enemy = Host.Spawned<EnemyAI>(at, "Enemy");
        Body(enemy, 19);
        return enemy;
    }

    static GrabbableObject Scrap(Vector3 at)
    {
        var item = Host.Spawned<PhysicsProp>(at, "Scrap");
        // Fresh Item properties with isScrap set make the prop count as scrap for the loot
        // scanner.
        item.itemProperties = ScriptableObject.CreateInstance<Item>(); item.itemProperties.isScrap = true;
        Body(item, 6);
        return item;
    }

    /// <summary>
    /// True when the text appears inside the plain text of any recorded GUI draw.
    /// </summary>
    static bool Shows(string text) => GUI.Drawn.Any(d => d.plain.Contains(text));

}

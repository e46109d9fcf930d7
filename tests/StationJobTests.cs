/*
 * Host-side tests drive the live game a set number of frames through Engine.Frames and then check
 * the drone, the station, the ship save and the config. Most of them first use Docked or Undocked
 * to put the single fleet drone into a known pose. Many tests read the result, restore the shared
 * setting, save name or flag, and only then assert, so a failing test does not leave changed state
 * for later tests. The tests share one plugin, one fleet and one save file, so each one cleans up
 * the scrap it spawns.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace UtilityDrone.Tests;

// The station, the drone's life on the host, saving and host settings.
public class StationJobTests
{
    /// <summary>
    /// Gives the plugin only when Host.Station is a live object, and null otherwise, so a test
    /// without a station fails at its first use of the plugin.
    /// </summary>
    static Plugin Plugin => Host.Station ? UtilityDrone.Plugin.Instance : null;
    static string SaveFile => GameNetworkManager.Instance.currentSaveFileName;
    /// <summary>
    /// The cast throws if T does not match the entry's setting type, for example Setting&lt;int&gt;
    /// on a float entry.
    /// </summary>
    static ConfigEntry<T> Setting<T>(string section, string key) => (ConfigEntry<T>)Plugin.Config[section, key];

    [Fact]
    public void TheDronePriceSettingRepricesTheStationInTheStore()
    {
        var price = Setting<int>("Drone", "DronePrice");
        price.Value = 750;
        Engine.Frames(60);
        // Both the terminal node cost and the price LethalLib registered must follow the setting,
        // so both are captured as one pair while the price is 750.
        var sold = (DroneStation.Item.shopSelectionNode.itemCost, Unlockables.registeredUnlockables.Single(u => u.unlockable == DroneStation.Item).price);
        price.Value = 500;
        Engine.Frames(60);
        Assert.Equal((750, 750), sold);
        Assert.Equal(500, DroneStation.Item.shopSelectionNode.itemCost);
    }

    [Fact]
    public void TheHostRemovesASecondDroneAndReplacesAMissingOneAtTheDock()
    {
        var plugin = Plugin; Docked();
        var first = plugin.Fleet.Keys.Single();
        // The extra drone is placed right on the dock, so the host has to tell it apart by
        // identity and not by position.
        var copy = Object.Instantiate(DroneItem.Prefab, plugin.Docking.DockPosition, Quaternion.identity, StartOfRound.Instance.propsContainer);
        copy.GetComponent<NetworkObject>().Spawn();
        Engine.Frames(90);
        // A Unity object reads as false once destroyed, so this proves the host removed the copy
        // within 90 frames.
        Assert.False(copy);
        Assert.Equal(first, plugin.Fleet.Keys.Single());

        // Despawning the only drone leaves the fleet empty, and the host must spawn a new one with
        // a fresh Id at the dock.
        plugin.Item(first).NetworkObject.Despawn();
        Engine.Frames(90);
        var drone = plugin.Fleet.Values.Single();
        Assert.NotEqual(first, drone.Id);
        Assert.True(drone.Docked);
        Assert.Equal(plugin.Docking.DockPosition, plugin.Item(drone.Id).transform.position);
        // The check that gives an older save's drone the station has run once for this save.
        Assert.True(ES3.Load("UtilityDrone.StationMigrationV1", SaveFile, false));
    }

    [Fact]
    public void ADockedDroneRechargesAndIsRepairedByTheWeldersThenTheStationChimes()
    {
        var drone = Docked();
        var station = Plugin.Docking.Station;
        // At 0.995 the charge needs only a little to fill and must stop at exactly 1, while 80
        // health over 110 frames should rise to between 82 and 99, so the repair is seen to be
        // under way but not finished.
        drone.Charge = 0.995f; drone.Health = 80f;
        Engine.Frames(110);
        Assert.Equal(1f, drone.Charge);
        Assert.InRange(drone.Health, 82f, 99f);
        Assert.Contains(station.GetComponentsInChildren<Transform>(true), t => t.name == "Welder arc" && t.gameObject.activeSelf);
        Assert.Contains(station.GetComponent<AudioSource>().OneShots, s => s.clip == DroneAudio.FinishedChime());
    }

    [Fact]
    public void AnOlderSaveHoldingADroneGetsTheStationOnce()
    {
        var plugin = Plugin; Docked();
        var file = SaveFile;
        // A different save name has no migration flag yet, so the check has to run again here.
        GameNetworkManager.Instance.currentSaveFileName = "OlderDroneSave";
        try
        {
            // Clearing the unlock flag makes the station unowned, as in a save made before the
            // station existed.
            DroneStation.Item.hasBeenUnlockedByPlayer = false;
            Assert.False(DroneStation.IsOwned);
            plugin.Docking.Reset();
            Engine.Frames(400);
            Assert.True(DroneStation.IsOwned);
            Assert.True(ES3.Load("UtilityDrone.StationMigrationV1", SaveFile, false));
        }
        finally { GameNetworkManager.Instance.currentSaveFileName = file; DroneStation.Item.hasBeenUnlockedByPlayer = true; }
    }

    [Fact]
    public void TheDroneChargeIsSavedWithTheItemAndALegacySaveRestoresIt()
    {
        var plugin = Plugin;
        var item = plugin.Item(Docked().Id);
        // The save stores item kinds as indexes into allItemsList, so this index finds the drone's
        // slot in the saved arrays.
        int kind = StartOfRound.Instance.allItemsList.itemsList.IndexOf(item.itemProperties);
        item.insertedBattery = new Battery(false, 0.37f);
        GameNetworkManager.Instance.SaveItemsInShip();
        int slot = Array.IndexOf(ES3.Load<int[]>("shipGrabbableItemIDs", SaveFile), kind);
        // The charge is saved at four decimal places: 0.37 becomes 3700.
        Assert.Equal(3700, ES3.Load<int[]>("shipItemSaveData", SaveFile)[slot]);

        // A save from an older version, whose value carries a 1,000,000 offset, loads in its place.
        var at = item.transform.position;
        // These four arrays run in parallel, one entry per item, so all four are rewritten to
        // describe just the drone.
        ES3.Save("shipGrabbableItemIDs", new[] { kind }, SaveFile);
        ES3.Save("shipGrabbableItemPos", new[] { at.x, at.y, at.z }, SaveFile);
        ES3.Save("shipScrapValues", new[] { 0 }, SaveFile);
        ES3.Save("shipItemSaveData", new[] { 1003700 }, SaveFile);
        // The old drone is despawned first so that loading the ship items spawns the only drone
        // from the legacy value.
        item.NetworkObject.Despawn();
        StartOfRound.Instance.LoadShipGrabbableItems();
        Engine.Frames(90);
        var drone = plugin.Fleet.Values.Single(); var restored = drone.Charge;
        // Charge is set back to full before the assertion so a failure still leaves a full drone
        // for later tests.
        drone.Charge = 1f;
        Assert.InRange(restored, 0.37f, 0.4f);
    }

    [Fact]
    public void SavingInOrbitDocksTheDroneDropsItsCargoAndEmptiesTheHatch()
    {
        var plugin = Plugin; var drone = Undocked();
        GrabbableObject cargo = Scrap("Cargo bolts"), stored = Scrap("Hatch bolts");
        drone.Cargo = new[] { cargo.NetworkObjectId };
        plugin.HatchItems = new[] { stored.NetworkObjectId };
        Engine.Frames(4);
        // Save is called with inShipPhase true so it takes the in-orbit path, and the flag is
        // cleared again right after.
        StartOfRound.Instance.inShipPhase = true;
        GameNetworkManager.Instance.SaveItemsInShip();
        StartOfRound.Instance.inShipPhase = false;
        Assert.True(drone.Docked);
        Assert.Empty(drone.Cargo);
        Assert.Empty(plugin.HatchItems);
        // Both the carried cargo and the hatch item must end up loose in the ship room, not lost.
        Assert.True(cargo.isInShipRoom && stored.isInShipRoom);
        cargo.NetworkObject.Despawn(); stored.NetworkObject.Despawn();
    }

    [Fact]
    public void WhenTheShipLeavesTheDroneDocksAndItsCargoLeavesThroughTheHatch()
    {
        var plugin = Plugin; var drone = Undocked();
        var cargo = Scrap("Cargo crate");
        drone.Cargo = new[] { cargo.NetworkObjectId };
        Engine.Frames(4);
        StartOfRound.Instance.ShipLeave();
        // Docked is read straight after ShipLeave, so docking must happen within that call and not
        // frames later.
        var docked = drone.Docked;
        Engine.Frames(12);
        // Clearing shipIsLeaving keeps later tests from running on a ship that is still leaving.
        StartOfRound.Instance.shipIsLeaving = false;
        Assert.True(docked);
        Assert.Empty(drone.Cargo);
        Assert.Empty(plugin.HatchItems);
        Assert.True(cargo.isInShipRoom);
        Assert.Null(cargo.parentObject);
        cargo.NetworkObject.Despawn();
    }

    [Fact]
    public void FiringTheCrewRelocksTheWorkshopClearsModulesAndKeepsUpgradesOnlyWhenSet()
    {
        var plugin = Plugin; var look = plugin.Appearance;
        var keep = Setting<bool>("Modules", "KeepUpgradesWhenFired");
        var bought = new int[UpgradeRules.All.Length]; bought[0] = 1;
        // The same steps run with the setting on and then off, and only the kept upgrade levels
        // should differ.
        foreach (var kept in new[] { true, false })
        {
            keep.Value = kept;
            // Load restores the appearance from the save before each pass, so the first pass
            // leaves nothing behind for the second.
            look.Load(plugin);
            look.WorkshopUnlocked = true; look.Modules = 1u; UpgradeRules.SetLevels(bought);
            StartOfRound.Instance.ResetShip();
            Assert.Equal((false, 0u), (look.WorkshopUnlocked, look.Modules));
            Assert.Equal(kept ? bought : new int[bought.Length], UpgradeRules.Levels);
            Assert.Equal(UpgradeRules.Levels, ES3.Load<int[]>("UtilityDrone.UpgradesV1", SaveFile, null));
            // The default of true means a missing key would fail, so the save must really hold
            // false.
            Assert.False(ES3.Load("UtilityDrone.WorkshopUnlockedV1", SaveFile, true));
        }
    }

    [Fact]
    public void PaintLoadoutAccessoryWorkshopAndUpgradesLoadFromTheSaveFile()
    {
        var plugin = Plugin; var own = SaveFile; var file = "StationJobSave";
        var levels = new int[UpgradeRules.All.Length]; levels[0] = 1;
        // The four values go to Body, Chassis, Modules and Battery in that order, as the assertion
        // below shows.
        ES3.Save("UtilityDrone.ConfigurationV1", new uint[] { 0x112233, 0x445566, 1u, 2u }, file);
        ES3.Save("UtilityDrone.AccessoryV1", AccessoryRules.TopHat, file);
        ES3.Save("UtilityDrone.WorkshopUnlockedV1", true, file);
        ES3.Save("UtilityDrone.UpgradesV1", levels, file);
        GameNetworkManager.Instance.currentSaveFileName = file;
        Engine.Frames(90);
        var look = plugin.Appearance;
        var loaded = (look.Body, look.Chassis, look.Modules, look.Battery, look.Accessory, look.WorkshopUnlocked, UpgradeRules.Levels[0]);
        GameNetworkManager.Instance.currentSaveFileName = own;
        // Switching back and waiting another 90 frames reloads the test's own save before the
        // assertion.
        Engine.Frames(90);
        Assert.Equal((0x112233u, 0x445566u, 1u, 2, AccessoryRules.TopHat, true, 1), loaded);
    }

    [Fact]
    public void AnOlderConfigIsMovedAndPrunedAndEveryNumberHasItsRange()
    {
        var config = Plugin.Config;
        var text = File.ReadAllText(config.ConfigFilePath);
        Assert.DoesNotContain("[Store]", text);
        Assert.DoesNotContain("CycleModule", text);
        Assert.Contains("DronePrice = 500", text);
        // Every int and float entry must carry a range, so no number setting accepts any value.
        Assert.All(config.Values.Where(e => e.SettingType == typeof(int) || e.SettingType == typeof(float)),
            e => Assert.NotNull(e.Description.AcceptableValues));

        // The old value is carried over, within the new entry's range.
        var path = Path.Combine(Paths.GameRootPath, "older.cfg");
        // The older file keeps DronePrice under the old [Store] section, with a value above the
        // new maximum.
        File.WriteAllText(path, "[Store]\nDronePrice = 5000\n");
        var older = new ConfigFile(path, false);
        var moved = UtilityDrone.Plugin.Moved(older, "Drone", "DronePrice", 500,
            new ConfigDescription("", new AcceptableValueRange<int>(100, 1000)), "Store", "DronePrice");
        // 5000 is clamped to the top of the 100 to 1000 range, giving 1000.
        Assert.Equal(1000, moved.Value);
        Assert.DoesNotContain("[Store]", File.ReadAllText(path));
    }

    [Fact]
    public void LiveSettingChangesApplyAndTheHostBroadcastsThem()
    {
        var mate = Host.Crewmate; var messaging = NetworkManager.Singleton.CustomMessagingManager;
        var speed = Setting<float>("Drone", "FlightSpeed");
        speed.Value = 9f;
        var flight = Rules.FlightSpeed;
        speed.Value = 1f;
        // A setting of 9 yields a flight speed of 5, so the rule does not simply pass the
        // setting's value through.
        Assert.Equal(5f, flight);

        var both = Setting<bool>("Modules", "UnlockBothUpgradeSides");
        // This first call empties the messages already sent, so the next call sees only what the
        // setting change sends.
        messaging.TakeSent(mate.actualClientId);
        both.Value = true;
        var sent = messaging.TakeSent(mate.actualClientId).Single(m => m.Name == "fenvalio.utilitydrone.fleet.v1");
        var applied = UpgradeRules.BothSides;
        both.Value = false;
        Assert.True(applied);
        // The first four bytes are skipped before the rest decodes as a Fleet.
        Assert.True(PacketCodec.Decode<Fleet>(sent.Bytes[4..]).BothSides);
    }

    // The drone at rest in its dock, with the pilot view closed.
    static DroneState Docked()
    {
        Leave();
        var drone = Plugin.Fleet.Values.Single();
        // Docking directly and waiting two frames covers a drone left out by an earlier test.
        if (!drone.Docked) { Plugin.Docking.Dock(drone); Engine.Frames(2); }
        return drone;
    }

    static void Leave() { if (Plugin.View.Active) Host.Press(Key.Escape); }

    // The drone out of its dock, hovering above it with nobody flying it.
    static DroneState Undocked()
    {
        var drone = Docked();
        (drone.Docked, drone.Deployed, drone.Position) = (false, true, Plugin.Docking.LaunchPosition);
        Engine.Frames(4);
        return drone;
    }

    // A piece of loose scrap on the ship, spawned on the network.
    static GrabbableObject Scrap(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(StartOfRound.Instance.propsContainer, false);
        // The collider is added so the scrap has physical bounds in the ship.
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
        var net = go.AddComponent<NetworkObject>();
        var item = go.AddComponent<PhysicsProp>();
        // Each call creates its own Item, so the scrap shares no properties with other items.
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.itemName = name; item.itemProperties.weight = 1.05f;
        net.Spawn();
        return item;
    }
}

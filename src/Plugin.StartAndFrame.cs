using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Dissonance;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace UtilityDrone;

public sealed partial class Plugin : BaseUnityPlugin
{
    // Host configuration
    private void Awake()
    {
        // Instance is set before anything else, and View, Storage and DockUI are each given this
        // plugin before any config value is read.
        Instance = this;
        View = new(this, Config);
        Storage = new(this);
        DockUI = new(this);
        // The price is held to 100 to 1000 credits by its range, and it is copied into StorePrice
        // only after BindMaintenance has run.
        priceConfig = Moved(Config, "Drone", "DronePrice", 500, new ConfigDescription("Host: drone station upgrade price in credits.", new AcceptableValueRange<int>(100, 1000)), "Store", "DronePrice");
        BindMaintenance();
        // StorePrice is read from the entry once here, and no change handler is attached to it in
        // this method.
        StorePrice = priceConfig.Value;
        cargoConfig = Moved(Config, "Drone", "MaxCargoWeight", 50, new ConfigDescription(
            "Host: the most the drone can carry in pounds (between 5 and 200). Each pound up to 50 slows the drone down by 1%, maxing at 50%. You can increase this beyond 50 but I wouldn't recommend it if you care about balance. You cannot change it to anything above 200 without it reverting, not that you would realistically get much out of it. Otherwise, have at it. I'm not your mom.",
            new AcceptableValueRange<int>(5, 200)), "Cargo", "MaxCargoWeight");
        // CargoLimit is also copied once at startup, with no change handler attached here.
        Rules.CargoLimit = cargoConfig.Value;
        flightSpeedConfig = Config.Bind("Drone", "FlightSpeed", Rules.DefaultFlightSpeed, new ConfigDescription(
            $"Host: the drone's base flight speed. 1 is normal, 2 flies twice as fast and 0.5 half as fast ({Rules.MinFlightSpeed} to {Rules.MaxFlightSpeed}). Cargo, boost, the battery and damage still change it on top of this.",
            new AcceptableValueRange<float>(Rules.MinFlightSpeed, Rules.MaxFlightSpeed)));
        Rules.FlightSpeed = flightSpeedConfig.Value;
        // Flight speed follows the entry live on every peer, with no Server check, unlike the
        // both-sides rule below.
        flightSpeedConfig.SettingChanged += (_, _) => Rules.FlightSpeed = flightSpeedConfig.Value;
        // One toggle is bound per catalog slot, each defaulting to on, and the slot's module name
        // is lowercased for the description text.
        for (var i = 0; i < ModuleRules.CatalogSize; i++)
            moduleConfigs[i] = Config.Bind("Modules", ModuleRules.ConfigKey(i), true, $"Host: lets players install the {DockManagementUI.ModuleName(i).ToLowerInvariant()}. Off hides it from the Workshop and its presets, and takes it off the drone.");
        // Disabled is computed only after the loop has bound every moduleConfigs entry.
        ModuleRules.Disabled = DisabledModulesConfig();
        maxModulesConfig = Config.Bind("Modules", "MaxModules", ModuleRules.DefaultCapacity, new ConfigDescription(
            "Host: how many modules a drone can have installed at once, from 0 to 5. 5 fills every mount. Lowering it takes the extra modules off the drone, starting with the last mounts in the Workshop. Not recommended to change lower than 4, since it will strip modules off the presets.",
            new AcceptableValueRange<int>(ModuleRules.MinCapacity, ModuleRules.MaxCapacity)));
        ModuleRules.Capacity = maxModulesConfig.Value;
        workshopPriceConfig = Config.Bind("Modules", "WorkshopPrice", WorkshopRules.DefaultPrice, new ConfigDescription(
            "Host: credits to unlock the drone Workshop, once per ship. Until then only presets can be fitted. 0 leaves the Workshop open from the start.",
            new AcceptableValueRange<int>(WorkshopRules.MinPrice, WorkshopRules.MaxPrice)));
        WorkshopRules.Price = workshopPriceConfig.Value;
        keepUpgradesConfig = Config.Bind("Modules", "KeepUpgradesWhenFired", false, "Host: keeps the drone's bought upgrades when the crew is fired. Off loses them, like the Workshop unlock.");
        bothSidesConfig = Config.Bind("Modules", "UnlockBothUpgradeSides", false, "Host: buying one side of the upgrade tree (Improved Batteries or Stronger Motors) no longer locks the other, so the crew can buy both.");
        UpgradeRules.BothSides = bothSidesConfig.Value;
        // A change to this setting takes effect only on the server, which then broadcasts the
        // fleet so clients receive the new state.
        bothSidesConfig.SettingChanged += (_, _) => { if (Server) { UpgradeRules.BothSides = bothSidesConfig.Value; BroadcastFleet(); } };
        carrySpeedConfig = Moved(Config, "Modules", "MagnetCarrySpeedPercent", MagnetRules.DefaultCarrySlowdown, new ConfigDescription("Host: how fast the drone flies while the magnet is holding a player or cruiser (a dead body slows it by 25% at most). The higher it is, the slower the drone moves. If you want to zoom around full speed while carrying a massive truck set it to 0. Don't set it to 100 unless you want to not move...", new AcceptableValueRange<int>(MagnetRules.MinCarrySlowdown, MagnetRules.MaxCarrySlowdown)), "Magnet", "CarrySpeedPercent");
        // The entry holds a slowdown percent, and SpeedAfterSlowdown turns it into the speed value
        // that MagnetRules keeps.
        MagnetRules.CarrySpeed = MagnetRules.SpeedAfterSlowdown(carrySpeedConfig.Value);
        grappleRangeConfig = Config.Bind("Modules", "GrappleWinchRange", 20, new ConfigDescription($"Host: how far away the grapple winch can hook things, in meters ({GrappleRules.MinRange:0} to {GrappleRules.MaxRange:0}).", new AcceptableValueRange<int>(5, 50)));
        grapplePoundsConfig = Config.Bind("Modules", "GrappleWinchMaxWeight", 30, new ConfigDescription($"Host: the heaviest scrap the grapple winch can reel in, in pounds ({GrappleRules.MinMaxItemPounds:0} to {GrappleRules.MaxMaxItemPounds:0}). Anything heavier stays hooked where it is. Employees and dead bodies can always be pulled.", new AcceptableValueRange<int>(0, 200)));
        // ApplyGrappleConfig runs after both grapple entries are bound, because it applies the
        // range and the weight limit together.
        ApplyGrappleConfig();
        defibUsesConfig = Moved(Config, "Modules", "DefibrillatorRevivesPerMoon", 0, new ConfigDescription("Host: how many revives the defibrillator allows on each moon, shared by every drone. 0 means no limit.", new AcceptableValueRange<int>(0, DefibRules.MaxUsesPerMoon)), "Defibrillator", "RevivesPerMoon");
        windowSizeConfig = Moved(Config, "Display", "ManagementWindowSize", DockUIRules.DefaultSize, new ConfigDescription(
            "Client: how much of your screen the drone management window fills, in percent (40 to 100). 75 is the default. Changes show the next time the window draws.",
            new AcceptableValueRange<int>(DockUIRules.MinSize, DockUIRules.MaxSize)), "Interface", "ManagementWindowSize");
        BindCostConfig();
        // ApplyDefibConfig runs after BindCostConfig, well after the revive entry is bound. Per
        // the description, a value of 0 means unlimited revives.
        ApplyDefibConfig();
        BindBeacon();
        BindHealth();
        BindLootBugs();
        BindCreatures();
        // All four item types are registered before Harmony patches are applied.
        DroneItem.Register();
        DroneStation.Register();
        PilotTabletItem.Register();
        MaintenanceKitItem.Register();
        // PatchAll applies every Harmony patch class in this assembly under the plugin Id.
        new Harmony(Id).PatchAll();
        DroneRunner.Ensure(this);
        // ModuleVersionId identifies the exact assembly build, so the log shows which build a peer
        // is running.
        Logger.LogInfo($"Utility Drone {Version} loaded. Protocol {PacketCodec.Protocol}, build {typeof(Plugin).Module.ModuleVersionId}; store price {StorePrice} credits.");
    }
    internal void Frame()
    {
        var current = NetworkManager.Singleton;
        // The cached network is detached in any of these cases: it was destroyed (Unity's bool
        // check fails while the reference is non-null), a different singleton replaced it, it
        // stopped listening, or its messaging manager changed. Without this, the handlers would
        // stay bound to a dead session.
        if (network != null && (!network || network != current || !network.IsListening || messaging != network.CustomMessagingManager)) Detach();
        // Nothing below runs until a listening NetworkManager with a messaging manager exists.
        if (!current || !current.IsListening || current.CustomMessagingManager == null) return;
        // After Detach clears network, the next frame attaches again, so the three handlers and
        // the disconnect callback are registered once per session.
        if (!network)
        {
            network = current; messaging = current.CustomMessagingManager;
            Logger.LogInfo($"Drone networking attached: client={current.LocalClientId}, server={current.IsServer}, protocol={56}.");
            current.CustomMessagingManager.RegisterNamedMessageHandler(Requests, ReceiveCommand);
            current.CustomMessagingManager.RegisterNamedMessageHandler(States, ReceiveFleet);
            current.CustomMessagingManager.RegisterNamedMessageHandler(Events, ReceiveEvent);
            current.OnClientDisconnectCallback += Disconnected;
        }
        // Docking ticks on every peer, not only the server.
        Docking.Tick(this);
        if (Server)
        {
            // unscaledTime keeps these timers independent of Time.timeScale. Cargo is reweighed
            // once per second.
            if (Time.unscaledTime >= nextCargoWeigh) { nextCargoWeigh = Time.unscaledTime + 1f; foreach (var drone in Fleet.Values) RefreshCargoWeight(drone); }
            if (Time.unscaledTime >= nextScan)
            {
                // This block runs five times a second, and the drone search inside it runs once
                // per second.
                nextScan = Time.unscaledTime + 0.2f;
                if (Time.unscaledTime >= nextDroneSearch) { nextDroneSearch = Time.unscaledTime + 1; Scan(); }
                UpdateCargoViewers();
                CompleteDeposits();
                RefreshShotgunAmmoCounts();
            }
            if (Time.unscaledTime >= nextStep)
            {
                // The delta is the time since the step was due plus the nominal 0.05 period,
                // clamped to 0.01–0.1. For example, due at 10.00 and run at 10.03 gives 0.08.
                // After a one-second hitch the delta is capped at 0.1, so the simulation slows
                // down rather than jumps.
                var delta = Mathf.Min(0.1f, Mathf.Max(0.01f, Time.unscaledTime - nextStep + 0.05f));
                // The next step is scheduled from now rather than from the old due time, so missed
                // steps are not replayed in a burst.
                nextStep = Time.unscaledTime + 0.05f;
                Step(delta);
            }
            // The period depends on what the fleet is doing.
            if (Time.unscaledTime >= nextBroadcast)
            {
                // The interval depends on whether every drone rests and whether any drone is
                // piloted.
                nextBroadcast = Time.unscaledTime + Rules.BroadcastInterval(AllResting(), AnyPiloted());
                BroadcastFleet();
            }
        }
        if (zapGuns.Count > 0)
        {
            // Stale ids are gathered into a separate list first, because removing from zapGuns
            // while enumerating its keys would throw.
            staleIds.Clear();
            foreach (var id in zapGuns.Keys) if (!Fleet.ContainsKey(id) || !Item(id)) staleIds.Add(id);
            foreach (var id in staleIds) { zapGuns[id].Dispose(); zapGuns.Remove(id); }
        }
        // CargoIds rebuilds cargoOwners, so it must run before cargoOwners is copied just below.
        cargoVisuals.Refresh(CargoIds(), Item);
        cargoPass.Clear();
        // The loop iterates a snapshot, so changes to cargoOwners during positioning do not break
        // the enumeration.
        cargoPass.AddRange(cargoOwners);
        foreach (var carried in cargoPass) { var item = Item(carried.Key); if (item) PositionCargo(item, carried.Value.Item1, carried.Value.Item2); }
        PositionHatchItems();
        SyncLockpickVisuals();
        DamageAlerts.Tick(this);
        View.Tick();
        TickCharger();
        TickMaintenance();
        Storage.Tick();
        DockUI.Tick();
    }
    internal void LateFrame()
    {
        View.LateTick();
        View.TickRadar();
        Storage?.LateTick();
        LateTickCharger();
        LateTickMaintenance();
        // The voice relay ticks only while networking is live. Otherwise it is disposed on every
        // late frame.
        if (network && network.IsListening) voiceRelay.Tick(this); else voiceRelay.Dispose();
        TickSprayPaint();
        TickWeedKiller();
        TickHealBeams();
        TickMagnets();
        TickHackers();
        TickGrapples();
        PilotTablets.Tick(this);
        TickBoomboxes();
        TickBombs();
        TickNeedleGuns();
        TickChargerModels();
        TickThermal();
        TickLootXray();
        TickLightningRods();
        TickAccessories();
        TickGrenadeLaunchers();
        TickBeacons();
        TickPings();
        TickDamage();
        TickRepair();
        TickMines();
        TickLootBugs();
        TickHygroderes();
        TickButlers();
        TickSapsuckers();
        TickSnakes();
        TickDogs();
        Medical.Tick();
    }
    internal void Gui()
    {
        // IMGUI calls this several times per frame for layout, input and repaint events. Drawing
        // happens only on Repaint, but DockUI sees every event so its controls can lay out and
        // react to input.
        var draw = Event.current.type == EventType.Repaint;
        if (draw) { View.Draw(); Storage?.Draw(); }
        DockUI?.Draw();
        if (!draw) return;
        DrawMagnetEscape(); DrawCharger(); DrawMaintenance();
        BlastFlash.Draw();
        NeedleBuff.Draw();
        // The heal glow is shown only while the local player exists and is alive.
        HealGlow.Draw(Local && !Local.isPlayerDead);
        DrawBeacons();
        DrawPings();
    }
    // Lookups
    internal GrabbableObject Item(ulong id)
    {
        // This returns null when there is no spawn manager, the id is unknown, or its
        // NetworkObject has been destroyed.
        if (Spawns == null || !Spawns.SpawnedObjects.TryGetValue(id, out var networkObject) || !networkObject) return null;
        // A cached entry counts only if it belongs to the same NetworkObject instance, so a reused
        // id never returns a stale component.
        if (itemCache.TryGetValue(id, out var cached) && cached.Item1 == networkObject) return cached.Item2;
        // Once the cache passes 1024 entries it is emptied completely instead of evicting single
        // entries.
        if (itemCache.Count > 1024) itemCache.Clear();
        var item = networkObject.GetComponent<GrabbableObject>();
        // A null result is cached too, so objects without a GrabbableObject are not searched
        // again.
        itemCache[id] = (networkObject, item); return item;
    }
    internal void SeatDockedDrones()
    {
        // Only docked drones whose item is not being held are snapped onto the dock.
        if (!Docking.Available) return;
        foreach (var drone in Fleet.Values)
            if (drone.Docked)
            {
                var marker = Marker(drone.Id);
                var item = marker ? marker.GetComponent<GrabbableObject>() : null;
                if (item && !item.isHeld) item.transform.SetPositionAndRotation(Docking.DockPosition, DockedRotation(drone));
            }
    }
    private Quaternion DockedRotation(DroneState s)
    {
        var yaw = Docking.DockYaw; var pitch = 0f;
        // The look starts at dock yaw with zero pitch, and LocalLook may overwrite the yaw. Pitch
        // is then discarded.
        View.LocalLook(s.Id, ref yaw, ref pitch);
        // DeltaAngle gives the signed shortest difference: a dock yaw of 350 and a look yaw of 10
        // yield 20, not -340. That difference is added on top of the dock rotation.
        return Docking.DockRotation * Quaternion.Euler(0, Mathf.DeltaAngle(Docking.DockYaw, yaw), 0);
    }
    private static void ShowCharge(GrabbableObject item, float charge)
    {
        // A battery is created if the item has none. Either way, it is marked empty whenever the
        // charge is zero or below.
        if (item.insertedBattery == null) item.insertedBattery = new(charge <= 0, charge);
        else { item.insertedBattery.empty = charge <= 0; item.insertedBattery.charge = charge; }
    }
    internal DroneMarker Marker(ulong id) => DroneMarker.Of(Item(id));
    private bool AnyPiloted()
    {
        // ulong.MaxValue marks a drone with no pilot.
        foreach (var drone in Fleet.Values) if (drone.Pilot != ulong.MaxValue) return true;
        return false;
    }
    // Only fully docked, quiescent drones qualify: a drone coming home is still interesting on screen.
    private bool AllResting()
    {
        foreach (var drone in Fleet.Values) if (!drone.Docked || drone.Deployed || drone.Returning) return false;
        return true;
    }
    // Connected player objects are not destroyed when disconnected; reject ghosts by both signals.
    internal GameNetcodeStuff.PlayerControllerB Player(ulong client)
    {
        if (!StartOfRound.Instance) return null;
        // Player lookup goes through PlayerIds, and the method returns null while no round
        // instance exists.
        var player = PlayerIds.Find(client);
        return player && !player.disconnectedMidGame ? player : null;
    }
    /// <summary>
    /// An id counts as cargo if it sits in any drone slot, including inside nested belt bags, or is
    /// owned by a hatch.
    /// </summary>
    internal bool IsCargo(ulong id) => cargoOwners.ContainsKey(id) || hatchOwned.Contains(id);
    private List<ulong> CargoIds()
    {
        // The owner map is rebuilt from scratch on every call.
        cargoOwners.Clear();
        foreach (var drone in Fleet.Values)
            for (var s = 0; s < drone.Cargo.Length; s++)
            {
                // Belt bags can be nested.
                var pending = cargoStack; pending.Clear(); pending.Push(drone.Cargo[s]);
                while (pending.Count > 0)
                {
                    var id = pending.Pop();
                    // The visited check stops a cycle or a repeated id from looping forever, and
                    // the first drone and slot to reach an id keep it.
                    if (cargoOwners.ContainsKey(id)) continue;
                    cargoOwners[id] = (drone, s);
                    // Only belt bags with a non-null content list are expanded.
                    if (Item(id) is not BeltBagItem { objectsInBag: { } contents }) continue;
                    foreach (var grabbable in contents)
                        if (grabbable && grabbable.NetworkObject && grabbable.NetworkObject.IsSpawned)
                            pending.Push(grabbable.NetworkObjectId);
                }
            }
        // The returned list is a shared field overwritten on each call, and hatch ids follow the
        // drone cargo ids.
        cargoIds.Clear(); cargoIds.AddRange(cargoOwners.Keys); cargoIds.AddRange(HatchIds());
        return cargoIds;
    }

    private void Scan()
    {
        if (!network || !StartOfRound.Instance) return;
        // ToArray iterates a snapshot of the spawned objects.
        foreach (var networkObject in network.SpawnManager.SpawnedObjects.Values.ToArray())
            if (networkObject && networkObject.IsSpawned && networkObject.GetComponent<DroneMarker>() && !Fleet.ContainsKey(networkObject.NetworkObjectId))
            {
                var item = networkObject.GetComponent<GrabbableObject>();
                var marker = networkObject.GetComponent<DroneMarker>();
                DroneItem.InitializeBattery(item);
                // A non-negative StoredCharge wins. Otherwise the battery charge is used, or 1
                // when there is no battery, and the fleet state clamps it to 0–1.
                var restored = marker.StoredCharge >= 0 ? marker.StoredCharge : item.insertedBattery?.charge ?? 1;
                Fleet[networkObject.NetworkObjectId] = new()
                {
                    Id = networkObject.NetworkObjectId, Position = Docking.Available ? Docking.DockPosition : networkObject.transform.position, Docked = true,
                    Yaw = networkObject.transform.eulerAngles.y, Charge = Mathf.Clamp01(restored), Shells = 0, PoseTime = PoseClock
                };
                running[networkObject.NetworkObjectId] = new();
                // StoredCharge is reset to -1 so the saved charge is applied only once.
                marker.StoredCharge = -1;
                item.insertedBattery = new(restored <= 0, restored);
            }
        // Drones whose marker no longer resolves lose their fleet entry, their running entry and
        // any zap gun. ToArray lets Fleet be changed inside the loop.
        foreach (var id in Fleet.Keys.Where(id => !Marker(id)).ToArray()) { if (zapGuns.TryGetValue(id, out var gun)) { gun.Dispose(); zapGuns.Remove(id); } Fleet.Remove(id); running.Remove(id); }
    }

    /// <summary>
    /// This is false when there is no round or no inner-room bounds collider.
    /// </summary>
    private bool InShip(Vector3 point) => StartOfRound.Instance && StartOfRound.Instance.shipInnerRoomBounds && StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(point);
}

/*
 * Holds the drone's loadout: two paint values, a module bit mask, a battery choice, an accessory,
 * the Workshop unlock and the upgrade levels. On the server it loads this from the current save
 * file and writes changes back. Load resets to defaults and then reads each key in its own try
 * block, once per round and save file, so one bad key does not discard the others. Apply checks a
 * player's change request (values, drone state, station reach, line of sight, a per-sender rate
 * limit) before saving and then updating memory. The other members relock, unequip or trim modules
 * and persist the result; Receive takes a full set of values only when all of them are valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace UtilityDrone
{
    internal sealed class DroneAppearance
    {
        /// <summary>
        /// Default for both paint fields; Color turns it into a colour through PaintRules.Resolve
        /// like any stored value.
        /// </summary>
        private const uint StockPaint = 16777216u;

        // Remember the last save file and round instance so a new round reloads even when the save
        // file name is unchanged.
        private StartOfRound loadedRound;
        private string loadedFile;
        private const string SaveKey = "UtilityDrone.PaintV1";
        /// <summary>
        /// Modules is a bit mask in which bit n marks module n as equipped, as Unequip shows.
        /// </summary>
        internal uint Body = StockPaint, Chassis = StockPaint, Modules;
        internal bool WorkshopUnlocked;
        internal int Battery;
        internal int Accessory;
        private const string WorkshopKey = "UtilityDrone.WorkshopUnlockedV1", AccessoryKey = "UtilityDrone.AccessoryV1";
        private const string UpgradesKey = "UtilityDrone.UpgradesV1";
        /// <summary>
        /// For each sender, the unscaled time before which Apply refuses another change.
        /// </summary>
        private readonly Dictionary<ulong, float> nextChange = new Dictionary<ulong, float>();

        internal void Load(Plugin plugin)
        {
            // Only the server reads the save; elsewhere, values come from Receive.
            if (!plugin.Server || !StartOfRound.Instance || !GameNetworkManager.Instance) return;
            string file = GameNetworkManager.Instance.currentSaveFileName;
            // Skips reloading within the same round and file, which lets server actions call Load
            // first at little cost.
            if (loadedRound == StartOfRound.Instance && loadedFile == file) return;

            // Defaults are set before any read, so a key that is missing or fails to load leaves
            // its default in place.
            Body = Chassis = StockPaint;
            Modules = 0;
            WorkshopUnlocked = false;
            Battery = 0;
            Accessory = 0;
            nextChange.Clear();
            UpgradeRules.SetLevels(null);
            loadedRound = StartOfRound.Instance;
            loadedFile = file;

            try
            {
                // The paint-only key is read first; the configuration key below overrides it when
                // that key is present and valid.
                uint[] saved = ES3.Load<uint[]>(SaveKey, file,
                    new[] { StockPaint, StockPaint });
                if (saved != null && saved.Length == 2 && PaintRules.Valid(saved[0]) && PaintRules.Valid(saved[1]))
                {
                    Body = saved[0];
                    Chassis = saved[1];
                }
                // If this key is missing, the default array carries the paint just loaded, so that
                // paint stands and the modules are derived from 0.
                uint[] configuration = ES3.Load<uint[]>("UtilityDrone.ConfigurationV1", file,
                    new[] { Body, Chassis, 0u });
                if (configuration != null && (configuration.Length == 3 || configuration.Length == 4) &&
                    PaintRules.Valid(configuration[0]) && PaintRules.Valid(configuration[1]))
                {
                    Body = configuration[0];
                    Chassis = configuration[1];
                    Modules = ModuleRules.FromSaved(configuration[2]);
                    // A fourth entry holds the battery. Three-entry saves keep battery 0, and an
                    // out-of-range value is ignored.
                    if (configuration.Length == 4 && configuration[3] < BatteryRules.Count)
                        Battery = (int)configuration[3];
                    // When FromSaved changes the mask, the changed loadout is written straight
                    // back so the file matches memory; a failed write is only reported.
                    if (Modules != configuration[2])
                    {
                        try { ES3.Save("UtilityDrone.ConfigurationV1",
                            new[] { Body, Chassis, Modules, (uint)Battery }, file); }
                        catch (Exception error) { plugin.Report("Unable to save migrated drone loadout", error); }
                    }
                }
            }
            catch (Exception error)
            {
                plugin.Report("Unable to load drone configuration; using defaults", error);
            }

            try
            {
                int accessory = ES3.KeyExists(AccessoryKey, file)
                    ? ES3.Load<int>(AccessoryKey, file, 0) : 0;
                // A stored accessory that is not valid falls back to 0.
                Accessory = AccessoryRules.Valid(accessory) ? accessory : 0;
            }
            catch (Exception error)
            {
                plugin.Report("Unable to load the drone accessory", error);
                Accessory = 0;
            }
            try
            {
                WorkshopUnlocked = ES3.KeyExists(WorkshopKey, file) && ES3.Load<bool>(WorkshopKey, file, false);
            }
            catch (Exception error)
            {
                plugin.Report("Unable to load the drone Workshop unlock", error);
                WorkshopUnlocked = false;
            }
            try
            {
                // A missing key passes null, the same value Load uses at the top to reset the
                // levels.
                UpgradeRules.SetLevels(ES3.KeyExists(UpgradesKey, file) ? ES3.Load<int[]>(UpgradesKey, file, new int[0]) : null);
            }
            catch (Exception error)
            {
                plugin.Report("Unable to load the drone upgrades", error);
                UpgradeRules.SetLevels(null);
            }
        }

        // Upgrade spending is server-authoritative.
        internal bool SaveUpgrades(Plugin plugin, int[] levels)
        {
            // The levels are checked before anything is loaded or written.
            if (!plugin.Server || !UpgradeRules.ValidLevels(levels)) return false;
            Load(plugin);
            // loadedFile stays null when no server Load has read a save since construction or
            // Reset.
            if (loadedFile == null) return false;
            try
            {
                ES3.Save(UpgradesKey, levels, loadedFile);
            }
            catch (Exception error)
            {
                plugin.Report("Unable to save the drone upgrades", error);
                return false;
            }
            // The in-memory levels change only after the write succeeds.
            UpgradeRules.SetLevels(levels);
            return true;
        }

        internal void UnlockWorkshop(Plugin plugin)
        {
            if (!plugin.Server) return;
            Load(plugin);
            // The unlock takes effect in memory even when the write fails or no save is loaded.
            WorkshopUnlocked = true;
            try { if (loadedFile != null) ES3.Save(WorkshopKey, true, loadedFile); }
            catch (Exception error) { plugin.Report("Unable to save the drone Workshop unlock", error); }
        }

        internal bool Apply(Plugin plugin, ulong sender, PlayerControllerB player, ulong packed,
            uint? modules = null, int? battery = null, int? accessory = null)
        {
            Load(plugin);
            // packed holds both paint values, and both must be valid.
            uint body = PaintRules.Body(packed), chassis = PaintRules.Chassis(packed);
            if (!plugin.Server || !PaintRules.Valid(body) || !PaintRules.Valid(chassis)) return false;

            // An argument left null keeps its current value, so a caller can change only the
            // paint.
            uint saveModules = modules ?? Modules;
            int saveBattery = battery ?? Battery, saveAccessory = accessory ?? Accessory;
            if (!AccessoryRules.Valid(saveAccessory)) return false;
            if (!ModuleRules.Valid(saveModules) || !BatteryRules.Valid(saveBattery) ||
                !BombRules.Spendable(saveModules, plugin.BombSpent) || !CanCustomize(plugin)) return false;
            // When ModuleRules.SwapsBattery reports a battery change, every drone must also pass
            // FullyCharged.
            if (ModuleRules.SwapsBattery(saveBattery, Battery) && !FullyCharged(plugin)) return false;

            // Never trust the client's position: the player must be within reach of the owned station
            // with nothing solid in between.
            DroneStationMarker station = DroneStation.Find();
            ShipBuildModeManager build = ShipBuildModeManager.Instance;
            // The station must exist and be owned, and the player must be alive. Neither build
            // mode nor a move of the station may be in progress.
            if (!station || !player || player.isPlayerDead || !DroneStation.IsOwned || (build && build.InBuildMode) ||
                DroneStation.IsBeingMoved(station.GetComponent<PlaceableShipObject>())) return false;
            // Measures from 1.5 units above the player's position to the nearest point of the
            // station's box. For example, a gap of 3.3 is refused and 3.2 passes.
            Vector3 anchor = player.transform.position + Vector3.up * 1.5f;
            Vector3 gap = station.GetComponent<BoxCollider>().ClosestPoint(anchor) - anchor;
            if (gap.magnitude > 3.25f) return false;
            int wall = LayerMask.GetMask("Room", "Colliders", "Default", "PlaceableShipObjects");
            // The ray is skipped when the anchor already touches the box. The extra .01 lets the
            // ray reach the surface, and hits on the station or its children do not count as
            // blocking.
            if (gap.sqrMagnitude > .0001f && Physics.Raycast(anchor, gap.normalized, out RaycastHit hit,
                gap.magnitude + .01f, wall, QueryTriggerInteraction.Ignore) &&
                hit.collider.transform != station.transform && !hit.collider.transform.IsChildOf(station.transform)) return false;

            // A second request from the same sender within .4 seconds is refused. The time is
            // stamped before the no-change check, so identical repeats count too.
            if (nextChange.TryGetValue(sender, out float wait) && Time.unscaledTime < wait) return false;
            nextChange[sender] = Time.unscaledTime + .4f;
            // A request that changes nothing succeeds without writing.
            if (Body == body && Chassis == chassis && Modules == saveModules && Battery == saveBattery &&
                Accessory == saveAccessory) return true;

            // Persist the accessory first while keeping the equipment save compatible.
            if (Accessory != saveAccessory)
            {
                try
                {
                    // If this write fails nothing else is saved. If only the accessory changed,
                    // the check below returns before the configuration is written.
                    ES3.Save(AccessoryKey, saveAccessory, loadedFile);
                    Accessory = saveAccessory;
                }
                catch (Exception error)
                {
                    plugin.Report("Unable to save the drone accessory", error);
                    return false;
                }
                if (Body == body && Chassis == chassis && Modules == saveModules && Battery == saveBattery) return true;
            }
            try
            {
                // The fields change only after this write succeeds. If it fails, an accessory
                // saved just above stays saved.
                ES3.Save("UtilityDrone.ConfigurationV1", new[] { body, chassis, saveModules, (uint)saveBattery }, loadedFile);
                Body = body; Chassis = chassis; Modules = saveModules; Battery = saveBattery;
                return true;
            }
            catch (Exception error)
            {
                plugin.Report("Unable to save drone configuration", error);
                return false;
            }
        }

        // Server-side: relock the Workshop and clear the installed modules, optionally keeping upgrades.
        internal void ResetPurchases(Plugin plugin, bool keepUpgrades = false)
        {
            if (!plugin.Server) return;
            Load(plugin);
            // Paint, battery and accessory are kept; only the unlock, the modules and, unless
            // kept, the upgrades are reset.
            WorkshopUnlocked = false;
            Modules = 0;
            if (!keepUpgrades) UpgradeRules.SetLevels(null);
            try
            {
                // Without a loaded save the reset stays in memory only.
                if (loadedFile == null) return;
                ES3.Save(WorkshopKey, false, loadedFile);
                // Writes the current levels, which are either the kept ones or the cleared ones.
                ES3.Save(UpgradesKey, UpgradeRules.Levels, loadedFile);
                ES3.Save("UtilityDrone.ConfigurationV1", new[] { Body, Chassis, Modules, (uint)Battery }, loadedFile);
            }
            catch (Exception error)
            {
                plugin.Report("Unable to lock the drone Workshop", error);
            }
        }

        internal void Unequip(Plugin plugin, int mode)
        {
            // Unequipping a module that is not installed does nothing; this path does not call
            // Load.
            if (!plugin.Server || !ModuleRules.Has(Modules, mode)) return;
            // For example, mode 2 clears bit value 4, so mask 7 becomes 3.
            Modules &= ~(1u << mode);
            try
            {
                if (loadedFile != null)
                    ES3.Save("UtilityDrone.ConfigurationV1", new[] { Body, Chassis, Modules, (uint)Battery }, loadedFile);
            }
            catch (Exception error)
            {
                plugin.Report("Unable to save drone loadout", error);
            }
        }

        // Drop modules that are disabled or beyond the current capacity.
        internal bool RemoveDisabled(Plugin plugin)
        {
            if (!plugin.Server) return false;
            Load(plugin);
            uint before = Modules;
            // The first pass removes modules that are equipped but disabled, and each Unequip
            // saves the configuration.
            for (int mode = 0; mode < ModuleRules.CatalogSize; mode++)
                if (ModuleRules.Has(Modules, mode) && !ModuleRules.Enabled(mode)) Unequip(plugin, mode);
            // Trim gives the mask cut down to Capacity, and the second pass removes every equipped
            // module missing from it.
            uint shown = ModuleRules.Trim(Modules, ModuleRules.Capacity);
            for (int mode = 0; mode < ModuleRules.CatalogSize; mode++) if (ModuleRules.Has(Modules, mode) && !ModuleRules.Has(shown, mode)) Unequip(plugin, mode);
            return Modules != before;
        }

        internal static bool FullyCharged(Plugin plugin)
        {
            // All returns true on an empty fleet.
            return plugin.Fleet.Values.All(drone => ModuleRules.CanRefit(drone.Charge));
        }

        internal static bool CanCustomize(Plugin plugin)
        {
            // Needs docking to be available and exactly one drone, and that drone must be in a
            // customizable state.
            if (!plugin.Docking.Available || plugin.Fleet.Count != 1) return false;
            foreach (DroneState drone in plugin.Fleet.Values)
                if (!ModuleRules.Customizable(drone.Docked, drone.Deployed, drone.Returning)) return false;
            return true;
        }

        internal void Receive(uint body, uint chassis, uint modules, int battery, bool workshop, int accessory)
        {
            // All or nothing: one invalid value leaves every field unchanged. Upgrade levels and
            // the loaded save are not touched here.
            if (PaintRules.Valid(body) && PaintRules.Valid(chassis) && ModuleRules.Valid(modules) &&
                BatteryRules.Valid(battery) && AccessoryRules.Valid(accessory))
            {
                Body = body;
                Chassis = chassis;
                Modules = modules;
                Battery = battery;
                WorkshopUnlocked = workshop;
                Accessory = accessory;
            }
        }

        internal bool WorkshopOpen => WorkshopRules.Open(WorkshopUnlocked, WorkshopRules.Price);

        /// <summary>
        /// Also forgets the loaded round and file, so the next server Load rereads the save even
        /// within the same round.
        /// </summary>
        internal void Reset()
        {
            Modules = 0;
            WorkshopUnlocked = false;
            Battery = 0;
            Body = Chassis = StockPaint;
            Accessory = 0;
            UpgradeRules.SetLevels(null);
            loadedRound = null;
            loadedFile = null;
            nextChange.Clear();
        }

        internal static Color Color(uint rgb, bool body)
        {
            rgb = PaintRules.Resolve(rgb, body);
            // Only the low 24 bits are used. For example, 0x336699 gives .2, .4 and .6.
            return new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
        }
    }
}

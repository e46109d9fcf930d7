/*
 * Checks that plugin loading and the host session started cleanly. The plugin and LethalLib must
 * be loaded, the config file must hold its sections, and the station, maintenance item and drone
 * item must be in LethalLib's lists. Every Harmony patch class in the assembly must be applied,
 * the drone runner must exist, and the three named message handlers must be registered.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine.StandIn;
using Xunit;

namespace UtilityDrone.Tests;

public class StartTests
{
    [Fact]
    public void LoaderAwakeAndHostSessionBringTheDroneOnline()
    {
        Assert.NotNull(Host.Player);
        Assert.Equal(0, Host.StartExceptions);
        Assert.IsType<Plugin>(Chainloader.PluginInfos[Plugin.Id].Instance);
        Assert.True(Chainloader.PluginInfos.ContainsKey("evaisa.lethallib"));

        var config = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg"));
        foreach (var section in new[] { "[Drone]", "[Modules]", "[Battery]", "[Display]", "[Controls]" })
            Assert.Contains(section, config);

        var station = Unlockables.registeredUnlockables.Single(u => u.unlockable.unlockableName == DroneStation.UnlockableName);
        // The station is listed as a ship upgrade costing 500.
        Assert.Equal((500, StoreType.ShipUpgrade), (station.price, station.StoreType));
        Assert.Equal(MaintenanceRules.Price, Items.shopItems.Single(i => i.item.itemName == MaintenanceRules.ItemName).price);
        Assert.Contains(Items.plainItems, i => i.item.itemName == "Utility drone");
        Assert.Contains(LethalLib.Modules.NetworkPrefabs.prefabs, p => p.name == "fenvalio.utilitydrone.DroneStation.v2");

        // Gathers the declaring types of every applied prefix, postfix, transpiler and finalizer,
        // so each class carrying a HarmonyPatch attribute must have at least one applied patch.
        var patched = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers))
            .Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        var patchClasses = typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Any());
        Assert.All(patchClasses, t => Assert.Contains(t, patched));
        Assert.True(DroneRunner.Current);

        var messaging = NetworkManager.Singleton.CustomMessagingManager;
        // The three channels share one name pattern and differ only in the middle word.
        foreach (var channel in new[] { "request", "fleet", "event" })
            Assert.True(messaging.HasNamedMessageHandler($"fenvalio.utilitydrone.{channel}.v1"));
    }
}

/*
 * Drives the station's in-world console and battery bar each time their update methods are called.
 * It also hooks game startup: station copies get their unlockable index, the prefab is configured
 * once the terminal wakes, and the store price is applied when the terminal starts.
 */
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UtilityDrone;

public sealed class DroneStationMarker : MonoBehaviour
{
    [SerializeField] internal InteractTrigger ConsoleTrigger;
    bool consoleBound;
    [SerializeField] internal Renderer ChargeMeter;
    [SerializeField] internal Vector3 MeterPosition;
    [SerializeField] internal float MeterRight;
    float nextMeterUpdate;

    internal void UpdateConsole(Plugin plugin)
    {
        if (!ConsoleTrigger) return;
        // The listener is added once per instance; without this flag, every update would stack
        // another handler.
        if (!consoleBound)
        {
            ConsoleTrigger.onInteract.AddListener(local => plugin.DockUI.Open(this, local));
            consoleBound = true;
        }
        PlayerControllerB local = plugin.Local;
        if (local) ConsoleTrigger.hoverIcon = local.grabItemIcon;
        ConsoleTrigger.interactable = plugin.DockUI.CanOpen(this, local);
    }

    internal void UpdateBatteryMeter(float charge)
    {
        // Runs at most once per second of unscaled time.
        if (!ChargeMeter || Time.unscaledTime < nextMeterUpdate) return;
        nextMeterUpdate = Time.unscaledTime + 1f;
        float fraction = Rules.MeterFraction(charge);
        ChargeMeter.enabled = fraction > 0f;
        // The bar's width follows the fraction, and the bar shifts right by (1 - fraction) *
        // MeterRight; at .25 with a MeterRight of .4 it moves .3.
        ChargeMeter.transform.localScale = new Vector3(fraction, 1f, 1f);
        ChargeMeter.transform.localPosition = MeterPosition + Vector3.right * ((1f - fraction) * MeterRight);
    }
}

[HarmonyPatch(typeof(AutoParentToShip), "Awake")]
internal static class DroneStationAwakePatch
{
    [HarmonyPrefix]
    static void Prefix(AutoParentToShip __instance)
    {
        // Runs before AutoParentToShip.Awake and binds the IDs without registering the copy.
        if (__instance.GetComponent<DroneStationMarker>() is { } marker && marker)
            DroneStation.BindReplica(marker, false);
    }
}

[HarmonyPatch(typeof(Terminal), "Awake")]
internal static class DroneStationConfigurePatch { [HarmonyPostfix] [HarmonyPriority(Priority.Last)] static void Postfix() => DroneStation.Configure(); }

[HarmonyPatch(typeof(Terminal), "Start")]
internal static class DroneStorePricePatch { [HarmonyPostfix] static void Postfix() => DroneItem.ApplyPrice(Plugin.Instance.StorePrice, true); }

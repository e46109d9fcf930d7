/*
 * Holds the ship's drone body colour, chassis colour and module mask. On the server, Load reads
 * them from the current save file once per round instance and file name. Apply checks a player's
 * request for range, line of sight and a per-sender cooldown before saving it. Receive accepts
 * values that pass validation without those checks, and Reset forgets the cache so that the next
 * Load rereads the file.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
namespace UtilityDrone;
internal sealed class DroneAppearance
{
    const string SaveKey = "UtilityDrone.PaintV1";
    internal uint Body = 16777216u;
    internal uint Chassis = 16777216u;
    internal uint Modules;
    /// <summary>
    /// Per-sender time before which further Apply requests are rejected.
    /// </summary>
    private readonly Dictionary<ulong, float> nextChange = new();
    private StartOfRound loadedRound;
    private string loadedFile;
    internal void Load(Plugin plugin)
    {
        if (!plugin.Server || !StartOfRound.Instance || !GameNetworkManager.Instance) return;
        string file = GameNetworkManager.Instance.currentSaveFileName;
        // Skips reloading while both the round instance and the save file name match the last
        // load.
        if (loadedRound == StartOfRound.Instance && loadedFile == file) return;
        // Defaults are restored first, so a missing or invalid key leaves defaults rather than
        // values from an earlier file.
        Body = Chassis = 16777216u; Modules = 0;
        nextChange.Clear();
        loadedRound = StartOfRound.Instance; loadedFile = file;
        try
        {
            // The older two-colour key is read first, and its values become the defaults for the
            // three-value key, so a file with only the older key keeps its colours with no
            // modules.
            uint[] paint = ES3.Load(SaveKey, file, new[] { 16777216u, 16777216u });
            if (paint != null && paint.Length == 2 && PaintRules.Valid(paint[0]) && PaintRules.Valid(paint[1]))
            {
                Body = paint[0]; Chassis = paint[1];
            }
            uint[] configuration = ES3.Load("UtilityDrone.ConfigurationV1", file,
                new[] { Body, Chassis, 0u });
            if (configuration != null && configuration.Length == 3 &&
                PaintRules.Valid(configuration[0]) && PaintRules.Valid(configuration[1]) &&
                ModuleRules.Valid(configuration[2]))
            { Body = configuration[0]; Chassis = configuration[1]; Modules = configuration[2]; }
        }
        catch (System.Exception exception) { plugin.Report("Unable to load drone configuration; using defaults", exception); }
    }
    internal bool Apply(Plugin plugin, ulong sender, PlayerControllerB player, ulong packed, uint? modules = null)
    {
        Load(plugin);
        uint body = PaintRules.Body(packed), chassis = PaintRules.Chassis(packed);
        uint selected = modules ?? Modules;
        if (!plugin.Server || !PaintRules.Valid(body) || !PaintRules.Valid(chassis) ||
            !ModuleRules.Valid(selected) || !CanCustomize(plugin)) return false;
        DroneStationMarker station = DroneStation.Find();
        ShipBuildModeManager build = ShipBuildModeManager.Instance;
        if (!station || !player || player.isPlayerDead || !DroneStation.IsOwned ||
            (build && build.InBuildMode) ||
            DroneStation.IsBeingMoved(station.GetComponent<PlaceableShipObject>())) return false;
        // Reach is measured from 1.5 units above the player's position to the nearest point of the
        // station collider, with a limit of 3.25 units.
        Vector3 from = player.transform.position + Vector3.up * 1.5f;
        Vector3 nearest = station.GetComponent<BoxCollider>().ClosestPoint(from);
        Vector3 path = nearest - from;
        if (path.magnitude > 3.25f) return false;
        int mask = LayerMask.GetMask("Room", "Colliders", "Default", "PlaceableShipObjects");
        // A zero-length path means the point is inside the collider, so no raycast is made;
        // otherwise a hit on anything other than the station or its children blocks the request.
        if (path.sqrMagnitude > .0001f &&
            Physics.Raycast(from, path.normalized, out RaycastHit hit, path.magnitude + .01f,
                            mask, QueryTriggerInteraction.Ignore) &&
            hit.collider.transform != station.transform && !hit.collider.transform.IsChildOf(station.transform))
            return false;
        if (nextChange.TryGetValue(sender, out float next) && Time.unscaledTime < next) return false;
        // The cooldown is stamped before the unchanged-values shortcut, so even a request that
        // changes nothing counts toward it.
        nextChange[sender] = Time.unscaledTime + .4f;
        if (Body == body && Chassis == chassis && Modules == selected) return true;
        try
        {
            // Fields change only after the save succeeds, so a failed write leaves memory matching
            // the file.
            ES3.Save("UtilityDrone.ConfigurationV1", new[] { body, chassis, selected }, loadedFile);
            Body = body; Chassis = chassis; Modules = selected; return true;
        }
        catch (System.Exception exception) { plugin.Report("Unable to save drone configuration", exception); return false; }
    }
    internal static bool CanCustomize(Plugin plugin)
    {
        // Requires an available dock and exactly one drone, and that drone must pass
        // ModuleRules.Customizable.
        if (!plugin.Docking.Available || plugin.Fleet.Count != 1) return false;
        foreach (DroneState state in plugin.Fleet.Values)
            if (!ModuleRules.Customizable(state.Docked, state.Deployed, state.Returning)) return false;
        return true;
    }
    internal void Receive(uint body, uint chassis, uint modules)
    {
        if (PaintRules.Valid(body) && PaintRules.Valid(chassis) && ModuleRules.Valid(modules))
        { Body = body; Chassis = chassis; Modules = modules; }
    }
    internal void Reset()
    {
        Modules = 0;
        Body = Chassis = 16777216u; loadedRound = null; loadedFile = null;
        nextChange.Clear();
    }
    internal static Color Color(uint rgb, bool body)
    {
        rgb = PaintRules.Resolve(rgb, body);
        // For example, 0x123456 becomes roughly (0.071, 0.204, 0.337).
        return new(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);
    }
}

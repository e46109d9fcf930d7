using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

namespace UtilityDrone {
  // Links to the Devious Traps plugin's turrets so the trap hacker can work on them. They have no list of
  // their own, so this finds them by their types; a type missing from the installed version is skipped.
  internal static class DeviousTraps {
    /// <summary>
    /// Key looked up in BepInEx's Chainloader.PluginInfos, so it has to match the plugin's GUID
    /// exactly.
    /// </summary>
    const string PluginId = "DeviousTraps";

    // type names in the plugin's assembly and the names shown for them
    static readonly (string type, string name)[] Known = {
      ("DeviousTraps.src.FlameTurret", "FLAME TURRET"), ("DeviousTraps.src.MortarTurret", "MORTAR"),
      ("DeviousTraps.src.PlasmaTurret", "PLASMA TURRET"), ("DeviousTraps.src.SawTurret", "SAW TURRET"),
      ("DeviousTraps.src.LRADTurret", "SOUND CANNON"),
    };
    static Dictionary<Type, string> types;

    /// <summary>
    /// Filled once on first use and then kept. If the plugin is absent, not loaded yet, or the
    /// lookup throws, the empty or partial map stays and is never retried.
    /// </summary>
    static Dictionary<Type, string> Types {
      get {
        if (types != null)
          return types;
        types = new Dictionary<Type, string>();
        try {
          // Unity's bool conversion also rejects a destroyed plugin instance.
          if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(PluginId, out var info) ||
              !info.Instance)
            return types;
          var assembly = info.Instance.GetType().Assembly;
          foreach (var (name, display) in Known) {
            var type = assembly.GetType(name);
            // Only NetworkBehaviour types go in, because Is and Name are asked about
            // NetworkBehaviour components.
            if (type != null && typeof(NetworkBehaviour).IsAssignableFrom(type))
              types[type] = display;
          }
          Plugin.Instance.Info($"Trap hacker: Devious Traps found, {types.Count} trap types can be hacked.");
        } catch (Exception ex) {
          Plugin.Instance.Report("Devious Traps link failed", ex);
        }
        return types;
      }
    }

    internal static bool Is(NetworkBehaviour trap) {
      // Matches the exact runtime type, so a subclass of a listed turret is not recognised.
      return trap && Types.ContainsKey(trap.GetType());
    }

    internal static string Name(NetworkBehaviour trap) {
      return trap && Types.TryGetValue(trap.GetType(), out var n) ? n : null;
    }

    // Each trap's renderers are looked up once and kept; entries whose trap is gone are dropped once the
    // cache grows past 128.
    static readonly List<NetworkBehaviour> dead = new List<NetworkBehaviour>();
    static readonly Dictionary<NetworkBehaviour, Renderer[]> renderers = new Dictionary<NetworkBehaviour, Renderer[]>();

    // renderers on the map radar layer are left out of the box
    static int radarLayer = -2;

    internal static Bounds Box(NetworkBehaviour trap) {
      if (!renderers.TryGetValue(trap, out var all)) {
        // Pruning runs only when a new trap is added while the cache holds more than 128 entries.
        // Destroyed objects test false but stay as keys until then. Keys are gathered into dead
        // first because a dictionary can't be changed while it is enumerated.
        if (renderers.Count > 128) {
          dead.Clear();
          foreach (var key in renderers.Keys) {
            if (!key)
              dead.Add(key);
          }
          foreach (var key in dead)
            renderers.Remove(key);
        }
        // Inactive children are included in the kept list and filtered on every call below, so a
        // part switched on later still counts.
        renderers[trap] = all = trap.GetComponentsInChildren<Renderer>(true);
      }
      // -2 means not looked up yet. NameToLayer returns -1 for an unknown layer, so the lookup
      // happens only once either way.
      if (radarLayer == -2)
        radarLayer = LayerMask.NameToLayer("MapRadar");
      var found = false;
      var box = new Bounds(trap.transform.position, Vector3.zero);
      foreach (var r in all) {
        // particles, lines and trails don't count toward the trap's own shape
        if (!r || !r.enabled || !r.gameObject.activeInHierarchy || r.gameObject.layer == radarLayer ||
            r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer)
          continue;
        if (found)
          box.Encapsulate(r.bounds);
        else {
          // The first visible renderer replaces the start box outright, so the trap's pivot isn't
          // forced into the bounds.
          box = r.bounds;
          found = true;
        }
      }
      if (!found) // nothing visible: a one-metre box just above the trap
        box = new Bounds(trap.transform.position + Vector3.up * 0.5f, Vector3.one);
      return box;
    }

    /// <summary>
    /// Recomputes the whole box on each call.
    /// </summary>
    internal static Vector3 Centre(NetworkBehaviour trap) {
      return Box(trap).center;
    }
  }
}

/*
 * Two independent helpers. DroneVanish keeps a static map from each hidden item to the renderers
 * and lights it switched off, so a later Show restores only those, and Sweep drops entries whose
 * items have been destroyed. DroneVoiceOutput fills each audio buffer from its current Reader, or
 * with zeros when none is set.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace UtilityDrone;

// Hides an item's renderers and lights, remembering which ones were switched
// off so that Show turns back on only those.
internal static class DroneVanish {
  /// <summary>
  /// The arrays are captured once, inactive children included; the Off sets hold only components
  /// that were enabled when Hide ran.
  /// </summary>
  sealed class Hidden {
    public Renderer[] Renderers = System.Array.Empty<Renderer>();
    public Light[] Lights = System.Array.Empty<Light>();
    public readonly HashSet<Renderer> OffRenderers = new();
    public readonly HashSet<Light> OffLights = new();
  }

  static readonly Dictionary<GrabbableObject, Hidden> hidden = new();

  internal static bool IsHidden(GrabbableObject item) {
    return item && hidden.ContainsKey(item);
  }

  internal static void Hide(GrabbableObject item) {
    if (!item) return;
    // Components are gathered only on the first Hide. A repeated Hide reuses them and also
    // switches off anything re-enabled since.
    if (!hidden.TryGetValue(item, out var r))
      hidden[item] = r = new Hidden {
        Renderers = item.GetComponentsInChildren<Renderer>(true),
        Lights = item.GetComponentsInChildren<Light>(true)
      };
    foreach (var renderer in r.Renderers)
      if (renderer && renderer.enabled) { renderer.enabled = false; r.OffRenderers.Add(renderer); }
    foreach (var light in r.Lights)
      if (light && light.enabled) { light.enabled = false; r.OffLights.Add(light); }
  }

  internal static void Show(GrabbableObject item) {
    // The entry is removed before re-enabling, so the next Hide captures the item's components
    // afresh.
    if (!item || !hidden.TryGetValue(item, out var r)) return;
    hidden.Remove(item);
    foreach (var renderer in r.OffRenderers)
      if (renderer) renderer.enabled = true;
    foreach (var light in r.OffLights)
      if (light) light.enabled = true;
  }

  /// <summary>
  /// Destroyed keys are collected first because removing from the dictionary while enumerating it
  /// throws. The list is allocated only if a dead key is found.
  /// </summary>
  internal static void Sweep() {
    if (hidden.Count == 0) return;
    List<GrabbableObject> gone = null;
    foreach (var item in hidden.Keys)
      if (!item) (gone ??= new List<GrabbableObject>()).Add(item);
    if (gone != null) foreach (var item in gone) hidden.Remove(item);
  }
}

// The drone's voice output: audio samples are pulled from the assigned
// speaker's reader; silence is written while none is set.
internal sealed class DroneVoiceOutput : MonoBehaviour {
  internal DroneVoiceSpeaker Reader;

  void OnAudioFilterRead(float[] data, int channels) {
    // OnAudioFilterRead runs on Unity's audio thread. A single volatile read keeps the null check
    // and the call on the same object.
    var reader = System.Threading.Volatile.Read(ref Reader);
    if (reader != null) reader.Read(data, channels);
    else System.Array.Clear(data, 0, data.Length);
  }
}

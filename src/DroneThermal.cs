/*
 * Lazily builds a small scanner housing from primitives under the drone marker and switches it on
 * or off with the module's installed state. For keeps one instance per marker in
 * marker.ThermalModule. Show and Tick both go through EnsureReady, which builds the model on first
 * use and, after a failed build, waits five seconds of unscaled time before trying again. All
 * parts share one root, so activating or destroying that root covers the whole model.
 */
using System;
using UnityEngine;

namespace UtilityDrone;

// Thermal scanner module model: a small sensor housing mounted on the drone,
// shown while the module is installed. The perception itself is handled by
// ThermalVision.
internal sealed class DroneThermal {
  private readonly DroneMarker marker;
  private GameObject model;
  private float nextBuild;

  DroneThermal(DroneMarker marker) {
    this.marker = marker;
  }

  internal static DroneThermal For(DroneMarker marker) {
    // The constructor is private, so this is the only way to get an instance, and it always
    // returns the one cached on the marker.
    return marker.ThermalModule ?? (marker.ThermalModule = new DroneThermal(marker));
  }

  /// <summary>
  /// _BaseColor is always set. Smoothness and metallic are set only when the shader exposes those
  /// properties.
  /// </summary>
  static Material Lit(Shader shader, Color color, float smoothness, float metallic) {
    var material = new Material(shader);
    material.SetColor("_BaseColor", color);
    if (material.HasProperty("_Smoothness"))
      material.SetFloat("_Smoothness", smoothness);
    if (material.HasProperty("_Metallic"))
      material.SetFloat("_Metallic", metallic);
    return material;
  }

  bool EnsureReady() {
    if (model) return true;
    // nextBuild is set before the attempt starts. If a build fails at t=12, nothing is retried
    // before t=17.
    if (Time.unscaledTime < nextBuild) return false;
    nextBuild = Time.unscaledTime + 5f;
    try {
      model = new GameObject("Thermal scanner module");
      model.layer = marker.gameObject.layer;
      // Passing false keeps the root's local identity transform, so every part offset below is
      // relative to the marker's origin.
      model.transform.SetParent(marker.transform, false);
      // A missing shader throws here so that the catch block discards the half-built root.
      var lit = Shader.Find("HDRP/Lit") ?? throw new InvalidOperationException("Missing HDRP/Lit shader.");
      var unlit = Shader.Find("HDRP/Unlit") ?? throw new InvalidOperationException("Missing HDRP/Unlit shader.");
      var body = Lit(lit, new Color(0.11f, 0.115f, 0.12f), 0.4f, 0.2f);
      var dark = Lit(lit, new Color(0.025f, 0.025f, 0.028f), 0.5f, 0f);
      var metal = Lit(lit, new Color(0.5f, 0.52f, 0.52f), 0.55f, 0.8f);
      var accent = Lit(lit, new Color(1f, 0.48f, 0.06f), 0.35f, 0f);
      var glass = Lit(lit, new Color(0.12f, 0.09f, 0.16f), 0.95f, 0.7f);
      // Flat emissive power indicator.
      var power = new Material(unlit);
      power.SetColor("_UnlitColor", new Color(1f, 0.30f, 0.05f));
      var root = model.transform;
      var along = Quaternion.Euler(90f, 0f, 0f);
      DroneHealBeam.Part(PrimitiveType.Cube, root, "Thermal scanner bracket",
          new Vector3(ThermalRules.BracketX, ThermalRules.PodY, ThermalRules.PodZ), new Vector3(0.028f, 0.12f, 0.14f), metal);
      DroneHealBeam.Part(PrimitiveType.Cube, root, "Thermal scanner housing",
          new Vector3(ThermalRules.PodX, ThermalRules.PodY, ThermalRules.PodZ), new Vector3(ThermalRules.PodWidth, ThermalRules.PodHeight, ThermalRules.PodLength), body);
      // Cooling fins along the top of the housing.
      for (var i = 0; i < ThermalRules.Fins; i++) {
        // The fins use a fixed step of 0.112/3 ≈ 0.0373: i=0 gives -0.046, i=1 about -0.0087, and
        // i=2 about 0.0287.
        var dz = -0.046f + i * (0.112f / 3f);
        DroneHealBeam.Part(PrimitiveType.Cube, root, "Thermal scanner fin",
            new Vector3(ThermalRules.PodX, ThermalRules.PodY + ThermalRules.PodHeight / 2f + 0.006f, dz),
            new Vector3(0.085f * 0.75f, 0.012f, 0.006f), body);
      }
      DroneHealBeam.Part(PrimitiveType.Cube, root, "Thermal scanner stripe",
          new Vector3(-0.4865f, ThermalRules.PodY + 0.017f, ThermalRules.PodZ),
          new Vector3(0.002f, 0.012f, ThermalRules.PodLength * 0.8f), accent);
      // The along rotation turns the cylinder's Y axis onto Z, so the bezel and lens face forward
      // from the front of the housing. The lens sits slightly further out, so it stays in front of
      // the bezel.
      DroneHealBeam.Part(PrimitiveType.Cylinder, root, "Thermal scanner bezel",
          new Vector3(ThermalRules.PodX, ThermalRules.PodY, ThermalRules.PodZ + ThermalRules.PodLength / 2f + 0.008f),
          new Vector3(0.064f, 0.008f, 0.064f), dark).transform.localRotation = along;
      DroneHealBeam.Part(PrimitiveType.Cylinder, root, "Thermal scanner lens",
          new Vector3(ThermalRules.PodX, ThermalRules.PodY, ThermalRules.PodZ + ThermalRules.PodLength / 2f + 0.0165f),
          new Vector3(0.048f, 0.001f, 0.048f), glass).transform.localRotation = along;
      // The lamp is centred a quarter of the pod width off the pod's X centre. Its Y and Z values
      // are fixed.
      var lampX = ThermalRules.PodX + ThermalRules.PodWidth / 4f;
      DroneHealBeam.Part(PrimitiveType.Cube, root, "Thermal scanner lamp",
          new Vector3(lampX, 0.1845f, -0.0604f),
          new Vector3(0.010f, 0.004f, 0.010f), power);
      marker.AddPaint(model, null, body);
      return true;
    } catch (Exception exception) {
      // The partial model is destroyed and cleared, so the next attempt starts from scratch and
      // model no longer reports as ready.
      if (model) UnityEngine.Object.Destroy(model);
      model = null;
      Plugin.Instance.Report("Thermal scanner module model failed", exception);
      return false;
    }
  }

  internal void Show(bool installed) {
    // Unlike Tick, Show builds the model even when installed is false.
    if (EnsureReady()) model.SetActive(installed);
  }

  // Per-frame update: nothing to build while the module is absent, and the
  // model is hidden as soon as the module is removed.
  internal void Tick(bool installed) {
    if (!installed && !model) return;
    // While a failed build is in its wait period, EnsureReady returns false and the model stays
    // absent until the next attempt succeeds.
    if (EnsureReady()) model.SetActive(installed);
  }
}

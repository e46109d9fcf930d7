/*
 * Builds the pinger module's model from primitive parts, parented to the marker, and switches it
 * on or off as the module is installed or removed. The model is built lazily by EnsureReady on the
 * first Show or Tick that needs it. A failed build is retried no more than once every five
 * seconds. Show and Tick only toggle the active state of that one shared model.
 */
using UnityEngine;

namespace UtilityDrone;

// A dark housing on a bracket with an orange stripe and a cyan emitter on its
// end, and a thin mast with a glowing tip standing on top.
sealed class DronePinger
{
    internal const int Mode = ModuleRules.PingMode;
    readonly DroneMarker marker;
    GameObject model;
    float nextBuild;

    DronePinger(DroneMarker marker) { this.marker = marker; }

    /// <summary>
    /// Reuses the instance stored on the marker, creating and storing it on the first call, so each
    /// marker has at most one pinger.
    /// </summary>
    internal static DronePinger For(DroneMarker marker) =>
        marker.PingModule ??= new DronePinger(marker);

    /// <summary>
    /// Smoothness and metallic are set only when the shader has those properties, so another shader
    /// still gets its base colour.
    /// </summary>
    static Material Lit(Shader shader, Color color, float smoothness, float metallic)
    {
        var m = new Material(shader);
        m.SetColor("_BaseColor", color);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
        return m;
    }

    bool EnsureReady()
    {
        if (model) return true;
        // A failed build leaves model null, and this gate keeps it from being retried every frame;
        // unscaled time keeps the retry going while the game is paused.
        if (Time.unscaledTime < nextBuild) return false;
        nextBuild = Time.unscaledTime + 5f;
        try
        {
            model = new GameObject("Pinger module");
            model.layer = marker.gameObject.layer;
            model.transform.SetParent(marker.transform, false);
            // Shader.Find returns null for a missing shader, and throwing here sends the build to
            // the catch below.
            var lit = Shader.Find("HDRP/Lit") ?? throw new System.InvalidOperationException("Missing HDRP/Lit shader.");
            var unlit = Shader.Find("HDRP/Unlit") ?? throw new System.InvalidOperationException("Missing HDRP/Unlit shader.");
            var dark = Lit(lit, new(0.11f, 0.115f, 0.12f), 0.4f, 0.2f);
            var gaugeFace = Lit(lit, new(0.025f, 0.025f, 0.028f), 0.5f, 0f); // inset windows
            var metal = Lit(lit, new(0.5f, 0.52f, 0.52f), 0.55f, 0.8f);
            var strobe = Lit(lit, new(1f, 0.48f, 0.06f), 0.35f, 0f);
            var emit = new Material(unlit);
            emit.SetColor("_UnlitColor", new Color(PingRules.Red, PingRules.Green, PingRules.Blue)); // cyan head

            var b = model.transform;
            // A 90° turn about X points a cylinder's axis along Z, so the bezel and emitter discs
            // face out from the housing's end.
            var up = Quaternion.Euler(90f, 0f, 0f);
            DroneHealBeam.Part(PrimitiveType.Cube, b, "Pinger bracket", new(PingRules.BracketX, PingRules.PodY, PingRules.PodZ), new(0.028f, 0.11f, 0.12f), metal);
            // The main housing.
            DroneHealBeam.Part(PrimitiveType.Cube, b, "Pinger housing", new(PingRules.PodX, PingRules.PodY, PingRules.PodZ), new(PingRules.PodWidth, PingRules.PodHeight, PingRules.PodLength), dark);
            // A stripe down the outward face.
            DroneHealBeam.Part(PrimitiveType.Cube, b, "Pinger stripe", new(-0.484f, PingRules.PodY, PingRules.PodZ), new(0.002f, 0.012f, 0.104f), strobe);
            // The bezel cased over the emitter on the housing's end.
            DroneHealBeam.Part(PrimitiveType.Cylinder, b, "Pinger bezel", new(PingRules.PodX, PingRules.PodY, 0.081f), new(0.05f, 0.006f, 0.05f), gaugeFace).transform.localRotation = up;
            var emitGo = DroneHealBeam.Part(PrimitiveType.Cylinder, b, "Pinger emitter", new(PingRules.PodX, PingRules.PodY, 0.0875f), new(0.034f, 0.001f, 0.034f), emit);
            emitGo.transform.localRotation = up;
            // The mast on top of the housing, with its base and glowing tip.
            var top = 0.165f;
            // A Unity cylinder is two units tall at scale 1, so the 0.08 Y scale makes the mast
            // span from top to top+0.16, just above the base's 0.016-high disc.
            DroneHealBeam.Part(PrimitiveType.Cylinder, b, "Pinger mast base", new(PingRules.PodX, top + 0.008f, -0.029f), new(0.024f, 0.008f, 0.024f), gaugeFace);
            DroneHealBeam.Part(PrimitiveType.Cylinder, b, "Pinger mast", new(PingRules.PodX, top + 0.08f, -0.029f), new(0.007f, 0.08f, 0.007f), metal);
            DroneHealBeam.Part(PrimitiveType.Sphere, b, "Pinger mast tip", new(PingRules.PodX, top + PingRules.MastHeight, -0.029f), new(0.018f, 0.018f, 0.018f), emit);

            marker.AddPaint(model, null, dark);
            return true;
        }
        catch (System.Exception e)
        {
            // The partial model is thrown away, so the next attempt rebuilds every part from
            // scratch.
            if (model) Object.Destroy(model);
            model = null;
            Plugin.Instance.Report("Pinger module model failed", e);
            return false;
        }
    }

    internal void Show(bool installed)
    {
        // Unlike Tick, this builds the model even when hiding it.
        if (!EnsureReady()) return;
        model.SetActive(installed);
    }

    internal void Tick(bool installed)
    {
        // While uninstalled and not yet built, Tick skips building, so a pinger that is never
        // installed never builds its model.
        if (!installed && !model) return;
        if (!EnsureReady()) return;
        model.SetActive(installed);
    }
}

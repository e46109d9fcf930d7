/*
 * Builds and drives the beacon module model mounted on a drone marker, and draws on-screen markers
 * for world positions. A DroneBeacon is made once per marker through For and builds its model
 * lazily in EnsureReady. Show and Tick then toggle the model, point light and dome material,
 * touching Unity state only where it has changed. A failed build is torn down and retried no
 * sooner than five seconds later. BeaconMarkers keeps no state except a cached label style, and
 * draws a shadowed icon with a name and distance label.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace UtilityDrone
{
    // A paintable beacon module: a steel base plate and collar, a paint stripe, a lamp dome inside a
    // four-bar cage, and a warm point light.
    internal sealed class DroneBeacon
    {
        private readonly DroneMarker marker;
        private GameObject model;
        private Light light;
        private HDAdditionalLightData hdLight;
        private Renderer dome;
        private Material domeLit;    // glowing bulb
        private Material domeDark;   // same shell at rest
        private float nextBuild;
        private float shownBrightness = -1f;
        private bool shownLit = true;

        private DroneBeacon(DroneMarker marker)
        {
            this.marker = marker;
        }

        internal static DroneBeacon For(DroneMarker marker)
        {
            // The instance is stored on the marker itself, so every call for the same marker
            // returns one shared DroneBeacon.
            return marker.BeaconModule ??= new DroneBeacon(marker);
        }

        private static Material Lit(Shader shader, Color color, float smoothness, float metallic)
        {
            var material = new Material(shader);
            material.SetColor("_BaseColor", color);
            // _BaseColor is set unconditionally, while smoothness and metallic are set only if the
            // shader exposes them.
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
            return material;
        }

        private bool EnsureReady()
        {
            // Unity's object test also treats a destroyed model as missing, which leads to a
            // rebuild.
            if (model) return true;
            // The retry time is set before the build is attempted, so a failed build waits five
            // seconds of unscaled time, unaffected by time scale, before the next try.
            if (Time.unscaledTime < nextBuild) return false;
            nextBuild = Time.unscaledTime + 5f;

            try
            {
                model = new GameObject("Beacon module");
                // The model shares the marker's layer and is parented with local coordinates, so
                // every position below is relative to the marker.
                model.layer = marker.gameObject.layer;
                model.transform.SetParent(marker.transform, false);

                // Shader.Find returns null for an unknown shader; throwing here lands in the
                // catch, which destroys whatever was built so far.
                var lit = Shader.Find("HDRP/Lit") ?? throw new InvalidOperationException("Missing HDRP/Lit shader.");
                var unlit = Shader.Find("HDRP/Unlit") ?? throw new InvalidOperationException("Missing HDRP/Unlit shader.");
                // Dark steel for the collar and the cage.
                var metal = Lit(lit, new Color(0.11f, 0.115f, 0.12f), 0.4f, 0.2f);
                // Brighter nickel base plate under the steel.
                var rim = Lit(lit, new Color(0.5f, 0.52f, 0.52f), 0.55f, 0.8f);
                var stripe = Lit(lit, new Color(1f, 0.48f, 0.06f), 0.35f, 0f); // warm orange

                // The lamp dome: an unlit warm tint while lit, a dull lit material while dark.
                domeLit = new Material(unlit);
                domeLit.SetColor("_UnlitColor", new Color(BeaconRules.Red, BeaconRules.Green, BeaconRules.Blue));
                domeDark = Lit(lit, new Color(0.42f, 0.36f, 0.26f), 0.9f, 0f);

                var parts = model.transform;
                DroneHealBeam.Part(PrimitiveType.Cylinder, parts, "Beacon base plate", new Vector3(BeaconRules.X, 0.33f, BeaconRules.Z), new Vector3(0.130f, 0.008f, 0.130f), rim);
                DroneHealBeam.Part(PrimitiveType.Cylinder, parts, "Beacon collar", new Vector3(BeaconRules.X, 0.352f, BeaconRules.Z), new Vector3(0.098f, 0.014f, 0.098f), metal);
                DroneHealBeam.Part(PrimitiveType.Cylinder, parts, "Beacon stripe", new Vector3(BeaconRules.X, 0.352f, BeaconRules.Z), new Vector3(0.100f, 0.004f, 0.100f), stripe);
                dome = DroneHealBeam.Part(PrimitiveType.Sphere, parts, "Beacon dome", new Vector3(BeaconRules.X, BeaconRules.DomeY, BeaconRules.Z), new Vector3(BeaconRules.DomeWidth, BeaconRules.DomeHeight, BeaconRules.DomeWidth), domeLit).GetComponent<Renderer>();

                // The cage: four vertical bars around the dome, set at 45 degrees, plus a band around them.
                float cageBottom = 0.366f;
                float cageTop = BeaconRules.CageTop;
                float cageHeight = cageTop - cageBottom;
                for (int i = 0; i < BeaconRules.CageBars; i++)
                {
                    // With CageBars at four, the angles come out as 45, 135, 225 and 315 degrees,
                    // putting the bars on the diagonals at CageRadius from the dome's axis.
                    float angle = (45f + i * 360f / BeaconRules.CageBars) * Mathf.Deg2Rad;
                    // Each bar is centred at the midpoint between cageBottom and cageTop and is
                    // given cageHeight as its height.
                    var position = new Vector3(BeaconRules.X + Mathf.Cos(angle) * BeaconRules.CageRadius, cageBottom + cageHeight * 0.5f, BeaconRules.Z + Mathf.Sin(angle) * BeaconRules.CageRadius);
                    DroneHealBeam.Part(PrimitiveType.Cube, parts, "Beacon cage bar", position, new Vector3(0.006f, cageHeight, 0.006f), metal);
                }
                DroneHealBeam.Part(PrimitiveType.Cylinder, parts, "Beacon cage ring", new Vector3(BeaconRules.X, BeaconRules.DomeY, BeaconRules.Z), new Vector3(0.100f, 0.003f, 0.100f), metal);
                // Cap across the top of the bars, so the cage reads as a fitted unit.
                DroneHealBeam.Part(PrimitiveType.Cylinder, parts, "Beacon cap", new Vector3(BeaconRules.X, cageTop, BeaconRules.Z), new Vector3(0.060f, 0.005f, 0.060f), metal);

                var source = new GameObject("Beacon light");
                source.transform.SetParent(parts, false);
                source.transform.localPosition = new Vector3(BeaconRules.X, BeaconRules.DomeY, BeaconRules.Z);
                light = source.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(BeaconRules.Red, BeaconRules.Green, BeaconRules.Blue);
                light.range = BeaconRules.Range;
                light.shadows = LightShadows.None;
                // The light starts off; Tick enables it only when the module is fitted and lit.
                light.enabled = false;
                hdLight = source.AddComponent<HDAdditionalLightData>();
                HDAdditionalLightData.InitDefaultHDAdditionalLightData(hdLight);
                // Colour temperature is turned off so the HDRP light uses the explicit colour set
                // next.
                hdLight.EnableColorTemperature(false);
                hdLight.SetColor(new Color(BeaconRules.Red, BeaconRules.Green, BeaconRules.Blue), -1f);
                hdLight.SetRange(BeaconRules.Range);
                hdLight.SetIntensity(BeaconRules.Lumens, LightUnit.Lumen);
                hdLight.volumetricDimmer = BeaconRules.FogDimmer;
                light.shadows = LightShadows.None;
                // These record what was just applied, the Lumens intensity and the lit dome
                // material, so Tick's change checks compare against the real current state.
                shownBrightness = BeaconRules.Lumens;
                shownLit = true;

                marker.AddPaint(model, null, metal);

                return true;
            }
            catch (Exception failure)
            {
                // The whole housing tree must not outlive a partial or failed build.
                if (model) UnityEngine.Object.Destroy(model);
                model = null;
                light = null;
                hdLight = null;
                dome = null;
                Plugin.Instance.Report("Beacon module model failed", failure);
                return false;
            }
        }

        // Whether the mount shows at all: off until the beacon is actually fitted.
        internal void Show(bool installed)
        {
            // Hiding also goes through EnsureReady, so Show(false) still builds the model the
            // first time.
            if (!EnsureReady()) return;
            model.SetActive(installed);
        }

        // The lamp state: shown when fitted, lit only when fitted and switched on.
        internal void Tick(bool installed, bool lit, float brightness)
        {
            if (!installed && !model) return; // nothing to show for, and never built: not worth building just to hide

            if (!EnsureReady()) return;
            model.SetActive(installed);

            // A beacon that is not fitted is never lit, whatever the switch says.
            lit &= installed;
            if (light)
            {
                if (light.enabled != lit) light.enabled = lit;
                // Intensity is pushed only when the requested brightness differs exactly from the
                // last one applied.
                if (hdLight && shownBrightness != brightness)
                {
                    hdLight.SetIntensity(brightness, LightUnit.Lumen);
                    shownBrightness = brightness;
                }
            }

            if (dome && shownLit != lit)
            {
                shownLit = lit;
                // The swap happens only when the lit state changes, between the glowing unlit
                // material and the dull lit one built together in EnsureReady.
                dome.sharedMaterial = lit ? domeLit : domeDark;
            }
        }
    }

    // A screen-space marker for a world position, labelled with a name and distance; hidden when off screen.
    internal static class BeaconMarkers
    {
        private static readonly Color Tint = new Color(1f, 0.78f, 0.3f, 0.9f);
        private static readonly Color Shadow = new Color(0f, 0f, 0f, 0.6f);
        private static GUIStyle label;

        internal static void Draw(Camera camera, Vector3 position, float distance, string name)
        {
            var view = camera.WorldToViewportPoint(position);
            // Points behind the camera have a viewport z at or below zero and are skipped, as are
            // non-finite results and anything outside the 0..1 viewport square.
            if (!Rules.Finite(view.x) || !Rules.Finite(view.y) || !Rules.Finite(view.z) || view.z <= 0f) return;
            if (view.x < 0f || view.x > 1f || view.y < 0f || view.y > 1f) return;

            float x = view.x * Screen.width;
            // Viewport y grows upward while GUI y grows downward, hence the flip; for example,
            // view (0.5, 0.25) on a 1920 by 1080 screen draws at (960, 810).
            float y = (1f - view.y) * Screen.height;

            // Drawn shadow first, then the tint over it.
            label ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontSize = 13, fontStyle = FontStyle.Bold, richText = false };

            // GUI.color is saved here and restored at the end so the icon tints don't carry into
            // other GUI drawing.
            var previous = GUI.color;
            Icon(x + 1f, y + 1f, Shadow);
            Icon(x, y, Tint);

            // The distance is rounded to whole metres, so 12.6 shows as 13 m.
            string text = $"{name}\n{distance:0} m";
            // A 200 by 36 pixel box, centred horizontally on the point and starting 13 pixels
            // below it, holds the two-line label.
            var at = new Rect(x - 100f, y + 13f, 200f, 36f);
            // GUI.color is reset to white so the label's own text colour is drawn without the last
            // icon tint.
            GUI.color = Color.white;
            label.normal.textColor = Shadow;
            GUI.Label(new Rect(at.x + 1f, at.y + 1f, at.width, at.height), text, label);
            label.normal.textColor = Tint;
            GUI.Label(at, text, label);
            GUI.color = previous;
        }

        // A cross with a centre square and a square at each corner.
        private static void Icon(float x, float y, Color color)
        {
            GUI.color = color;
            var transform = GUI.matrix;
            // Each pass rotates the GUI matrix by 45 or -45 degrees about the point, draws a 22 by
            // 3 bar, then restores the saved matrix so the rotations don't stack; together the two
            // bars form an X.
            foreach (float angle in new[] { 45f, -45f })
            {
                GUIUtility.RotateAroundPivot(angle, new Vector2(x, y));
                GUI.DrawTexture(new Rect(x - 11f, y - 1.5f, 22f, 3f), Texture2D.whiteTexture);
                GUI.matrix = transform;
            }
            GUI.DrawTexture(new Rect(x - 4f, y - 4f, 8f, 8f), Texture2D.whiteTexture);
            // Four 7 pixel squares centred 8 pixels out along each diagonal, about 11.3 pixels
            // from the centre, near the ends of the X's arms.
            foreach (var (dx, dy) in new[] { (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f) })
            {
                GUI.DrawTexture(new Rect(x + dx * 8f - 3.5f, y + dy * 8f - 3.5f, 7f, 7f), Texture2D.whiteTexture);
            }
        }
    }
}

/*
 * Draws the drone's immediate-mode GUI overlays: a corner-bracket aim marker with a distance label
 * for painting, a floating icon badge over a world target, and the main HUD with cargo, battery
 * and active-module panels. Every entry point must run inside an OnGUI pass, because the styles
 * are cloned from GUI.skin lazily on first use and then reused. The public methods are built from
 * three primitives (Text, Rect and Panel) plus DrawModuleIcon, which the badge and the module
 * panel share. Changes to GUI.color and GUI.matrix are restored before returning.
 */
using UnityEngine;
namespace UtilityDrone
{
    internal static class DroneHud
    {
        /// <summary>
        /// Ink is the half-transparent panel fill; Muted and White are the text colours.
        /// </summary>
        private static readonly Color Ink = new(0.025f, 0.045f, 0.055f, 0.50f),
            Muted = new(0.55f, 0.68f, 0.71f), White = new(0.92f, 0.98f, 1f);
        /// <summary>
        /// Cached style whose font size is rewritten on every call, so resolution changes take
        /// effect without rebuilding it.
        /// </summary>
        private static GUIStyle paintLabel;
        internal static void DrawPaintAim(Camera camera, Vector3 point, bool valid, float distance)
        {
            Vector3 view = camera.WorldToViewportPoint(point);
            // Points behind the camera (z <= 0) or outside the viewport are skipped, so the marker
            // is never drawn mirrored or off-screen.
            if (view.z <= 0 || view.x < 0 || view.x > 1 || view.y < 0 || view.y > 1)
                return;
            // Scale follows screen height against 1080 and is clamped: 720 gives 0.667, raised to
            // 0.8; 1440 gives about 1.33; 2160 gives 2, lowered to 1.4.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.4f);
            // Viewport y grows upward while GUI y grows downward, hence 1 - view.y.
            float centerX = view.x * Screen.width, centerY = (1 - view.y) * Screen.height;
            Color color = valid
                ? new(0.3f, 1f, 0.55f)
                : new(1f, 0.75f, 0.2f);
            float outerGap = 12 * scale, innerGap = 7 * scale, width = 2 * scale;
            // Draws four corner brackets around a square 2*outerGap wide. Side -1 places the top
            // and left legs, and side 1 shifts by innerGap so the legs end flush with the right
            // and bottom edges. At scale 1, each 24 px side shows two 7 px legs and a 10 px gap.
            foreach (int side in new[] { -1, 1 })
            {
                float x = centerX + side * outerGap - (side == 1 ? innerGap : 0);
                float y = centerY + side * outerGap - (side == 1 ? innerGap : 0);
                Rect(new(x, centerY - outerGap, innerGap, width), color);
                Rect(new(x, centerY + outerGap - width, innerGap, width), color);
                Rect(new(centerX - outerGap, y, width, innerGap), color);
                Rect(new(centerX + outerGap - width, y, width, innerGap), color);
            }
            paintLabel ??= Style(15, FontStyle.Bold, TextAnchor.MiddleCenter);
            paintLabel.fontSize = Mathf.RoundToInt(15 * scale);
            string text = valid
                ? $"PAINT  {distance:0.0} m"
                : "NO SURFACE IN RANGE";
            Rect labelArea = new(centerX - 150 * scale, centerY + 22 * scale, 300 * scale, 25 * scale);
            // A black copy offset by one pixel is drawn first as a drop shadow under the coloured
            // text.
            Text(new(labelArea.x + 1, labelArea.y + 1, labelArea.width, labelArea.height), text, paintLabel, Color.black);
            Text(
                labelArea,
                text,
                paintLabel,
                color);
        }
        private static GUIStyle targetLabel;
        /// <summary>
        /// Draws a 64-unit module icon in a panel centred above the projected point, with the
        /// caption just above the point.
        /// </summary>
        internal static void DrawTargetBadge(Camera camera, Vector3 point, int mode, string caption)
        {
            Vector3 view = camera.WorldToViewportPoint(point);
            // The wider viewport margins keep the badge from being clipped at the screen edges.
            if (view.z <= 0 || view.x < 0.02f || view.x > 0.98f || view.y < 0.03f || view.y > 0.97f) return;
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.4f), icon = 48 * scale;
            float centerX = view.x * Screen.width, centerY = (1 - view.y) * Screen.height;
            // Mode 0 is yellow and every other mode is cyan.
            Color color = mode == 0 ? new(1f, 0.86f, 0.08f) : new(0.3f, 0.9f, 1f);
            Matrix4x4 saved = GUI.matrix;
            // The finally block restores the matrix even if drawing throws, so later GUI calls are
            // not left transformed.
            try
            {
                // The translation puts the icon's top-left half its width left of the point and 16
                // scaled pixels above it. Scaling by icon/64 lets Panel and DrawModuleIcon work in
                // fixed 64x64 coordinates; for example, the factor is 0.75 at scale 1.
                GUI.matrix = saved * Matrix4x4.TRS(new(centerX - icon * 0.5f, centerY - icon - 16 * scale, 0),
                    Quaternion.identity, new(icon / 64, icon / 64, 1));
                Panel(new(0, 0, 64, 64), color);
                DrawModuleIcon(new(0, 0, 64, 64), mode, color);
            }
            finally { GUI.matrix = saved; }
            targetLabel ??= Style(13, FontStyle.Bold, TextAnchor.MiddleCenter);
            targetLabel.fontSize = Mathf.RoundToInt(13 * scale);
            // Only the caption's height follows scale; its 200 px width and 100 px offset are
            // fixed.
            Text(new(centerX - 100, centerY - 14 * scale, 200, 22 * scale), caption, targetLabel, color);
        }
        private static GUIStyle small, title, number, module, body, cargo;
        internal static void Draw(DroneState state, int mode, string status)
        {
            small ??= Style(12, FontStyle.Bold); title ??= Style(19, FontStyle.Bold);
            number ??= Style(40, FontStyle.Bold, TextAnchor.MiddleCenter);
            module ??= Style(28, FontStyle.Bold); body ??= Style(15, FontStyle.Normal);
            cargo ??= Style(30, FontStyle.Bold);
            Matrix4x4 before = GUI.matrix; Color beforeColor = GUI.color;
            // Scale is the smaller of the width and height ratios to 1920x1080, clamped to
            // 0.8–1.4. The layout below is in these virtual units, so width and height are the
            // screen size divided by scale; 2560x1440 gives 1.333 and a 1920x1080 layout.
            float scale = Mathf.Clamp(Mathf.Min(Screen.width / 1920f, Screen.height / 1080f), 0.8f, 1.4f);
            float width = Screen.width / scale, height = Screen.height / scale;
            // Multiplying onto the existing matrix keeps any outer transform.
            GUI.matrix = before * Matrix4x4.Scale(new(scale, scale, 1));
            try
            {
                Color accent = new(0.25f, 1f, 0.65f);
                Panel(new(24, 24, 318, 155), accent);
                Text(new(39, 34, 290, 25), "UTILITY DRONE", title, White);
                Text(new(39, 63, 290, 19), "SOFTWARE VERSION 0.2.5 BETA", small, Muted);
                Rect(new(39, 88, 287, 1), new(0.18f, 0.29f, 0.32f));
                Text(new(39, 97, 290, 42), $"CARGO {state.Cargo.Length}/4", cargo, White);
                Text(new(39, 140, 290, 22), $"WEIGHT {state.CargoWeight:0} / 50 LB", body, White);
                int percent = Rules.BatteryPercent(state.Charge);
                // BatteryBand picks one colour for the whole power panel: 2 is red, 1 is yellow,
                // anything else is green.
                Color ring = Rules.BatteryBand(percent) == 2
                    ? new(1f, 0.23f, 0.23f)
                    : Rules.BatteryBand(percent) == 1
                        ? new(1f, 0.84f, 0.18f)
                        : new(0.25f, 1f, 0.45f);
                float x = width * 0.5f - 154;
                Panel(new(x, 20, 308, 116), ring); Text(new(x + 17, 29, 274, 20), "POWER / BATTERY", small, Muted);
                Text(new(x + 12, 46, 284, 55), $"{percent}%", number, ring);
                // Each of the twenty cells stands for 5 percent, and cell i lights when percent
                // exceeds i*5. So 0% lights none, 1% lights one, 95% lights 19, and 96% or more
                // lights all 20.
                for (int i = 0; i < 20; i++)
                    Rect(new(x + 18 + i * 13.7f, 111, 10, 9), percent > i * 5 ? ring : new(0.14f, 0.22f, 0.24f));
                bool zap = mode == 0, revive = mode == 1;
                // Mode 0 is yellow, 1 is blue and 3 is green; every other value, including 2 and
                // negative modes, is purple.
                Color moduleColor = zap
                    ? new Color(1f, 0.79f, 0.22f)
                    : revive
                        ? new Color(0.3f, 0.83f, 1f)
                        : mode == 3 ? new Color(0.3f, 1f, 0.55f) : new Color(0.8f, 0.6f, 1f);
                float y = height * 0.5f - 108;
                Panel(new(24, y, 350, 216), moduleColor); Rect(new(24, y + 13, 4, 190), moduleColor);
                Text(new(43, y + 13, 260, 20), "ACTIVE MODULE", small, Muted);
                // Two-digit slot number from mode + 1: mode 0 shows 01 and mode -1 shows 00.
                Text(new(321, y + 13, 40, 20), (mode + 1).ToString("00"), small, moduleColor);
                Rect iconRect = new(42, y + 45, 64, 64); Rect(iconRect, new Color(moduleColor.r, moduleColor.g, moduleColor.b, 0.10f));
                // A negative mode means no module, so the tinted square stays empty.
                if (mode >= 0) DrawModuleIcon(iconRect, mode, moduleColor);
                // Mode 2 and any mode above 3 fall through to the lockpicker text, matching the
                // default case in DrawModuleIcon.
                Text(new(121, y + 47, 246, 35), mode < 0 ? "NO MODULE" : zap ? "ZAP GUN" : revive ? "DEFIBRILLATOR" : mode == 3 ? "SPRAY PAINT" : "LOCKPICKER", module, White);
                Text(new(121, y + 82, 240, 46), mode < 0 ? "EMPTY LOADOUT" : zap ? "ELECTRICAL INCAPACITATION DEVICE DG-2" : revive ? "EMPLOYEE RESUSCITATION DEVICE DB4" : mode == 3 ? "SPRAYPAINT DISPENSER" : "AUTOMATIC DOOR ACCESS", small, moduleColor);
                Rect(new(42, y + 139, 314, 1), new(0.18f, 0.29f, 0.32f)); Text(new(42, y + 149, 314, 59), status, body, White);
            }
            finally { GUI.matrix = before; GUI.color = beforeColor; }
        }
        /// <summary>
        /// Clones the current skin's label style, which Unity allows only during OnGUI. Rich text
        /// is off so status and caption strings print literally.
        /// </summary>
        private static GUIStyle Style(int size, FontStyle weight, TextAnchor alignment = TextAnchor.UpperLeft) =>
            new(GUI.skin.label) { fontSize = size, fontStyle = weight, alignment = alignment, wordWrap = true, richText = false };
        /// <summary>
        /// Text colour comes from the style while GUI.color is forced to white, because GUI.color
        /// also tints labels and would mix with the caller's colour.
        /// </summary>
        private static void Text(Rect rect, string text, GUIStyle style, Color color)
        { style.normal.textColor = color; Color before = GUI.color; GUI.color = Color.white; GUI.Label(rect, text, style); GUI.color = before; }
        /// <summary>
        /// Fills the rect by tinting Unity's built-in white texture through GUI.color, then
        /// restores the previous tint.
        /// </summary>
        private static void Rect(Rect rect, Color color)
        { Color before = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = before; }
        /// <summary>
        /// Shared panel look: a translucent Ink fill, a one-pixel border at 34% accent alpha, and
        /// solid accent L-marks at the top-left and bottom-right corners.
        /// </summary>
        private static void Panel(Rect r, Color accent)
        {
            Rect(r, Ink); Color c = new(accent.r, accent.g, accent.b, 0.34f);
            Rect(new(r.x, r.y, r.width, 1), c); Rect(new(r.x, r.yMax - 1, r.width, 1), c); Rect(new(r.x, r.y, 1, r.height), c); Rect(new(r.xMax - 1, r.y, 1, r.height), c);
            Rect(new(r.x, r.y, 22, 3), accent); Rect(new(r.x, r.y, 3, 12), accent); Rect(new(r.xMax - 22, r.yMax - 3, 22, 3), accent); Rect(new(r.xMax - 3, r.yMax - 12, 3, 12), accent);
        }
        /// <summary>
        /// Bolt outline in the icon's 64x64 space, spanning rows 7 to 57.
        /// </summary>
        private static readonly Vector2[] Bolt = {
            new(39, 7), new(19, 34), new(30, 34), new(24, 57), new(47, 25), new(35, 25) };
        /// <summary>
        /// Paints module icons from filled rectangles in 64x64 space relative to r. Mode 0 ignores
        /// color and always uses gold.
        /// </summary>
        private static void DrawModuleIcon(Rect r, int mode, Color color)
        {
            switch (mode)
            {
                case 0:
                    Color gold = new(1f, 0.86f, 0.08f);
                    // Scanline fill: each row is sampled at its centre, the edge crossings are
                    // collected, and one span is filled from the leftmost to the rightmost
                    // crossing.
                    for (int row = 7; row < 57; row++)
                    {
                        float y = row + 0.5f, minimum = float.PositiveInfinity, maximum = float.NegativeInfinity;
                        for (int i = 0; i < Bolt.Length; i++)
                        {
                            Vector2 a = Bolt[i], b = Bolt[(i + 1) % Bolt.Length];
                            // The half-open test counts a shared vertex only once and never
                            // accepts a horizontal edge, so the division below never has b.y equal
                            // to a.y.
                            if ((a.y <= y && b.y > y) || (b.y <= y && a.y > y))
                            {
                                // Interpolates x along the edge; for edge (39,7)-(19,34) at y 7.5,
                                // x = 39 + 0.5 * -20 / 27 ≈ 38.63.
                                float x = a.x + (y - a.y) * (b.x - a.x) / (b.y - a.y);
                                minimum = Mathf.Min(minimum, x);
                                maximum = Mathf.Max(maximum, x);
                            }
                        }
                        if (maximum > minimum) Rect(new(r.x + minimum, r.y + row, maximum - minimum, 1), gold);
                    }
                    break;
                case 1:
                    // Plus sign made of two 14-wide bars crossing at the icon centre.
                    Rect(new(r.x + 25, r.y + 12, 14, 40), color); Rect(new(r.x + 12, r.y + 25, 40, 14), color); break;
                case 3:
                    // Three stacked blocks narrowing upward, then three dots stepping right and
                    // down from the top block.
                    Rect(new Rect(r.x + 15, r.y + 23, 25, 31), color); Rect(new Rect(r.x + 20, r.y + 17, 15, 6), color); Rect(new Rect(r.x + 25, r.y + 11, 15, 6), color);
                    for (int i = 0; i < 3; i++) Rect(new Rect(r.x + 44 + i * 5, r.y + 10 + i * 4, 3, 3), color); break;
                default:
                    // Default icon, also used for mode 2: a square ring with a bar out to the
                    // right and two teeth hanging below it.
                    Rect(new Rect(r.x + 9, r.y + 21, 23, 5), color); Rect(new Rect(r.x + 9, r.y + 39, 23, 5), color); Rect(new Rect(r.x + 9, r.y + 21, 5, 23), color); Rect(new Rect(r.x + 27, r.y + 21, 5, 23), color);
                    Rect(new Rect(r.x + 30, r.y + 30, 26, 5), color); Rect(new Rect(r.x + 44, r.y + 33, 5, 11), color); Rect(new Rect(r.x + 52, r.y + 33, 5, 11), color); break;
            }
        }
    }
}

/*
 * Supplies fonts, colours and immediate-mode GUI drawing helpers in two looks: the game's stylized
 * look, whose font and colour come from the HUD's signal translator text, and a plain look picked
 * through StyleSetting. Styles built with Style or passed to Apply are remembered weakly, and each
 * read of SimplisticSetting that sees the setting changed re-dresses every style still alive.
 * Stylized() opens a counted scope that holds Classic false until disposed. The drawing helpers
 * tint through GUI.color and put it back afterwards, so an outer fade set on GUI.color still
 * multiplies their alpha.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UtilityDrone
{
    /// <summary>
    /// Only Simplistic selects the plain look; any other value counts as stylized.
    /// </summary>
    internal enum HudStyle { Stylized, Simplistic }

    /// <summary>The HUD's fonts, colours and drawing helpers, in the game's look or the plain one; see <see cref="Classic"/>.</summary>
    internal static class HudTheme
    {
        /// <summary>The HUD style the player picked.</summary>
        internal static ConfigEntry<HudStyle> StyleSetting;

        // Reconciled on read, so a changed setting re-dresses every themed style.
        private static bool styled;
        /// <summary>
        /// Count of open StylizedScope values; Classic is false while it is above zero.
        /// </summary>
        private static int stylizedScopes;

        /// <summary>
        /// Filled by Find; looked stops further lookups once the translator or a font has been
        /// found, and until then every call retries.
        /// </summary>
        private static Font font;
        private static bool looked;

        /// <summary>Holds the stylized look while open; see <see cref="Stylized"/>.</summary>
        internal readonly struct StylizedScope : IDisposable
        {
            /// <summary>
            /// The struct holds no state, so disposing any copy closes one scope; pair each
            /// Stylized() with exactly one Dispose, such as a using block. The guard keeps the
            /// count from dropping below zero.
            /// </summary>
            public void Dispose()
            {
                if (stylizedScopes > 0)
                    stylizedScopes--;
            }
        }

        /// <summary>Looked up among the loaded fonts by this name.</summary>
        internal const string PlainFontName = "3270-Regular";

        /// <summary>
        /// Cached once found; while missing, nextPlainLook limits searches to one every 2 seconds
        /// of unscaled time.
        /// </summary>
        private static Font plainFont;
        private static float nextPlainLook;

        /// <summary>The player's HUD scale.</summary>
        internal static ConfigEntry<float> ScaleSetting;

        /// <summary>
        /// Reading has a side effect. styled is updated before the loop, so the Dress calls inside
        /// it, which read this property again, see no change and do not recurse. RemoveAll first
        /// drops entries whose style has been collected.
        /// </summary>
        private static bool SimplisticSetting
        {
            get
            {
                var simplistic = StyleSetting != null && StyleSetting.Value == HudStyle.Simplistic;
                if (simplistic != styled)
                {
                    styled = simplistic;
                    themed.RemoveAll(entry => !entry.Style.TryGetTarget(out _));
                    foreach (var entry in themed)
                        if (entry.Style.TryGetTarget(out var style))
                            Dress(style, entry.Weight, entry.AlwaysStylized);
                }
                return simplistic;
            }
        }

        /// <summary>The plain look is on, and no stylized scope is open.</summary>
        internal static bool Classic => SimplisticSetting && stylizedScopes == 0;

        /// <summary>
        /// Within the scope, colours and drawing use the stylized look even with the plain style
        /// chosen. Fonts assigned by Dress do not change, because Dress reads SimplisticSetting,
        /// not Classic.
        /// </summary>
        internal static StylizedScope Stylized()
        {
            stylizedScopes++;
            return default;
        }

        /// <summary>
        /// Takes the font and colour from the signal translator, forcing the colour opaque. If no
        /// font comes from there, it falls back to any loaded font whose name starts with "3270".
        /// If only that fallback succeeds, main keeps its initial green.
        /// </summary>
        private static void Find()
        {
            if (looked) return;
            var translator = HUDManager.Instance != null ? HUDManager.Instance.signalTranslatorText : null;
            if (translator != null)
            {
                if (translator.font != null && translator.font.sourceFontFile != null)
                    font = translator.font.sourceFontFile;
                main = translator.color;
                main.a = 1f;
            }
            if (font is null)
                font = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(f => f != null && f.name.StartsWith("3270"));
            looked = translator != null || font != null;
        }

        internal static Font Font
        {
            get
            {
                Find();
                return font;
            }
        }

        /// <summary>
        /// Tries a Font with the exact name first, then the source font of a TMP font asset whose
        /// name starts with it.
        /// </summary>
        internal static Font PlainFont
        {
            get
            {
                if (plainFont != null || Time.unscaledTime < nextPlainLook)
                    return plainFont;
                nextPlainLook = Time.unscaledTime + 2f;
                plainFont = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(f => f != null && f.name == PlainFontName);
                if (plainFont == null)
                    plainFont = Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
                        .Where(a => a != null && a.name.StartsWith(PlainFontName) && a.sourceFontFile != null)
                        .Select(a => a.sourceFontFile)
                        .FirstOrDefault();
                return plainFont;
            }
        }

        internal static Color Main
        {
            get
            {
                if (Classic) return ClassicWhite;
                Find();
                return main;
            }
        }

        internal static Color Accent => Classic ? ClassicAccent : Main;

        /// <summary>
        /// Main scaled per channel by DimShare, kept opaque.
        /// </summary>
        internal static Color Dim
        {
            get
            {
                if (Classic) return ClassicMuted;
                var m = Main;
                return new Color(m.r * HudThemeRules.DimShare, m.g * HudThemeRules.DimShare, m.b * HudThemeRules.DimShare, 1f);
            }
        }

        /// <summary>
        /// Lifts each colour channel and leaves alpha as it is. In the plain look the colour passes
        /// through unchanged.
        /// </summary>
        internal static Color Bright(Color c) =>
            Classic ? c : new Color(HudThemeRules.Lift(c.r), HudThemeRules.Lift(c.g), HudThemeRules.Lift(c.b), c.a);

        internal static Color Line
        {
            get
            {
                if (Classic) return ClassicLine;
                var line = Dim;
                line.a = HudThemeRules.LineAlpha;
                return line;
            }
        }

        internal static float UserScale => HudThemeRules.UserScale(ScaleSetting?.Value ?? HudThemeRules.DefaultScale);

        /// <summary>
        /// Screen height against 1080, clamped, then times the user scale. For example, 720 rows
        /// give 0.667, which is raised to 0.8, and 2160 rows give 2, which is cut to 1.4.
        /// </summary>
        internal static float Scale => Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.4f) * UserScale;

        /// <summary>
        /// Uses the smaller of the width and height ratios, so a narrow screen shrinks panels. At
        /// 1280×1080, min(0.667, 1) becomes 0.8 before the user scale.
        /// </summary>
        internal static float PanelScale =>
            Mathf.Clamp(Mathf.Min(Screen.width / 1920f, Screen.height / 1080f), 0.8f, 1.4f) * UserScale;

        /// <summary>Scales the GUI about a point; returns the matrix to put back.</summary>
        internal static Matrix4x4 ScaleAbout(Vector2 pivot, float scale)
        {
            // The caller must assign the returned matrix back to GUI.matrix once done drawing.
            var before = GUI.matrix;
            GUIUtility.ScaleAroundPivot(new Vector2(scale, scale), pivot);
            return before;
        }

        /// <summary>
        /// Marks a style so Label draws it without the extra thickening passes.
        /// </summary>
        internal static GUIStyle Striped(GUIStyle style)
        {
            if (!striped.TryGetValue(style, out _))
                striped.Add(style, true);
            return style;
        }

        /// <summary>
        /// Copies the skin's label style with rich text off and records the requested size, which
        /// Label uses to decide on thickening.
        /// </summary>
        internal static GUIStyle Style(int size, TextAnchor alignment = TextAnchor.UpperLeft, bool wrap = true, FontStyle weight = FontStyle.Bold, bool alwaysStylized = false)
        {
            var style = new GUIStyle(GUI.skin.label) { fontSize = size, alignment = alignment, wordWrap = wrap, richText = false };
            Apply(style, weight, alwaysStylized);
            designSizes.Add(style, size);
            return style;
        }

        /// <summary>
        /// The known table registers a style only once. Later calls still dress it now, but
        /// re-dressing after a style change uses the weight and flag from the first registration.
        /// </summary>
        internal static void Apply(GUIStyle style, FontStyle weight = FontStyle.Bold, bool alwaysStylized = false)
        {
            if (!known.TryGetValue(style, out _))
            {
                known.Add(style, true);
                themed.Add(new Themed { Style = new WeakReference<GUIStyle>(style), Weight = weight, AlwaysStylized = alwaysStylized });
            }
            Dress(style, weight, alwaysStylized);
        }

        /// <summary>
        /// The plain look clears the font, falling back to the skin default, and applies the
        /// requested weight. The stylized look uses the found font at normal weight; if none has
        /// been found, the existing font stays.
        /// </summary>
        private static void Dress(GUIStyle style, FontStyle weight, bool alwaysStylized)
        {
            if (!alwaysStylized && SimplisticSetting)
            {
                style.font = null;
                style.fontStyle = weight;
                return;
            }
            var stylized = Font;
            if (stylized != null)
                style.font = stylized;
            style.fontStyle = FontStyle.Normal;
        }

        internal static void Box(Rect r, Color c)
        {
            var before = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * before.a);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = before;
        }

        /// <summary>
        /// The side strips run between the top and bottom strips, so no corner pixel is drawn twice
        /// and translucent colours stay even.
        /// </summary>
        internal static void Frame(Rect r, float t, Color c)
        {
            Box(new Rect(r.x, r.y, r.width, t), c);
            Box(new Rect(r.x, r.yMax - t, r.width, t), c);
            Box(new Rect(r.x, r.y + t, t, r.height - t * 2f), c);
            Box(new Rect(r.xMax - t, r.y + t, t, r.height - t * 2f), c);
        }

        /// <summary>
        /// GUI.color becomes white with the outer alpha, so the text colour comes from the style.
        /// The style's textColor is left set to color after the call.
        /// </summary>
        internal static void Label(Rect r, string text, GUIStyle style, Color color, float shadow = HudThemeRules.ShadowOffset)
        {
            var before = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, before.a);
            if (Classic)
            {
                if (shadow > 0f)
                {
                    style.normal.textColor = new Color(0f, 0f, 0f, HudThemeRules.ClassicShadeAlpha * color.a);
                    GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, style);
                }
                style.normal.textColor = color;
                GUI.Label(r, text, style);
                GUI.color = before;
                return;
            }
            // The GUI matrix's vertical scale; zero, negative or NaN counts as 1.
            var zoom = Mathf.Abs(GUI.matrix.m11);
            if (!(zoom > 0f)) zoom = 1f;
            var pixels = style.fontSize * zoom;
            // The stylized look draws smear extra copies, one screen pixel (1/zoom GUI units)
            // apart vertically, to thicken text. Solid judges by the recorded design size, or
            // estimates it as pixels / Scale for styles Style did not build. Striped styles get no
            // extra copies.
            var smear = HudThemeRules.Solid(designSizes.TryGetValue(style, out var size) ? (int)size : pixels / Scale)
                && !striped.TryGetValue(style, out _)
                ? HudThemeRules.SmearPixels(pixels)
                : 0;
            var step = 1f / zoom;
            if (shadow > 0f)
            {
                style.normal.textColor = new Color(0f, 0f, 0f, Shade.a * color.a);
                for (var i = 0; i <= smear; i++)
                    GUI.Label(new Rect(r.x + shadow, r.y + shadow + i * step, r.width, r.height), text, style);
            }
            style.normal.textColor = color;
            for (var i = 0; i <= smear; i++)
                GUI.Label(new Rect(r.x, r.y + i * step, r.width, r.height), text, style);
            GUI.color = before;
        }

        /// <summary>
        /// The stylized panel draws a drop shadow offset by 3, then the backing, a 1-pixel frame
        /// and the accent corners.
        /// </summary>
        internal static void Panel(Rect r, Color accent, float backingAlpha = HudThemeRules.BackingAlpha)
        {
            if (Classic)
            {
                var ink = ClassicInk;
                ink.a = HudThemeRules.ClassicBacking(backingAlpha);
                Box(r, ink);
                Frame(r, 1f, new Color(accent.r, accent.g, accent.b, HudThemeRules.ClassicFrameAlpha));
                Corners(r, accent);
                return;
            }
            Box(new Rect(r.x + 3f, r.y + 3f, r.width, r.height), new Color(0f, 0f, 0f, 0.25f));
            var backing = Backing;
            backing.a = backingAlpha;
            Box(r, backing);
            var edge = Main;
            edge.a = HudThemeRules.FrameAlpha;
            Frame(r, 1f, edge);
            Corners(r, accent);
        }

        /// <summary>
        /// L-shaped 22×3 and 3×12 marks at the top-left and bottom-right corners only.
        /// </summary>
        private static void Corners(Rect r, Color accent)
        {
            Box(new Rect(r.x, r.y, 22f, 3f), accent);
            Box(new Rect(r.x, r.y, 3f, 12f), accent);
            Box(new Rect(r.xMax - 22f, r.yMax - 3f, 22f, 3f), accent);
            Box(new Rect(r.xMax - 3f, r.yMax - 12f, 3f, 12f), accent);
        }

        /// <summary>
        /// The frame is a tenth of the height, rounded and at least 1. For example, a 200×24 bar
        /// has t 2, inset 4 and gap 2, so 10 segments are each (200 − 8 − 18) / 10 = 17.4 wide. Lit
        /// decides how many are filled.
        /// </summary>
        internal static void Bar(Rect r, float progress, Color color, int segments = HudThemeRules.Segments, bool roundUp = false)
        {
            if (Classic)
            {
                ClassicBar(r, progress, color, segments, roundUp);
                return;
            }
            var t = Mathf.Max(1f, Mathf.Round(r.height / 10f));
            Frame(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), t, Shade);
            Box(new Rect(r.x + t, r.y + t, r.width - t * 2f, r.height - t * 2f), Backing);
            Frame(r, t, color);
            var inset = t * 2f;
            var gap = t;
            var width = (r.width - inset * 2f - gap * (segments - 1)) / segments;
            var lit = HudThemeRules.Lit(progress, segments, roundUp);
            var unlit = new Color(color.r, color.g, color.b, HudThemeRules.UnlitAlpha);
            for (var i = 0; i < segments; i++)
                Box(new Rect(Mathf.Round(r.x + inset + i * (width + gap)), r.y + inset, Mathf.Max(1f, Mathf.Round(width)), r.height - inset * 2f), i < lit ? color : unlit);
        }

        /// <summary>
        /// With roundUp, draws spaced blocks at a pitch of width / segments, centred vertically.
        /// Otherwise it draws a continuous fill over a dark track, and non-finite progress shows
        /// empty.
        /// </summary>
        private static void ClassicBar(Rect r, float progress, Color color, int segments, bool roundUp)
        {
            if (roundUp)
            {
                var lit = HudThemeRules.Lit(progress, segments, roundUp);
                var pitch = r.width / segments;
                var width = Mathf.Max(1f, Mathf.Round(pitch * HudThemeRules.ClassicBlockShare));
                var height = Mathf.Max(1f, Mathf.Round(r.height * HudThemeRules.ClassicBlockHeight));
                var top = Mathf.Round(r.y + (r.height - height) * 0.5f);
                for (var i = 0; i < segments; i++)
                    Box(new Rect(Mathf.Round(r.x + i * pitch), top, width, height), i < lit ? color : new Color(0.14f, 0.22f, 0.24f, color.a));
                return;
            }
            Box(r, new Color(0f, 0f, 0f, HudThemeRules.ClassicTrackAlpha));
            var fill = Mathf.Clamp01(Rules.Finite(progress) ? progress : 0f);
            if (fill > 0f)
                Box(new Rect(r.x, r.y, Mathf.Round(r.width * fill), r.height), color);
        }

        private static readonly Color ClassicWhite = new Color(0.92f, 0.98f, 1f);
        private static readonly Color ClassicMuted = new Color(0.55f, 0.68f, 0.71f);
        private static readonly Color ClassicLine = new Color(0.18f, 0.29f, 0.32f);
        private static readonly Color ClassicAccent = new Color(0.25f, 1f, 0.65f);
        private static readonly Color ClassicInk = new Color(0.025f, 0.045f, 0.055f, 0.5f);
        /// <summary>
        /// Replaced by the translator's colour once Find succeeds; until then this green is Main.
        /// </summary>
        private static Color main = new Color(0.66f, 0.88f, 0.66f);
        internal static readonly Color Shade = new Color(0f, 0f, 0f, HudThemeRules.ShadeAlpha);
        internal static readonly Color Backing = new Color(0.01f, 0.03f, 0.03f, HudThemeRules.BackingAlpha);

        /// <summary>
        /// Weak tables keep no style alive; themed holds weak references and is pruned when the
        /// style setting changes.
        /// </summary>
        private static readonly ConditionalWeakTable<GUIStyle, object> designSizes = new ConditionalWeakTable<GUIStyle, object>();
        private static readonly ConditionalWeakTable<GUIStyle, object> striped = new ConditionalWeakTable<GUIStyle, object>();
        private static readonly List<Themed> themed = new List<Themed>();
        private static readonly ConditionalWeakTable<GUIStyle, object> known = new ConditionalWeakTable<GUIStyle, object>();

        /// <summary>
        /// The weight and flag a style was registered with, reused when it is re-dressed.
        /// </summary>
        private struct Themed
        {
            internal WeakReference<GUIStyle> Style;
            internal FontStyle Weight;
            internal bool AlwaysStylized;
        }
    }
}

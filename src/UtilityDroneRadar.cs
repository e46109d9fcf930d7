/*
 * Mirrors the ship's radar monitor in a HUD panel. Toggle, Hide and Switch change what is shown,
 * Tick runs each frame to switch the map camera on at the monitor's own throttled cadence, and
 * Draw paints the camera's render texture, or the monitor material's texture, into a rectangle
 * placed by RadarRules.Layout. The monitor is looked up lazily from StartOfRound and looked up
 * again whenever the reference is null or destroyed. RadarRules holds the cadence and layout
 * arithmetic and touches no engine objects.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace UtilityDrone {
    internal sealed class RadarOverlay {
        /// <summary>
        /// Harmony field accessor for the renderer's private screen-on flag; Tick and Draw treat a
        /// switched-off screen as having no live feed.
        /// </summary>
        static readonly AccessTools.FieldRef<ManualCameraRenderer, bool> ScreenOn =
            AccessTools.FieldRefAccess<ManualCameraRenderer, bool>("isScreenOn");
        /// <summary>
        /// Seconds since the camera last rendered; RadarRules.Due adds to it and zeroes it on each
        /// due frame.
        /// </summary>
        float elapsed;
        ManualCameraRenderer monitor;
        GUIStyle labelStyle, centredStyle;
        internal bool Shown { get; private set; }

        internal void Toggle() { Shown = !Shown; if (Shown && !monitor) monitor = Find(); }
        internal void Hide() => Shown = false;
        internal void Switch() {
            if (!Shown) return;
            if (!monitor) monitor = Find();
            // Cycles targets only while the overlay is shown and the monitor has at least one
            // radar target.
            if (monitor && monitor.radarTargets != null && monitor.radarTargets.Count > 0)
                monitor.SwitchRadarTargetForward(true);
        }

        internal void Tick() {
            if (!Shown) return;
            if (!monitor) monitor = Find();
            // Unity's null check also covers a destroyed monitor; nothing is enabled while the
            // ship screen is off.
            if (!monitor || !ScreenOn(monitor)) return;
            // Prefers mapCamera and falls back to cam; Feed picks the camera the same way.
            var cam = monitor.mapCamera ? monitor.mapCamera : monitor.cam;
            // Enables the camera only when due; with renderAtLowerFramerate off that is every
            // frame.
            if (cam && RadarRules.Due(monitor.renderAtLowerFramerate, monitor.fps, Time.deltaTime, ref elapsed)) {
                cam.enabled = true;
                if (monitor.headMountedCam && monitor.enableHeadMountedCam) monitor.headMountedCam.enabled = true;
            }
        }

        static ManualCameraRenderer Find() => StartOfRound.Instance ? StartOfRound.Instance.mapScreen : null;

        /// <summary>
        /// Uses the camera's render target when there is one, otherwise the on-screen material's
        /// main texture, else null.
        /// </summary>
        Texture Feed() {
            if (!monitor) return null;
            var cam = monitor.mapCamera ? monitor.mapCamera : monitor.cam;
            if (cam && cam.targetTexture) return cam.targetTexture;
            return monitor.onScreenMat ? monitor.onScreenMat.mainTexture : null;
        }

        internal void Draw(float bottom) {
            if (!Shown) return;
            if (!monitor) monitor = Find();
            var tex = Feed();
            bool live = monitor && ScreenOn(monitor) && tex;
            // Height is floored at 1 to avoid dividing by zero; with no texture the layout is
            // square.
            float aspect = tex ? (float)tex.width / Mathf.Max(1, tex.height) : 1f;
            RadarRules.Layout(Screen.width, bottom, aspect, out float x, out float y, out float w, out float h);

            // The frame adds 4 px on each side plus the label strip above the feed.
            var frameRect = new Rect(x - 4f, y - RadarRules.LabelHeight - 4f, w + 8f, h + RadarRules.LabelHeight + 8f);
            HudTheme.Box(frameRect, new Color(0f, 0f, 0f, 0.8f));
            var border = HudTheme.Accent;
            border.a = 0.55f;
            HudTheme.Frame(frameRect, 1f, border);

            if (labelStyle == null)
                labelStyle = HudTheme.Style(16, TextAnchor.MiddleLeft, true, FontStyle.Bold, false);
            labelStyle.normal.textColor = HudTheme.Main;
            // Shows the tracked player's name only while live; an empty name falls back to the
            // monitor title.
            string name = live && StartOfRound.Instance && StartOfRound.Instance.mapScreenPlayerName
                ? StartOfRound.Instance.mapScreenPlayerName.text : "";
            HudTheme.Label(new Rect(x + 4f, y - RadarRules.LabelHeight - 2f, w - 8f, RadarRules.LabelHeight),
                string.IsNullOrEmpty(name) ? "SHIP MONITOR" : name, labelStyle, HudTheme.Main, HudThemeRules.ShadowOffset);

            var r = new Rect(x, y, w, h);
            if (live) {
                GUI.DrawTexture(r, tex, ScaleMode.StretchToFill, false);
            } else {
                // Without a live feed, a monitor that was found but is switched off is told apart
                // from no monitor at all.
                GUI.Box(r, "");
                if (centredStyle == null)
                    centredStyle = new GUIStyle(labelStyle) { alignment = TextAnchor.MiddleCenter };
                HudTheme.Label(r, monitor ? "MONITOR OFF" : "NO SIGNAL", centredStyle, HudTheme.Main, HudThemeRules.ShadowOffset);
            }
        }
    }

    /// <summary>
    /// Pure rules behind the radar overlay: the throttled render cadence and where the monitor is placed.
    /// </summary>
    internal static class RadarRules {
        /// <summary>The monitor is at most this fraction of the height above the bottom edge.</summary>
        internal const float HeightShare = 0.38f;
        internal const float Margin = 20f;
        internal const float LabelHeight = 26f;
        /// <summary>Never wider than this share of the screen width.</summary>
        internal const float MaxWidthShare = 0.4f;
        internal const float DefaultFps = 10f;

        /// <summary>
        /// Decides whether the monitor camera is due this frame. A non-positive or non-finite
        /// <paramref name="fps"/> would divide by zero and wedge the camera disabled, so it
        /// falls back to the default.
        /// </summary>
        internal static bool Due(bool lowerRate, float fps, float dt, ref float elapsed) {
            // When the monitor does not throttle, the camera renders every frame and elapsed is
            // left untouched.
            if (!lowerRate) {
                return true;
            }
            if (!(fps > 0f) || !Rules.Finite(fps)) {
                fps = DefaultFps;
            }
            if (!Rules.Finite(elapsed) || elapsed < 0f) {
                elapsed = 0f;
            }
            if (dt > 0f && Rules.Finite(dt)) {
                elapsed += dt;
            }
            // Due only once elapsed exceeds one frame interval: at 10 fps with 0.016 s frames,
            // elapsed reaches 0.112 on the seventh frame, which renders and zeroes the counter.
            if (elapsed <= 1f / fps) {
                return false;
            }
            elapsed = 0f;
            return true;
        }

        /// <summary>
        /// Rectangle the monitor is drawn into: at the right edge, above the bottom margin.
        /// A missing or absurd aspect falls back to square rather than skewing.
        /// </summary>
        internal static void Layout(float screenWidth, float bottom, float aspect,
                out float x, out float y, out float width, out float height) {
            // Negated comparisons make NaN fall back to square as well.
            if (!(aspect > 0.1f) || !(aspect < 10f)) {
                aspect = 1f;
            }
            // Height is 38% of the space above the bottom line; bottom 1080 gives 410.4.
            height = Math.Max(0f, bottom * HeightShare);
            width = height * aspect;
            float maxWidth = Math.Max(0f, screenWidth * MaxWidthShare);
            // A wide feed is capped at 40% of the screen width and the height is recomputed to
            // keep the aspect: screen 1920, bottom 1080, aspect 3 gives 1231.2 wide, capped to 768
            // wide by 256 high.
            if (width > maxWidth) {
                width = maxWidth;
                height = width / aspect;
            }
            // Anchors the right and bottom edges 20 px inside; the label strip sits above y.
            x = screenWidth - Margin - width;
            y = bottom - Margin - height;
        }
    }
}

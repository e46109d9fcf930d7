/*
 * Draws the drone's immediate-mode HUD for each GUI pass: the status panels, each module's
 * crosshair and aim overlay, world-anchored target badges, and the key-chip controls panel. Every
 * fill goes through Rect and every label through Text, so one GUI.color alpha fades whole boxes at
 * once and GUI.matrix changes handle scaling and rotation. Rect honours two pieces of shared
 * static state: a stripe origin, which splits fills into stripe rows while a striped icon is
 * drawn, and a baking array, which sends fills into pixels instead of the screen. BadgeTexture
 * uses that array to paint each module icon once into a cached texture. Styles and caption strings
 * are created lazily, reused, and their font sizes reset on each call.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UtilityDrone;

// All of the drone's on-screen HUD: status screen, crosshair and target marks.
internal static class DroneHud
{
    /// <summary>
    /// Each style below is created on first use with ??= and then kept; callers set fontSize again
    /// every call, because the HUD scale can change between frames.
    /// </summary>
    static GUIStyle? shotgunCountLabel;
    static GUIStyle? shotgunNoAmmoLabel;
    static GUIStyle? weedLabel;
    static GUIStyle? needleOutLabel;
    static GUIStyle? blastLabel;
    static GUIStyle? promptLabel;
    static GUIStyle? targetLabel;
    static GUIStyle? sideLabel;
    /// <summary>
    /// Styles for the main status panels, all created together at the start of Draw.
    /// </summary>
    static GUIStyle? small, batteryLabel, title, number, healthLabel, warningLabel;
    static GUIStyle? module, moduleNameStyle, moduleNoteStyle, body, cargo;
    /// <summary>
    /// Colour for the empty warnings: the grenade count caption and the out-of-needles text.
    /// </summary>
    internal static readonly Color EmptyRed = new(1.00f, 0.25f, 0.20f);
    internal static readonly Color ReviveBlue = new(0.25f, 0.55f, 1.00f);
    internal static readonly Color MaintenanceGreen = new(0.30f, 0.90f, 0.40f);
    /// <summary>
    /// Layout sizes in unscaled panel units. ListenWidth (150) also serves as half the width of the
    /// 300-wide centred warning boxes, and ListenIcon (58) sets how far the needle warning sits
    /// above centre.
    /// </summary>
    internal const float ListenGap = 10f;
    internal const float ListenWidth = 150f;
    internal const float ListenIcon = 58f;
    static GUIStyle? listenLabel;
    internal const float ReserveWidth = 120f;
    static GUIStyle? chipKey, chipAction;
    static float? stripeOrigin;   // non-null while drawing a striped icon
    static Color[]? baking;   // non-null while baking - Rect fills this instead of drawing
    internal const int BadgeScale = 2;
    /// <summary>
    /// Each badge texture is 64 icon units times BadgeScale 2, which gives 128 x 128 pixels.
    /// </summary>
    internal const int BadgePixels = BadgeScale * 64;
    static GUIStyle? stimLabel;
    /// <summary>
    /// One cached texture slot per catalogue mode, filled lazily by BadgeTexture and cleared when
    /// the Classic look changes.
    /// </summary>
    static Texture2D?[] badges = new Texture2D[ModuleRules.CatalogSize];

    // The shotgun's aiming HUD: a ring the size of the spread cone 15 m out, the reticle, the shell
    // counter with its reload bar, and a warning when nothing is loaded.
    internal static void DrawShotgunAim(Camera camera, bool armed, int shells, float reloadRemaining, bool noAmmo = false)
    {
        // The spread ring is placed in world space, ShotgunRules.Range along the view direction,
        // and then projected to the screen. This keeps its size true to the cone whatever the
        // field of view is.
        Vector3 origin = camera.transform.position, axis = camera.transform.forward;
        Vector3 centre = origin + axis * ShotgunRules.Range;
        float cx = Screen.width * 0.5f, cy = Screen.height * 0.5f;

        // The same colour is used for the ring, the reticle and the counter, so all three switch
        // together between amber when armed and red when not.
        Color orange = armed ? new Color(1.00f, 0.75f, 0.25f) : new Color(1.00f, 0.25f, 0.20f);

        // The ring's two in-plane axes are taken at right angles to the view direction. When
        // looking almost straight up or down, the cross product with world up nearly vanishes, so
        // a fixed right vector stands in for it.
        Vector3 cross = Vector3.Cross(axis, Vector3.up).normalized;
        if (cross.sqrMagnitude < 0.5f) { cross = Vector3.right; }
        Vector3 upward = Vector3.Cross(cross, axis).normalized;
        // Radius = distance × tan(half angle) × reticle scale. The distance is Range, because axis
        // is a unit vector, and it never drops below 0.12. For example, a 10° half angle at a 15 m
        // range with a scale of 1 gives about 15 × 0.176 ≈ 2.64 m.
        float ringRadius = Mathf.Max(0.12f, Vector3.Distance(origin, centre)) * Mathf.Tan(ShotgunRules.HalfAngle * Mathf.Deg2Rad) * ShotgunRules.ReticleScale;
        // The lowest on-screen point of the ring, so the warning sits below it.
        float lowest = cy;
        // The ring is drawn as 64 straight chords; a0 and a1 are the start and end angles of each
        // chord.
        const int Segments = 64;
        for (int i = 0; i < Segments; i++)
        {
            float a0 = i * Mathf.PI * 2f / Segments, a1 = (i + 1) * Mathf.PI * 2f / Segments;
            Vector3 p0 = centre + (cross * Mathf.Cos(a0) + upward * Mathf.Sin(a0)) * ringRadius;
            Vector3 p1 = centre + (cross * Mathf.Cos(a1) + upward * Mathf.Sin(a1)) * ringRadius;
            // Viewport y runs bottom-up and GUI y runs top-down, so each projected point becomes
            // (x·width, (1−y)·height) before drawing.
            Vector3 v0 = camera.WorldToViewportPoint(p0), v1 = camera.WorldToViewportPoint(p1);
            // Only points in front of the camera (z > 0) can push the warning's anchor lower. A
            // point behind the camera projects mirrored and would give a meaningless height.
            if (v0.z > 0f) { lowest = Mathf.Max(lowest, (1f - v0.y) * Screen.height); }
            // A chord is drawn only when both ends are in front of the camera, so when the camera
            // turns, segments that would wrap around behind it are dropped.
            if (v0.z > 0f && v1.z > 0f)
            {
                ShotgunLine(new Vector2(v0.x * Screen.width, (1f - v0.y) * Screen.height),
                            new Vector2(v1.x * Screen.width, (1f - v1.y) * Screen.height), orange);
            }
        }

        // THE RETICLE: a black-outlined cross.
        Rect(new Rect(cx - 11, cy - 2, 7, 4), Color.black);
        Rect(new Rect(cx + 4, cy - 2, 7, 4), Color.black);
        Rect(new Rect(cx - 2, cy - 11, 4, 7), Color.black);
        Rect(new Rect(cx - 2, cy + 4, 4, 7), Color.black);
        // The amber bars are inset 1 px inside the black bars drawn before them, which leaves a 1
        // px black outline around each arm of the cross.
        Rect(new Rect(cx - 10, cy - 1, 6, 2), orange);
        Rect(new Rect(cx + 4, cy - 1, 6, 2), orange);
        Rect(new Rect(cx - 1, cy - 10, 2, 6), orange);
        Rect(new Rect(cx - 1, cy + 4, 2, 6), orange);

        // THE COUNT, under the sight, with a reload bar beneath it while a round is on its way.
        float scale = HudTheme.Scale;
        shotgunCountLabel ??= Style(15, FontStyle.Bold, TextAnchor.MiddleCenter);
        shotgunCountLabel.fontSize = Mathf.RoundToInt(15f * scale);
        string countText = ShotgunRules.Counter(shells, reloadRemaining);
        // The 120-unit box starts 60 units left of centre, so the shell count stays centred under
        // the sight. Every size here is multiplied by HudTheme.Scale.
        Rect counterBox = new(cx - 60f * scale, cy + 26f * scale, ReserveWidth * scale, 25f * scale);
        Text(counterBox, countText, shotgunCountLabel, orange);
        // The reload bar is drawn only while reloadRemaining is positive. Its fill fraction comes
        // from ShotgunRules.ReloadProgress over a dark backing of the same 70 × 4 size.
        if (reloadRemaining > 0f)
        {
            float width = 70f * scale, height = 4f * scale;
            float barY = counterBox.yMax + 5f * scale;
            Rect(new Rect(cx - width * 0.5f, barY, width, height), new Color(0f, 0f, 0f, 0.8f));
            Rect(new Rect(cx - width * 0.5f, barY, width * ShotgunRules.ReloadProgress(reloadRemaining), height), new Color(1.00f, 0.75f, 0.25f));
        }
        if (noAmmo)
        {
            shotgunNoAmmoLabel ??= Style(18, FontStyle.Bold, TextAnchor.MiddleCenter);
            shotgunNoAmmoLabel.fontSize = Mathf.RoundToInt(18f * scale);
            // The warning sits 8 scaled units below whichever is lower, the ring's lowest visible
            // point or the counter box, so it never overlaps either.
            float noAmmoY = Mathf.Max(lowest, counterBox.yMax) + 8f * scale;
            Text(new Rect(cx - ListenWidth * scale, noAmmoY, 300f * scale, 28f * scale), "NO AMMO LOADED!", shotgunNoAmmoLabel, orange);
        }
    }

    /// <summary>
    /// Draws an outlined segment from a to b. It rotates the GUI matrix about a by the segment's
    /// angle and then fills a horizontal rect from a. The grenade arc uses it as well.
    /// </summary>
    static void ShotgunLine(Vector2 a, Vector2 b, Color color)
    {
        Matrix4x4 saved = GUI.matrix;
        try
        {
            // Atan2 of the screen delta gives the angle in radians; RotateAroundPivot takes
            // degrees. The try/finally puts the matrix back even if drawing throws, so later HUD
            // draws are not left rotated.
            GUIUtility.RotateAroundPivot(Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg, a);
            float length = Vector2.Distance(a, b);
            // The length is padded by 1 so neighbouring chords of a ring or arc overlap and leave
            // no gap. The 4-unit black strip under the 2-unit colour strip gives a 1-unit outline.
            Rect(new Rect(a.x, a.y - 2f, length + 1f, 4f), Color.black);
            Rect(new Rect(a.x, a.y - 1f, length + 1f, 2f), color);
        }
        finally { GUI.matrix = saved; }
    }

    // The scan pulse: two fading magenta rings expanding from the screen centre out to its corners.
    internal static void DrawSonarPulse(float age)
    {
        // Sweep maps the pulse age to 0–1. Outside the open interval the pulse is over, or has not
        // started, and nothing is drawn.
        float t = HackRules.Sweep(age);
        if (t <= 0f || t >= 1f) { return; }
        float scale = HudTheme.Scale;
        Vector2 middle = new(Screen.width * 0.5f, Screen.height * 0.5f);
        // Reach is half the screen diagonal, so a ring whose progress reaches 1 touches the
        // corners.
        float reach = middle.magnitude;
        const int Segments = 64;
        for (int ring = 0; ring < 2; ring++)
        {
            // Ring 0 runs on t/0.8 and ring 1 lags 0.2 behind it. At t = 0.5, ring 0 is at 0.625
            // of the reach and ring 1 at 0.375. Each ring therefore finishes before the sweep
            // ends, at t = 0.8 and t = 1 respectively.
            float ringT = Mathf.Clamp01((t - ring * 0.2f) / 0.8f);
            if (ringT <= 0f || ringT >= 1f) { continue; }
            Color color = DroneHacker.Magenta;
            // The opacity falls linearly from 0.85 to 0 as the ring expands.
            color.a = (1f - ringT) * 0.85f;
            float distance = ringT * reach;
            Vector2 previous = middle + new Vector2(distance, 0f);
            // The loop starts at the angle-0 point and steps 64 times to angle 2π, so the last
            // chord closes the circle.
            for (int step = 1; step <= Segments; step++)
            {
                float angle = step * Mathf.PI * 2f / Segments;
                Vector2 next = middle + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
                // The leading ring is 3 units thick and the trailing ring 2, both scaled.
                SonarLine(previous, next, color, (ring == 0 ? 3f : 2f) * scale);
                previous = next;
            }
        }
    }

    /// <summary>
    /// Same rotate-and-fill method as ShotgunLine, but with a single strip of any width and no
    /// black outline.
    /// </summary>
    static void SonarLine(Vector2 a, Vector2 b, Color color, float width)
    {
        Matrix4x4 saved = GUI.matrix;
        try
        {
            GUIUtility.RotateAroundPivot(Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg, a);
            Rect(new Rect(a.x, a.y - width * 0.5f, Vector2.Distance(a, b) + 1f, width), color);
        }
        finally { GUI.matrix = saved; }
    }

    internal static void DrawPaintAim(Camera camera, Vector3 point, bool valid)
    {
        Vector3 view = camera.WorldToViewportPoint(point);
        // The mark is hidden when the point is behind the camera or outside the viewport, instead
        // of being clamped to the edge.
        if (view.z <= 0f || view.x < 0f || view.x > 1f || view.y < 0f || view.y > 1f) { return; }
        float scale = HudTheme.Scale;
        // Viewport to GUI pixels, with y flipped.
        float x = view.x * Screen.width, y = (1f - view.y) * Screen.height;
        Color color = valid ? new Color(0.3f, 1f, 0.55f) : new Color(1f, 0.75f, 0.2f);
        float gap = 12f * scale, length = 7f * scale, thick = 2f * scale;
        // The two passes together draw four L-shaped corner brackets around the point. At scale 1
        // (gap 12, length 7): sx = −1 draws the top-left horizontal arm at x−12…x−5 and the top
        // vertical arms at y−12…y−5. sx = 1 draws the right horizontal arms ending at x+12 and the
        // bottom vertical arms ending at y+12.
        foreach (int sx in new[] { -1, 1 })
        {
            // On the right or bottom side, the arm start is pulled back by its length so the arm
            // ends at the gap line instead of starting there.
            float cornerX = x + sx * gap - (sx == 1 ? length : 0f);
            float cornerY = y + sx * gap - (sx == 1 ? length : 0f);
            Rect(new Rect(cornerX, y - gap, length, thick), color);
            Rect(new Rect(cornerX, y + gap - thick, length, thick), color);
            Rect(new Rect(x - gap, cornerY, thick, length), color);
            Rect(new Rect(x + gap - thick, cornerY, thick, length), color);
        }
    }

    /// <summary>
    /// Orange when a plant is in reach, otherwise the neutral grey-green that the other aim HUDs
    /// also use for "no target".
    /// </summary>
    internal static void DrawWeedAim(bool plant)
    {
        DrawCrosshair(plant ? new Color(1.00f, 0.48f, 0.06f) : new Color(0.80f, 0.84f, 0.78f),
            plant ? "PLANT IN REACH" : "NO PLANT IN REACH");
    }

    internal static void DrawHealAim(bool target, string caption)
    {
        DrawCrosshair(target ? DroneHealBeam.Green : new Color(0.80f, 0.84f, 0.78f), caption);
    }

    /// <summary>
    /// Only the hold bar is drawn, once it has progress; the lit flag does not affect what this
    /// draws.
    /// </summary>
    internal static void DrawMagnetAim(bool lit, float progress)
    {
        if (progress > 0f) { DrawProgress(BelowCaption, progress, DroneMagnet.Red); }
    }

    internal static void DrawGrappleAim(bool target, string caption)
    {
        DrawCrosshair(target ? DroneGrapple.Orange : new Color(0.80f, 0.84f, 0.78f), caption);
    }

    /// <summary>
    /// The lockpick HUD is doubled: the crosshair caption is drawn at twice its size, and the bar
    /// is moved down and widened with the same grow factor.
    /// </summary>
    internal static void DrawLockpickAim(float remaining)
    {
        const float Scale = 2f;   // larger caption and bar
        Color purple = new(0.8f, 0.6f, 1.0f);
        DrawCrosshair(purple, $"LOCKPICKING DOOR  {remaining:0.0}s", null, 15f, 1f, Scale);
        // Below(Scale) places the bar under the larger caption instead of the standard one.
        DrawProgress(Below(Scale), Rules.LockpickProgress(remaining), purple, Scale);
    }

    internal static void DrawHackAim(string caption, float progress)
    {
        const float Scale = 2f;
        Color color = DroneHacker.Magenta;
        // Same doubled layout as the lockpick HUD, with the caller supplying both the caption and
        // the progress.
        DrawCrosshair(color, caption, null, 15f, 1f, Scale);
        DrawProgress(Below(Scale), progress, color, Scale);
    }

    internal static void DrawGrenadeAim(bool ready, string count, bool empty, float loaded,
        bool reloading)
    {
        // The crosshair is olive when ready and grey when not. The count caption turns red only
        // when empty, and otherwise keeps the crosshair's colour.
        Color color = ready ? DroneGrenadeLauncher.Olive : new Color(0.8f, 0.84f, 0.78f);
        DrawCrosshair(color, count, empty ? EmptyRed : null);
        // The bar shows the loaded fraction only while a reload runs.
        if (reloading) { DrawProgress(BelowCaption, loaded, DroneGrenadeLauncher.Olive); }
    }

    // THE ARC: short lines along the projected flight path, plus a burst ring around the landing point.
    internal static void DrawGrenadeArc(Camera camera, List<Vector3> path)
    {
        // Local helper that turns a viewport point into GUI pixels, flipping y.
        Vector2 Screen2(Vector3 v) => new(v.x * Screen.width, (1f - v.y) * Screen.height);
        // With fewer than two points there is no segment to draw. The check also protects
        // path[path.Count − 1] from an empty list.
        if (path.Count < 2) { return; }
        Color line = DroneGrenadeLauncher.Olive;
        // Each consecutive pair of path points becomes one outlined screen segment.
        for (int i = 1; i < path.Count; i++)
        {
            Vector3 a = camera.WorldToViewportPoint(path[i - 1]);
            Vector3 b = camera.WorldToViewportPoint(path[i]);
            if (a.z > 0f && b.z > 0f) { ShotgunLine(Screen2(a), Screen2(b), line); } // behind = culled
        }
        // A flat world-space circle centred on the last point of the path.
        Vector3 burstCenter = path[path.Count - 1];
        // The ring lies in the world's horizontal plane (x and z only), so it looks like an
        // ellipse on the ground from an angle. It uses 24 chords of radius
        // GrenadeRules.RingRadius.
        const int Segments = 24;
        for (int i = 0; i < Segments; i++)
        {
            float a0 = i * Mathf.PI * 2f / Segments, a1 = (i + 1) * Mathf.PI * 2f / Segments;
            Vector3 p0 = burstCenter + new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * GrenadeRules.RingRadius;
            Vector3 p1 = burstCenter + new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * GrenadeRules.RingRadius;
            Vector3 v0 = camera.WorldToViewportPoint(p0), v1 = camera.WorldToViewportPoint(p1);
            if (v0.z > 0f && v1.z > 0f) { ShotgunLine(Screen2(v0), Screen2(v1), line); }
        }
    }

    // The recall hold's bar, drawn 40 px below the crosshair bar's line.
    internal static void DrawRecallHold(float progress, string text = null)
    {
        // The recall bar's top is placed 40 scaled units below the standard progress bar's top, so
        // both can show at once.
        float scale = HudTheme.Scale;
        BootText.DrawRecall(progress, BelowCaption + 40f * scale, text);
    }

    internal static void DrawNeedleAim(bool target, string caption, bool empty = false)
    {
        DrawCrosshair(target ? NeedleBuff.Blue : new Color(0.80f, 0.84f, 0.78f), caption);
        // The warning is drawn only when empty; the crosshair is drawn in either case.
        if (!empty) { return; }
        // Out-of-needles warning in red, above the crosshair.
        float scale = HudTheme.Scale;
        needleOutLabel ??= Style(20, FontStyle.Bold, TextAnchor.MiddleCenter);
        needleOutLabel.fontSize = Mathf.RoundToInt(20f * scale);
        // The box is 300 wide, starting ListenWidth (150) left of centre, and its top is
        // ListenIcon (58) scaled units above the screen centre, which puts it above the crosshair.
        Text(new Rect(Screen.width * 0.5f - ListenWidth * scale, Screen.height * 0.5f - ListenIcon * scale,
            300f * scale, 28f * scale), "OUT OF NEEDLES!", needleOutLabel, EmptyRed);
    }

    internal static void DrawBlastWarning(string text)
    {
        float scale = HudTheme.Scale;
        blastLabel ??= Style(20, FontStyle.Bold, TextAnchor.MiddleCenter);
        blastLabel.fontSize = Mathf.RoundToInt(20f * scale);
        // The text is at most 820 scaled units wide, and never closer than 16 px to either screen
        // edge.
        float textWidth = Mathf.Min(820f * scale, Screen.width - 32f);
        // The height follows the wrapped text plus 8 units of padding, with at least 28 units.
        // Long warnings therefore grow upward, because the box's bottom edge stays fixed.
        float textHeight = Mathf.Max(28f * scale, blastLabel.CalcHeight(new GUIContent(text), textWidth) + 8f * scale);
        // The bottom edge sits 34 scaled units above the screen centre.
        Rect warning = new(Screen.width * 0.5f - textWidth * 0.5f,
            Screen.height * 0.5f - 34f * scale - textHeight, textWidth, textHeight);
        Color end = GUI.color;
        // The alpha pulses with unscaled time, so the warning keeps blinking even when the game's
        // time scale is zero. The previous GUI.color is restored afterwards.
        GUI.color = new Color(end.r, end.g, end.b, end.a * HealthRules.WarningAlpha(Time.unscaledTime));
        Text(warning, text, blastLabel, HealthRed);
        GUI.color = end;
    }

    // The top of the progress bar under the crosshair caption.
    static float BelowCaption => Below(grow: 1f);
    /// <summary>
    /// Bar top = screen centre + BarTop(grow) × scale. A larger grow leaves room for a larger
    /// caption.
    /// </summary>
    static float Below(float grow) => Screen.height * 0.5f + HudThemeRules.BarTop(grow) * HudTheme.Scale;

    // THE BOMB'S AIMING HUD: the arming bar while the charge is held, then the running countdown.
    internal static void DrawBombAim(float arm, float countdown)
    {
        // Countdown wins over arming. When neither value is positive, nothing is drawn.
        float y = BelowCaption;
        if (countdown > 0f)
        {
            // The countdown caption shows one decimal place, for example "DETONATION IN 4.2s".
            DrawCrosshair(DroneBomb.Red, $"DETONATION IN {countdown:0.0}s");
            // The bar runs down with the 8.5-second countdown.
            DrawProgress(y, countdown / BombRules.Countdown, DroneBomb.Red);
        }
        else if (arm > 0f)
        {
            // While the charge is held, the bar fills with the arm fraction the caller gives.
            DrawCrosshair(DroneBomb.Red, "ARMING SELF DESTRUCT");
            DrawProgress(y, arm, DroneBomb.Red);
        }
    }

    /// <summary>
    /// Shared progress bar under the crosshair: BarWidth × Scale × grow wide, centred horizontally.
    /// Its edges are rounded to whole pixels, and it is drawn through HudTheme.Bar with the theme's
    /// segment count.
    /// </summary>
    static void DrawProgress(float y, float progress, Color color, float grow = 1f)
    {
        float scale = HudTheme.Scale * grow;
        float width = HudThemeRules.BarWidth * scale;
        HudTheme.Bar(new Rect(Mathf.Round((Screen.width - width) * 0.5f), Mathf.Round(y),
            Mathf.Round(width), Mathf.Round(HudThemeRules.BarHeight * scale)), progress, color, HudThemeRules.Segments, false);
    }

    internal static void DrawMagnetPrompt(float progress)
    {
        // The drop prompt, low on the screen, with its hold bar under it.
        float scale = HudTheme.Scale;
        // The prompt sits at 72% of the screen height, in a full-width box so the centred text
        // lands mid-screen.
        float y = Screen.height * 0.72f;
        promptLabel ??= Style(24, FontStyle.Bold, TextAnchor.MiddleCenter);
        promptLabel.fontSize = Mathf.RoundToInt(24f * scale);
        Text(new Rect(0, y, Screen.width, 36f * scale), "HOLD LMB TO DROP FROM THE DRONE", promptLabel, HudTheme.Main);
        // The hold bar goes 42 scaled units below the prompt's top, just under its 36-unit text
        // box.
        DrawProgress(y + 42f * scale, progress, DroneMagnet.Red);
    }

    internal static void DrawReviveProgress(float progress)
    {
        // The revive bar is drawn on every call, even at zero progress. The charger and
        // maintenance bars below skip themselves until progress is positive.
        DrawProgress(BelowCaption, progress, ReviveBlue);
    }

    // The remote charger's bar under the crosshair, drawn only once it has progress.
    internal static void DrawChargerProgress(float progress)
    {
        if (progress <= 0f) { return; }
        DrawProgress(BelowCaption, progress, DroneCharger.Yellow);
    }

    // The maintenance hold bar under the crosshair, in green.
    internal static void DrawMaintenanceProgress(float progress)
    {
        if (progress <= 0f) { return; }
        DrawProgress(BelowCaption, progress, MaintenanceGreen);
    }

    /// <summary>
    /// Draws the standard four-armed crosshair with a 1-unit black outline and a centre dot, then a
    /// caption under it. The optional arguments let the caption use a different colour, size,
    /// opacity and grow factor from the arms.
    /// </summary>
    static void DrawCrosshair(Color accent, string caption, Color? captionColor = null, float captionSize = 15f,
        float captionAlpha = 1f, float captionGrow = 1f)
    {
        float scale = HudTheme.Scale;
        float x = Screen.width * 0.5f, y = Screen.height * 0.5f;
        // At scale 1 each arm is 12 units long and starts 6 units from the centre, so the left arm
        // spans x−18 to x−6.
        float gap = 6f * scale, length = 12f * scale;
        // Draws all four arms at a given thickness. reach lengthens each arm by that much at both
        // ends, so the black pass extends past the coloured pass.
        void Arms(float thick, float reach, Color color)
        {
            Rect(new Rect(x - gap - length - reach, y - thick / 2f, length + reach * 2f, thick), color);
            Rect(new Rect(x + gap - reach, y - thick / 2f, length + reach * 2f, thick), color);
            Rect(new Rect(x - thick / 2f, y - gap - length - reach, thick, length + reach * 2f), color);
            Rect(new Rect(x - thick / 2f, y + gap - reach, thick, length + reach * 2f), color);
        }
        float thickness = 2f * scale, border = 1f * scale;
        // The outline pass is 2 × border thicker and reaches 1 border further at each end. With
        // scale 1 that is 4-unit arms spanning x−19 to x−5, under the 2-unit accent arms.
        Arms(thickness + border * 2f, border, Color.black);
        Arms(thickness, 0f, accent);
        // A square dot of the arm thickness fills the empty centre.
        Rect(new Rect(x - thickness / 2f, y - thickness / 2f, thickness, thickness), accent);

        // THE CAPTION, centred under the crosshair.
        weedLabel ??= Style(15, FontStyle.Bold, TextAnchor.MiddleCenter);
        // All callers share one style, so its font size is set on every call. For example, the
        // doubled lockpick caption gets 15 × 2 × scale.
        weedLabel.fontSize = Mathf.RoundToInt(captionSize * captionGrow * scale);
        float width = 440f * captionGrow * scale;
        // The caption box grows with captionGrow in both width and height. Its top is a fixed
        // scaled offset below the centre.
        Rect box = new(x - width * 0.5f, y + HudThemeRules.CaptionTop * scale, width, HudThemeRules.CaptionHeight * captionGrow * scale);
        // captionAlpha only dims the caption; the arms stay opaque.
        Color color = captionColor ?? accent; color.a *= captionAlpha;
        Text(box, caption, weedLabel, color);
    }

    /// <summary>
    /// Draws a module emblem above a world point, with the caption at the point and an optional
    /// side note. It is hidden when the point is behind the camera or within 2% (horizontal) or 3%
    /// (vertical) of the viewport edge.
    /// </summary>
    internal static void DrawTargetBadge(Camera camera, Vector3 point, int mode, string caption, string? side = null)
    {
        Vector3 screen = camera.WorldToViewportPoint(point);
        if (screen.z <= 0f || screen.x < 0.02f || screen.x > 0.98f || screen.y < 0.03f || screen.y > 0.97f) { return; }
        float scale = HudTheme.Scale;
        // The badge is 48 scaled units square. Its 64-unit art is scaled down to fit.
        float size = 48f * scale;
        float x = screen.x * Screen.width, y = (1f - screen.y) * Screen.height;
        // The badge colour comes from its own table, not from ModuleColor. Mode 0 is yellow, and
        // any mode not listed is cyan.
        Color color = mode switch
        {
            DroneBomb.Mode => DroneBomb.Red,
            DroneBoombox.Mode => DroneBoombox.Lime,
            DroneHacker.Mode => DroneHacker.Magenta,
            DroneMagnet.Mode => DroneMagnet.Red,
            DroneHealBeam.Mode => DroneHealBeam.Green,
            DroneWeedKiller.Mode => new Color(1.00f, 0.48f, 0.06f),
            DroneGrapple.Mode => DroneGrapple.Orange,   // matches DrawGrappleAim
            DroneNeedleGun.Mode => NeedleBuff.Blue,
            0 => new Color(1.00f, 0.86f, 0.08f),
            _ => new Color(0.30f, 0.90f, 1.00f),
        };
        // The module's own emblem in its colour, on a panel above the target.
        Matrix4x4 outer = GUI.matrix;
        try
        {
            // The GUI matrix maps the 64 × 64 icon canvas onto the badge square: its top-left
            // corner is centred horizontally on the point, with its bottom 16 scaled units above
            // it, and it is scaled by size / 64. The try/finally restores the matrix.
            GUI.matrix = outer * Matrix4x4.TRS(new Vector3(x - size * 0.5f, y - size - 16f * scale, 0f),
                Quaternion.identity, new Vector3(size / 64f, size / 64f, 1f));
            // The panel and the icon share the same 64-unit rect, and the icon is drawn striped.
            Panel(new Rect(0f, 0f, 64f, 64f), color, backingAlpha: HudThemeRules.BackingAlpha);
            DrawModuleIcon(new Rect(0f, 0f, 64f, 64f), mode, color);
        }
        finally { GUI.matrix = outer; }
        targetLabel ??= Style(13, FontStyle.Bold, TextAnchor.MiddleCenter);
        targetLabel.fontSize = Mathf.RoundToInt(13f * scale);
        // The caption box is a fixed 200 px wide around the point, while its height follows the
        // scale.
        Text(new Rect(x - 100, y - 14f * scale, 200, 22f * scale), caption, targetLabel, color);
        // An optional side note to the right of the badge, level with its middle.
        if (!string.IsNullOrEmpty(side))
        {
            sideLabel ??= Style(15, FontStyle.Bold, TextAnchor.MiddleLeft);
            sideLabel.fontSize = Mathf.RoundToInt(15f * scale);
            // middle is the vertical centre of the emblem square, so the side note's 24-unit box
            // lines up with it.
            float middle = y - 16f * scale - size * 0.5f;
            Text(new Rect(x + size * 0.5f + 8f * scale, middle - 12f * scale, 160f * scale, 24f * scale),
                side, sideLabel, color);
        }
    }

    // Shrink the font until the text fits the box; the result is cached per style until text or font change.
    static readonly Dictionary<GUIStyle, (string Text, Font Font)> fitted = new();

    /// <summary>
    /// Picks a font size for text in a box, from largest down to the first size that fits, without
    /// wrapping or with wrapping. On a cache hit it returns at once, relying on the style still
    /// holding the size fitted last time.
    /// </summary>
    static void Fit(GUIStyle style, string text, int largest, int smallest, Rect box, bool wrap)
    {
        // Only the text and the font are compared. The same text in a differently sized box reuses
        // the earlier size.
        if (fitted.TryGetValue(style, out (string Text, Font Font) memo) && memo.Text == text && memo.Font == style.font) { return; }
        style.wordWrap = wrap;
        GUIContent probe = new(text);
        // The loop stops at the first fitting size. If nothing fits, it leaves the loop at
        // smallest without testing it. With largest 20 and smallest 12, sizes 20 down to 13 are
        // tried, and 12 is used if none of them fit.
        int size = largest;
        // Wrapped text is tested by its height at the box width, and single-line text by its
        // width.
        for (; size > smallest; size--)
        {
            style.fontSize = size;
            bool fits = wrap ? style.CalcHeight(probe, box.width) <= box.height : style.CalcSize(probe).x <= box.width;
            if (fits) { break; }
        }
        // Applied again after the loop, because the loop variable ends one step past the last size
        // written when no size fits.
        style.fontSize = size;
        fitted[style] = (text, style.font);
    }

    // THE LISTENING BOX: which body is heard (employee or drone) and the key that switches it, fading out
    // after a switch.
    static void DrawListening(float left, bool hearingBody, string key, float sinceSwap)
    {
        // ListenRules.Alpha turns the time since the last switch into an opacity. Once it reaches
        // zero the whole box is skipped.
        float fade = ListenRules.Alpha(sinceSwap);
        if (fade <= 0f) { return; }
        listenLabel ??= Style(15, FontStyle.Bold, TextAnchor.MiddleCenter);
        // The panel and the icon are yellow (Warning) while the employee body is heard, and the
        // main HUD colour while the drone is heard.
        Color highlight = hearingBody ? Warning : HudTheme.Main;
        Color baseColor = GUI.color;
        // Fading the GUI.color alpha fades every fill and label inside the box, since Rect and
        // Text both multiply by it. The finally puts the caller's colour back.
        GUI.color = new Color(baseColor.r, baseColor.g, baseColor.b, baseColor.a * fade);
        try
        {
            Rect box = new(left, 20f, ListenWidth, 116f);
            // The box is positioned in the panel-scaled units set up by Draw, 20 units from the
            // top, like the battery and reserve boxes.
            Panel(box, highlight, backingAlpha: HudThemeRules.BackingAlpha);
            Text(new Rect(left + 8f, 27f, 134f, 22f), "LISTENING", listenLabel, HudTheme.Bright(HudTheme.Main));
            Text(new Rect(left + 8f, 47f, 134f, 22f), "[" + key + "] SWITCH", listenLabel, HudTheme.Bright(HudTheme.Main));
            DrawListenIcon(new Rect(left + 46f, 73f, ListenIcon, ListenIcon), hearingBody, HudTheme.Bright(highlight));
            // ListenRules.Flash gives the overlay's opacity after a switch; it is drawn only while
            // positive.
            float flash = ListenRules.Flash(sinceSwap);
            if (flash > 0f)
            {
                // A flash over the whole box right after a switch.
                Color light = HudTheme.Bright(highlight);
                Rect(box, new Color(light.r, light.g, light.b, flash));
            }
        }
        finally { GUI.color = baseColor; }
    }

    // THE RESERVE BOX: a spare battery ready in its tray.
    static void DrawReserve(float left)
    {
        // Shares the listening box's label style, created here too in case this box is drawn
        // first.
        listenLabel ??= Style(15, FontStyle.Bold, TextAnchor.MiddleCenter);
        Color highlight = HudTheme.Main;
        Color brightColor = HudTheme.Bright(highlight);
        // Same top and height as the battery and listening boxes, so the three line up in a row.
        Panel(new Rect(left, 20f, ReserveWidth, 116f), highlight, backingAlpha: HudThemeRules.BackingAlpha);
        Text(new Rect(left + 8f, 27f, 104f, 22f), "RESERVE", listenLabel, brightColor);
        // A 64 × 34 battery body. Its 2-unit walls are drawn as four strips, and a 6-wide terminal
        // is centred on the right with a 10-unit margin top and bottom.
        Rect dock = new(left + 24f, 55f, 64f, 34f);
        // The battery outline with its terminal on the right.
        Rect(new Rect(dock.x, dock.y, dock.width, 2f), brightColor);                 // top
        Rect(new Rect(dock.x, dock.yMax - 2f, dock.width, 2f), brightColor);          // bottom
        Rect(new Rect(dock.x, dock.y, 2f, dock.height), brightColor);                 // left side
        Rect(new Rect(dock.xMax - 2f, dock.y, 2f, dock.height), brightColor);         // right edge...
        Rect(new Rect(dock.xMax, dock.y + 10f, 6f, dock.height - 20f), brightColor);  // ...with the terminal
        // The charge fill, half the inside.
        Rect(new Rect(dock.x + 5f, dock.y + 5f, (dock.width - 10f) * 0.5f, dock.height - 10f), brightColor);
        // The status text is always "READY", because Draw calls this only when a reserve is ready.
        Text(new Rect(left + 8f, 102f, 104f, 22f), "READY", listenLabel, brightColor);
    }

    // The employee and drone glyphs, drawn on a 64x64 canvas scaled to r.
    static void DrawListenIcon(Rect r, bool employee, Color color)
    {
        // Maps a 64 × 64 canvas onto r, so the glyph coordinates below are canvas units.
        Matrix4x4 saved = GUI.matrix;
        GUI.matrix = saved * Matrix4x4.TRS(new Vector3(r.x, r.y, 0f), Quaternion.identity,
            new Vector3(r.width / 64f, r.height / 64f, 1f));
        // A stripe origin of 0 makes Rect split these fills into stripe rows measured from the
        // canvas top, unless Classic is on. The finally clears it and restores the matrix.
        stripeOrigin = 0f;
        try
        {
            // The employee glyph is a coloured silhouette, with Dark fills cutting out the visor,
            // eye pockets and suit details, and a White glint.
            if (employee)
            {
                // Helmet, visor, face and shoulders.
                Rect(new Rect(24f, 3f, 16f, 2f), color);
                Rect(new Rect(21f, 5f, 22f, 2f), color);
                // The main helmet block. The thinner rows above it round its top, and the 2-wide
                // strips at its sides form ear pieces.
                Rect(new Rect(19f, 7f, 26f, 24f), color);
                Rect(new Rect(17f, 11f, 2f, 9f), color);
                Rect(new Rect(45f, 11f, 2f, 9f), color);
                Rect(new Rect(15f, 13f, 2f, 3f), color);
                Rect(new Rect(47f, 13f, 2f, 3f), color);
                Rect(new Rect(22f, 10f, 20f, 8f), Dark);
                Rect(new Rect(24f, 11f, 5f, 2f), White);
                Rect(new Rect(22f, 21f, 6f, 8f), Dark);
                Rect(new Rect(21f, 22f, 8f, 6f), Dark);
                Rect(new Rect(36f, 21f, 6f, 8f), Dark);
                Rect(new Rect(35f, 22f, 8f, 6f), Dark);
                Rect(new Rect(24f, 24f, 2f, 2f), color);
                Rect(new Rect(38f, 24f, 2f, 2f), color);
                Rect(new Rect(25f, 31f, 14f, 2f), color);
                Rect(new Rect(14f, 33f, 36f, 3f), color);
                Rect(new Rect(10f, 36f, 44f, 24f), color);
                // Eight dark 5 × 3 steps from each side, moving 4 across and 3 down per step. They
                // run from x 12 and x 47 toward each other and cross in the torso.
                for (int step = 0; step < 8; step++)
                {
                    Rect(new Rect(12f + step * 4f, 36f + step * 3f, 5f, 3f), Dark);
                    Rect(new Rect(47f - step * 4f, 36f + step * 3f, 5f, 3f), Dark);
                }
            }
            else
            {
                // Drone glyph: two rotor bars on struts, a cross beam, a body with a dark lens and
                // a glint, and two legs with feet.
                Rect(new Rect(2f, 18f, 20f, 3f), color);
                Rect(new Rect(42f, 18f, 20f, 3f), color);
                Rect(new Rect(10f, 21f, 4f, 7f), color);
                Rect(new Rect(50f, 21f, 4f, 7f), color);
                Rect(new Rect(6f, 28f, 52f, 4f), color);
                Rect(new Rect(19f, 24f, 26f, 18f), color);
                Rect(new Rect(28f, 30f, 8f, 7f), Dark);
                Rect(new Rect(29f, 31f, 3f, 2f), White);
                Rect(new Rect(21f, 42f, 3f, 10f), color);
                Rect(new Rect(40f, 42f, 3f, 10f), color);
                Rect(new Rect(16f, 51f, 11f, 3f), color);
                Rect(new Rect(37f, 51f, 11f, 3f), color);
            }
        }
        finally { stripeOrigin = null; GUI.matrix = saved; }
    }

    // THE HEALTH BAR: shown after the drone takes damage and faded out again by HealthRules.
    static ulong healthDrone = ulong.MaxValue;
    /// <summary>
    /// Remembers the last health seen and when it last fell, so the bar can show after a hit.
    /// healthDrone starts at ulong.MaxValue, which makes the first call take the reset path.
    /// </summary>
    static float lastHealth = float.NaN, lastHit = float.NegativeInfinity;
    /// <summary>
    /// Shared by the health panel and the blast warning.
    /// </summary>
    internal static readonly Color HealthRed = new(1.00f, 0.23f, 0.23f);

    // Cached captions, rebuilt only when their values change.
    static (int Charge, int Max, string Caption) pointsText;
    /// <summary>
    /// Each cache tuple holds the values its caption was built from. A null caption marks it as not
    /// yet built, since the default tuple is (0, 0, null).
    /// </summary>
    static (int Charge, int Max, string Caption) hpText;
    static (int Carried, int Max, string Caption) cargoText;
    static (int Pounds, int Max, string Caption) weightText;

    /// <summary>
    /// Draws the health panel under the battery box. lastHit is updated before the alpha check, so
    /// hits are recorded even while the bar is hidden.
    /// </summary>
    static void DrawHealth(DroneState state, float left, Color baseColor)
    {
        // On a drone change the previous health is taken from the new drone and the hit time is
        // cleared, so switching drones never registers as a hit.
        if (healthDrone != state.Id) { healthDrone = state.Id; lastHealth = state.Health; lastHit = float.NegativeInfinity; }
        // HealthRules.Hit decides whether the change from lastHealth counts as damage. If it does,
        // the unscaled time starts the bar's fade timer.
        if (HealthRules.Hit(lastHealth, state.Health)) { lastHit = Time.unscaledTime; }
        lastHealth = state.Health;

        // The opacity depends on the time since the last hit and on the current health. It is zero
        // when the panel should be hidden.
        float alpha = HealthRules.BarAlpha(Time.unscaledTime - lastHit, state.Health);
        if (alpha <= 0f) { return; }
        healthLabel ??= Style(17, FontStyle.Bold, TextAnchor.MiddleLeft);
        Color color = GUI.color; GUI.color = new Color(baseColor.r, baseColor.g, baseColor.b, baseColor.a * alpha);
        try
        {
            // A non-finite health reads as 0, and the result is clamped to 0…Max before it is
            // shown or used as a bar fraction.
            float health = Mathf.Clamp(Rules.Finite(state.Health) ? state.Health : 0f, 0f, HealthRules.Max);
            Panel(new Rect(left, 142f, 308f, 42f), HealthRed, backingAlpha: HudThemeRules.BackingAlpha);
            // Rounding up keeps any living value from showing as 0. For example, 0.3 health reads
            // "HP 1", and only exactly 0 reads "HP 0".
            int roundedHp = Mathf.CeilToInt(health);
            // The Max slot of this tuple is unused and is always 0; only the rounded HP is
            // compared.
            if (hpText.Caption == null || hpText.Charge != roundedHp) { hpText = (roundedHp, 0, $"HP {roundedHp}"); }
            Text(new Rect(left + 14f, 148f, 110f, 30f), hpText.Caption, healthLabel, HealthRed);
            HudTheme.Bar(new Rect(left + 104f, 156f, 186f, 14f), health / HealthRules.Max, HealthRed, HudThemeRules.Segments, true);
            // StaysUp uses the raw health to decide whether the critical warning shows. It is
            // drawn under the bar with its own pulsing alpha.
            if (HealthRules.StaysUp(state.Health))
            {
                // A pulsing red damage warning under the bar.
                warningLabel ??= Style(30, FontStyle.Bold, TextAnchor.MiddleCenter);
                // Wrapping is off, so the 600-wide line overflows instead of breaking. Starting
                // 146 left of the panel centres it on the 308-wide panel: left − 146 + 300 = left
                // + 154.
                warningLabel.wordWrap = false;
                GUI.color = new Color(baseColor.r, baseColor.g, baseColor.b, baseColor.a * HealthRules.WarningAlpha(Time.unscaledTime));
                Text(new Rect(left - 146f, 190f, 600f, 40f), "WARNING: CRITICAL DAMAGE", warningLabel, HealthRed);
            }
        }
        finally { GUI.color = color; }
    }

    /// <summary>
    /// Draws the whole status HUD: the title and cargo panel, the battery box with its health,
    /// listening and reserve neighbours, and the active-module box. Everything is laid out in units
    /// scaled by HudTheme.PanelScale.
    /// </summary>
    internal static void Draw(DroneState state, int mode, string status, float moduleAlpha = 1f,
        bool hearingBody = false, string listenKey = "T", float sinceListenSwap = 0f)
    {
        // All the main styles are created once together. Only their colours differ from call to
        // call.
        small ??= Style(12, FontStyle.Bold, TextAnchor.UpperLeft); title ??= Style(19, FontStyle.Bold);
        batteryLabel ??= Style(15, FontStyle.Bold, TextAnchor.MiddleCenter);
        number ??= Style(40, FontStyle.Bold, TextAnchor.MiddleCenter); module ??= Style(28, FontStyle.Bold);
        body ??= Style(15, FontStyle.Normal); cargo ??= Style(30, FontStyle.Bold);

        // The caller's matrix and colour are saved first and restored in the finally, so the panel
        // scale and the module fade cannot leak into later draws.
        Matrix4x4 outer = GUI.matrix; Color baseColor = GUI.color;
        // width and height are the screen measured in panel units. For example, a 1920 px screen
        // at scale 1.5 gives 1280, and positions are computed against that.
        float scale = HudTheme.PanelScale, width = Screen.width / scale, height = Screen.height / scale;
        GUI.matrix = outer * Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        try
        {
        Color accent = HudTheme.Accent;
        Panel(new Rect(24, 24, 318, 155), accent, backingAlpha: HudThemeRules.BackingAlpha);
        Text(new Rect(39, 34, 290, 25), "UTILITY DRONE", title, HudTheme.Main);
        Text(new Rect(39, 63, 290, 19), "SOFTWARE VERSION 0.8.5 BETA", small, HudTheme.Dim);
        Rect(new Rect(39, 88, 287, 1), HudTheme.Line);
        // Cargo weight is rounded to whole pounds before comparing, so small changes below one
        // pound do not rebuild the caption.
        int carried = state.Cargo.Length, pounds = Mathf.RoundToInt(state.CargoWeight), capacity = Rules.CargoSlots;
        // The caption is rebuilt only when the count or the capacity changes. The null check
        // forces the first build.
        if (cargoText.Caption == null || cargoText.Carried != carried || cargoText.Max != capacity)
        { cargoText = (carried, capacity, $"CARGO {carried}/{capacity}"); }
        int limit = Mathf.RoundToInt(Rules.CargoWeightLimit);
        if (weightText.Caption == null || weightText.Pounds != pounds || weightText.Max != limit)
        { weightText = (pounds, limit, $"WEIGHT {pounds} / {limit} LB"); }
        Text(new Rect(39, 97, 290, 42), cargoText.Caption, cargo, HudTheme.Main);
        Text(new Rect(39, 140, 290, 22), weightText.Caption, body, HudTheme.Main);

        // The battery band picks the box colour: band 1 is yellow, band 2 green, and any other
        // band red.
        int battery = Rules.BatteryPercent(state.Charge);
        // The battery upgrade comes from the plugin's appearance settings. Without a plugin
        // instance it falls back to the standard battery, which changes the point count and the
        // maximum shown.
        int upgrade = Plugin.Instance != null ? Plugin.Instance.Appearance.Battery : BatteryRules.Standard;
        Color batteryColor = Rules.BatteryBand(battery) switch
        {
            1 => new Color(1.00f, 0.84f, 0.18f),
            2 => new Color(0.25f, 1.00f, 0.45f),
            _ => new Color(1.00f, 0.23f, 0.23f),
        };
        // Left edge of the 308-wide battery box, chosen so the box is centred on the screen: half
        // the panel width minus 154.
        float antennaTop = Screen.width / scale * 0.5f - 154f;
        Panel(new Rect(antennaTop, 20f, 308f, 116f), batteryColor, backingAlpha: HudThemeRules.BackingAlpha);
        Text(new Rect(antennaTop + 12, 27f, 284, 22), "BATTERY POINTS", batteryLabel, HudTheme.Bright(HudTheme.Main));
        int points = BatteryRules.Points(state.Charge, upgrade), maxPoints = BatteryRules.MaxPoints(upgrade);
        if (pointsText.Caption == null || pointsText.Charge != points || pointsText.Max != maxPoints)
        { pointsText = (points, maxPoints, $"{points}/{maxPoints}"); }
        Text(new Rect(antennaTop + 12, 46f, 284, 55), pointsText.Caption, number, HudTheme.Bright(batteryColor));
        HudTheme.Bar(new Rect(antennaTop + 18, 106f, 272, 14), battery / 100f, batteryColor, HudThemeRules.Segments, true);

        // Health, listening and reserve are placed relative to the battery box. The listening box
        // sits ListenGap to its right, and the reserve box ends ListenGap to its left.
        DrawHealth(state, antennaTop, baseColor);
        // Listening sits ListenGap to the right of the battery box, which is 308 wide.
        DrawListening(antennaTop + 308 + ListenGap, hearingBody, listenKey, sinceListenSwap);
        // The RESERVE box, left of the battery box, while a spare battery is ready.
        if (UpgradeRules.ReserveReady(UpgradeRules.Level(UpgradeRules.EmergencyReserve), state.ReserveUsed))
        { DrawReserve(antennaTop - ListenGap - ReserveWidth); }
        // Mode 0 and the defibrillator mode are recognised here by value. Their names and
        // summaries are picked by the guard arms of the switches below.
        bool singleTarget = mode == 0, supportTarget = mode == DefibRules.Mode;
        Color modeColor = ModuleColor(mode);
        GUI.color = new Color(baseColor.r, baseColor.g, baseColor.b, baseColor.a * Mathf.Clamp01(moduleAlpha));
        // The box grows downward by however much the status text is taller than one 59px row.
        float row = 59f;
        // Status text wraps at 314 units. Only the height above one 59-unit row enlarges the box.
        // For example, a status that wraps to 80 units adds 21, giving a 237-unit box and a
        // 211-unit side stripe.
        float statusHeight = Mathf.Max(row, body.CalcHeight(new GUIContent(status), 314f));
        float halfExtra = statusHeight - row;
        // The base 216-unit box is centred vertically; extra status height extends only its
        // bottom.
        float top = height * 0.5f - 108f;
        // moduleAlpha, set into GUI.color just before, fades this box and all of its contents
        // together.
        Panel(new Rect(24, top, 350, 216f + halfExtra), modeColor, backingAlpha: HudThemeRules.ModuleBackingAlpha);
        Rect(new Rect(24, top + 13, 4, 190f + halfExtra), modeColor);
        Text(new Rect(43, top + 13, 260, 20), "ACTIVE MODULE", small, HudTheme.Dim);
        // The Classic look shows the 1-based, two-digit slot number, so mode 0 shows "01".
        // Negative modes have none.
        if (HudTheme.Classic && mode >= 0)
        {
            Text(new Rect(321, top + 13, 40, 20), (mode + 1).ToString("00"), small, modeColor);
        }
        // A faint wash of the module colour behind the emblem. The emblem is drawn only for
        // non-negative modes.
        Rect iconBox = new(42f, top + 45f, 64f, 64f);
        Rect(iconBox, new Color(modeColor.r, modeColor.g, modeColor.b, 0.10f));
        // The module's own emblem, the same 64x64 art the badges use.
        if (mode >= 0) { DrawModuleIcon(iconBox, mode, modeColor); }
        // Arms are checked in order, so specific mode constants win first. Any other non-negative
        // mode falls to "LOCKPICKER", and a negative mode means "NO MODULE".
        string name = mode switch { DroneBomb.Mode => "SELF DESTRUCT", DroneBoombox.Mode => "BOOMBOX", DroneHacker.Mode => "TRAP HACKER", DroneShotgun.Mode => "SHOTGUN", DroneMagnet.Mode => "MAGNET", DroneHealBeam.Mode => "HEALING BEAM", DroneWeedKiller.Mode => "WEED KILLER", _ when singleTarget => "ZAP GUN", _ when supportTarget => "DEFIBRILLATOR", DroneSprayPaint.Mode => "SPRAY PAINT", DroneNeedleGun.Mode => "STIM INJECTOR", DroneGrenadeLauncher.Mode => "STUN LAUNCHER", DronePinger.Mode => "PINGER", DroneGrapple.Mode => "GRAPPLE WINCH", _ when mode >= 0 => "LOCKPICKER", _ => "NO MODULE",
        };
        // Same order and fallbacks as the name switch.
        string summary = mode switch { DroneBomb.Mode => "HIGH-YIELD DEMOLITION CHARGE", DroneBoombox.Mode => "PORTABLE MUSIC SYSTEM", DroneHacker.Mode => "FACILITY SECURITY OVERRIDE TERMINAL", DroneShotgun.Mode => "SINGLE-BARREL SHOTGUN", DroneMagnet.Mode => "EMPLOYEE AND VEHICLE RECOVERY MAGNET", DroneHealBeam.Mode => "EMPLOYEE FIELD TREATMENT EMITTER", DroneWeedKiller.Mode => "UNLIMITED WEED KILLER DISPENSER", _ when singleTarget => "ELECTRICAL INCAPACITATION DEVICE DG-2", _ when supportTarget => "EMPLOYEE RESUSCITATION DEVICE DB4", DroneSprayPaint.Mode => "SPRAYPAINT DISPENSER", DroneNeedleGun.Mode => "FIELD STIMULANT INJECTOR", DroneGrenadeLauncher.Mode => "STUN GRENADE LAUNCHER", DronePinger.Mode => "CREW WAYPOINT MARKER", DroneGrapple.Mode => "CABLE RECOVERY WINCH", _ when mode >= 0 => "AUTOMATIC LOCKPICKER", _ => "EMPTY LOADOUT",
        };
        if (moduleNameStyle == null)
        {
            moduleNameStyle = Style(38, FontStyle.Bold);
        }
        // Set on every call, so the name always stays one line for Fit to shrink.
        moduleNameStyle.wordWrap = false;
        if (moduleNoteStyle == null)
        {
            GUIStyle entering = Style(18, FontStyle.Bold);
            // The summary style is built once from a wrapping 18-point style and passed through
            // HudTheme.Striped.
            moduleNoteStyle = HudTheme.Striped(entering);
        }
        // Both boxes come from ModuleWindowRules offsets from the box top, 121 units in from the
        // left, past the emblem.
        Rect nameBox = new(121f, top + ModuleWindowRules.NameTop, ModuleWindowRules.TextWidth, ModuleWindowRules.NameHeight), noteBox = new(121f, top + ModuleWindowRules.NoteTop, ModuleWindowRules.TextWidth, ModuleWindowRules.NoteHeight);
        // Fit runs before Text because it sets the font size that Text then draws with. It is
        // cached, so an unchanged name does no measuring.
        Fit(moduleNameStyle, name, ModuleWindowRules.NameLargest, ModuleWindowRules.NameSmallest, nameBox, wrap: false);
        Fit(moduleNoteStyle, summary, ModuleWindowRules.NoteLargest, ModuleWindowRules.NoteSmallest, noteBox, wrap: true);
        // Classic draws the name in the main colour, otherwise in the brightened module colour.
        Color modeColorBright = HudTheme.Bright(modeColor);
        // The summary line always uses the brightened module colour.
        Text(nameBox, name, moduleNameStyle, HudTheme.Classic ? HudTheme.Main : modeColorBright);
        Text(noteBox, summary, moduleNoteStyle, modeColorBright);
        Rect(new Rect(42, top + 139f, 314, 1), HudTheme.Line);
        Text(new Rect(42, top + 149f, 314, statusHeight), status, body, HudTheme.Main);
        // The full colour is restored before the finally. Without it, the fade would stay on for
        // anything added after the module box.
        GUI.color = baseColor;
        }
        finally { GUI.matrix = outer; GUI.color = baseColor; }
    }

    // THE CONTROLS PANEL, bottom-center: one row of key chips and actions per entry in rows. Returns the
    // panel's top edge in screen pixels.
    internal static float DrawControls(
        System.Collections.Generic.IReadOnlyList<(string Key, string Action)>[] rows)
    {
        // Chip labels are centred in their chip and action labels are left-aligned. Wrapping is
        // turned off so CalcSize measures a single line.
        chipKey ??= Style(13, FontStyle.Bold, TextAnchor.MiddleCenter);
        chipAction ??= Style(13, FontStyle.Normal, TextAnchor.MiddleLeft);
        // The rows are measured before the scaled matrix is set. The sizes still come out in panel
        // units, because CalcSize does not depend on GUI.matrix.
        chipKey.wordWrap = chipAction.wordWrap = false;

        Matrix4x4 outer = GUI.matrix;
        Color baseColor = GUI.color;
        float scale = HudTheme.PanelScale, width = Screen.width / scale, height = Screen.height / scale;
        Color accent = HudTheme.Accent;

        // Each row's width: chip, 7px gap, action text and 20px trailing space per entry.
        float[] widths = new float[rows.Length];
        // First pass: measure each row so the panel width and the row centring are known before
        // anything is drawn.
        for (int row = 0; row < rows.Length; row++)
        {
            foreach ((string chipText, string action) in rows[row])
            {
                // ChipWidth turns the key text's width into the chip's width. The same call is
                // repeated in the drawing pass so the positions match this measure.
                float chipWidth = ControlsRules.ChipWidth(chipKey.CalcSize(new GUIContent(chipText)).x);
                float actionWidth = chipAction.CalcSize(new GUIContent(action)).x;
                widths[row] += chipWidth + ControlsRules.ActionGap + actionWidth + ControlsRules.EntryGap;
            }
        }

        // The panel is as wide as the widest row minus its trailing gap, plus 24, with at least
        // 200 units of content width and at most the screen width minus 30. If EntryGap were 20, a
        // 340-unit row would give 344. With no rows, the 200 minimum applies.
        float panelWidth = UnityEngine.Mathf.Min(width - 30f,
            UnityEngine.Mathf.Max(widths.Length > 0 ? widths.Max() : 0f, 200f) - ControlsRules.EntryGap + 24f);
        // PanelHeight gives the height for the number of rows.
        float panelHeight = ControlsRules.PanelHeight(rows.Length);
        // Centred horizontally, with its bottom BottomGap above the screen bottom.
        Rect box = new((width - panelWidth) * 0.5f, height - ControlsRules.BottomGap - panelHeight,
            panelWidth, panelHeight);

        // Kept 6px inside the right screen edge.
        box.width = Mathf.Min(panelWidth + 18f, width - 6f - box.x);
        // The scale is applied only now, since the layout above is already in panel units.
        GUI.matrix = outer * Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        try
        {
        Panel(box, accent, backingAlpha: HudThemeRules.BackingAlpha);
        for (int row = 0; row < rows.Length; row++)
        {
            // Centered on the text span, without the last entry's trailing space.
            float rowX = (width - (widths[row] - ControlsRules.EntryGap)) * 0.5f;
            // Rows are 32 units apart, starting Padding below the panel top. Each row is centred
            // on the screen independently of the others.
            float rowY = box.y + ControlsRules.Padding + row * 32f;

            foreach ((string key, string action) in rows[row])
            {
                // Second pass: each chip is placed at the running x, measured exactly as in the
                // first pass.
                float chipWidth = ControlsRules.ChipWidth(chipKey.CalcSize(new GUIContent(key)).x);
                Rect chip = new(rowX, rowY, chipWidth, ControlsRules.ChipHeight);
                // A faint backing and a half-strength outline in the accent colour.
                Rect(chip, new Color(accent.r, accent.g, accent.b, 0.12f));
                Color activeLine = new(accent.r, accent.g, accent.b, 0.5f);
                Rect(new Rect(chip.x, chip.y, chip.width, 1), activeLine);
                Rect(new Rect(chip.x, chip.yMax - 1, chip.width, 1), activeLine);
                Rect(new Rect(chip.x, chip.y, 1, chip.height), activeLine);
                Rect(new Rect(chip.xMax - 1, chip.y, 1, chip.height), activeLine);
                // The key text is centred in the chip, and the pen then moves past the chip and
                // the action gap.
                Text(chip, key, chipKey, HudTheme.Main);
                rowX += chipWidth + ControlsRules.ActionGap;
                float actionWidth = chipAction.CalcSize(new GUIContent(action)).x;
                Text(new Rect(rowX, rowY, actionWidth + ControlsRules.LabelSlack, ControlsRules.ChipHeight), action, chipAction, HudTheme.Dim);
                // Each entry advances by its action's width plus EntryGap, matching the first
                // pass's sum.
                rowX += actionWidth + ControlsRules.EntryGap;
            }
        }
        }
        finally { GUI.matrix = outer; GUI.color = baseColor; }
        // Converted back to screen pixels.
        return box.y * scale;
    }

    /// <summary>
    /// Every style wraps its text; like every HudTheme style, it reads no rich-text markup.
    /// </summary>
    static GUIStyle Style(int size, FontStyle weight, TextAnchor alignment = TextAnchor.UpperLeft) => HudTheme.Style(size, alignment, wrap: true, weight);

    // Every HUD label goes through here, with the shared drop shadow.
    static void Text(Rect rect, string text, GUIStyle style, Color color, bool shadow = true)
    {
        // The tint is reset to white so only the current alpha carries over; the colour comes from the argument.
        Color baseColor = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, baseColor.a);
        HudTheme.Label(rect, text, style, color, shadow ? HudThemeRules.ShadowOffset : 0f);
        GUI.color = baseColor;
    }

    // While baking, fills go into the pixel array instead: each icon unit is a BadgeScale-sized block,
    // blended source-over onto the transparent field, with rows flipped for the texture.
    static void Bake(Rect rect, Color color)
    {
        // rect is in 64-unit icon coordinates. Multiplying by BadgeScale (2) and rounding gives
        // pixel bounds, clamped to the 128-pixel field. For example, the needle tip at y 30.5 with
        // height 1 covers pixel row 61 only.
        int left = Mathf.Max(0, Mathf.RoundToInt(rect.x * BadgeScale));
        int right = Mathf.Min(BadgePixels, Mathf.RoundToInt(rect.xMax * BadgeScale));
        int bottom = Mathf.Max(0, Mathf.RoundToInt(rect.y * BadgeScale));
        int top = Mathf.Min(BadgePixels, Mathf.RoundToInt(rect.yMax * BadgeScale));
        // Pixel rows are counted from the top as in GUI space. SetPixels stores row 0 at the
        // bottom, so each row index is mirrored.
        for (int y = bottom; y < top; y++)
        {
            int row = (BadgePixels - 1 - y) * BadgePixels;
            for (int x = left; x < right; x++)
            {
                Color under = baking![row + x];
                // Source-over compositing with straight alpha: new alpha = a + under.a × (1 − a).
                // A 0.10 wash over a clear pixel stays at alpha 0.10, and an opaque fill over it
                // gives alpha 1 with the fill's own colour.
                float a = color.a, inverse = 1f - a;
                float na = a + under.a * inverse;
                // The blended colour is divided by the new alpha so it stays unpremultiplied. A
                // pixel whose result has zero alpha becomes Color.clear instead of dividing by
                // zero.
                baking[row + x] = na <= 0f ? Color.clear : new Color((color.r * a + under.r * under.a * inverse) / na, (color.g * a + under.g * under.a * inverse) / na, (color.b * a + under.b * under.a * inverse) / na, na);
            }
        }
    }

    /// <summary>
    /// The single fill primitive behind every shape in this class. When baking it writes pixels and
    /// returns; otherwise it draws a white texture tinted by the colour.
    /// </summary>
    static void Rect(Rect rect, Color color)
    {
        if (baking != null) { Bake(rect, color); return; }
        Color baseColor = GUI.color;
        // The fill's own alpha is multiplied by the current GUI alpha, so fading a whole box
        // through GUI.color fades its fills too.
        GUI.color = new Color(color.r, color.g, color.b, color.a * baseColor.a);
        // Inside a striped icon, the fill is split into the stripe rows; Classic draws straight.
        if (stripeOrigin is float origin && !HudTheme.Classic)
        {
            // HudThemeRules.IconRows splits the rect's vertical span into stripe pieces measured
            // from the icon's top. Each piece is drawn at full width.
            foreach ((float y, float height) in HudThemeRules.IconRows(rect.y, rect.height, origin))
            { GUI.DrawTexture(new Rect(rect.x, y, rect.width, height), Texture2D.whiteTexture); }
        }
        else { GUI.DrawTexture(rect, Texture2D.whiteTexture); }
        // The caller's colour is restored, so one fill's tint never carries into the next draw.
        GUI.color = baseColor;
    }

    /// <summary>
    /// Forwards to HudTheme.Panel; the default backing alpha is the theme's standard.
    /// </summary>
    static void Panel(Rect r, Color accent, float backingAlpha = HudThemeRules.BackingAlpha)
    {
        HudTheme.Panel(r, accent, backingAlpha);
    }

    // Pixel art from text rows, one unit per character: '.' is empty, W white, K dark, Y warning yellow,
    // B brass, anything else the given colour. Runs of the same character are drawn as one rect.
    static void DrawArt(Rect r, string[] art, int top, Color color)
    {
        // art rows go top to bottom starting at row top, and each character is one icon unit.
        for (int row = 0; row < art.Length; row++)
        {
            string line = art[row];
            for (int col = 0; col < line.Length;)
            {
                char ch = line[col];
                int end = col + 1;
                // Scans to the end of a run of one character. For example, in "..KKK." the run at
                // column 2 ends at 5, which gives one 3-unit Dark rect.
                while (end < line.Length && line[end] == ch) { end++; }
                // Dots are transparent. The cursor still jumps past the whole run.
                if (ch != '.')
                {
                    Rect run = new(r.x + col, r.y + top + row, end - col, 1f);
                    Color fill = ch == 'W' ? White
                        : ch == 'K' ? Dark
                        : ch == 'Y' ? Warning
                        : ch == 'B' ? Brass
                        : color;
                    Rect(run, fill);
                }
                col = end;
            }
        }
    }

    // The lightning bolt's outline, filled one unit row at a time by scanline.
    static readonly Vector2[] Bolt =
    {
        new(39f, 7f), new(19f, 34f), new(30f, 34f),
        new(24f, 57f), new(47f, 25f), new(35f, 25f),
    };

    /// <summary>
    /// Fixed accent colours used inside icon art, independent of the module colour passed in.
    /// </summary>
    static readonly Color White = new(0.92f, 0.98f, 1.00f);
    static readonly Color Brass = new(0.85f, 0.66f, 0.30f);
    static readonly Color Warning = new(1.00f, 0.86f, 0.10f);
    static readonly Color Dark = new(0.02f, 0.04f, 0.05f);
    static readonly Color ThermalColor = new(1.00f, 0.38f, 0.18f);
    static readonly Color LootColor = new(0.20f, 1.00f, 0.35f);
    static readonly Color RodColor = new(0.55f, 0.78f, 1.00f);
    static readonly Color BeaconColor = new(1.00f, 0.93f, 0.68f);

    // Each module's colour, shared by the status box, the badges and the icons.
    internal static Color ModuleColor(int mode) => mode switch
    {
        DroneGrapple.Mode => DroneGrapple.Orange,
        DronePinger.Mode => new Color(0.35f, 0.90f, 1.00f),
        ModuleRules.RodMode => RodColor,
        ModuleRules.LootMode => LootColor,
        ModuleRules.ThermalMode => ThermalColor,
        ModuleRules.ChargerMode => DroneCharger.Yellow,
        DroneWeedKiller.Mode => new Color(1.00f, 0.48f, 0.06f),
        DroneSprayPaint.Mode => new Color(0.30f, 1.00f, 0.55f),
        DefibRules.Mode => new Color(0.30f, 0.83f, 1.00f),
        0 => new Color(1.00f, 0.79f, 0.22f),
        ModuleRules.BeaconMode => BeaconColor,
        DroneGrenadeLauncher.Mode => DroneGrenadeLauncher.Olive,
        DroneNeedleGun.Mode => NeedleBuff.Blue,
        DroneBomb.Mode => DroneBomb.Red,
        DroneBoombox.Mode => DroneBoombox.Lime,
        DroneHacker.Mode => DroneHacker.Magenta,
        DroneMagnet.Mode => DroneMagnet.Red,
        DroneHealBeam.Mode => DroneHealBeam.Green,
        _ => new Color(0.80f, 0.60f, 1.00f),
    };

    // A module's icon in its colour, with the faint colour wash behind it.
    internal static void DrawModuleBadge(Rect r, int mode)
    {
        // The stim injector is drawn live (its plate carries text); every other mode uses its baked texture.
        if (mode != DroneNeedleGun.Mode && BadgeTexture(mode) is Texture2D badge)
        {
            // The baked texture already contains the colour wash, so it is stretched straight into
            // r with no further fills.
            GUI.DrawTexture(r, badge, ScaleMode.StretchToFill);
            return;
        }
        // Live path for the stim injector or when no texture exists: the same wash and unstriped
        // icon as in baking, drawn through a matrix that maps the 64-unit canvas onto r.
        Matrix4x4 saved = GUI.matrix;
        try
        {
            GUI.matrix = saved * Matrix4x4.TRS(new Vector3(r.x, r.y, 0f), Quaternion.identity, new Vector3(r.width / 64f, r.height / 64f, 1f));
            Color color = ModuleColor(mode);
            Rect(new Rect(0f, 0f, 64f, 64f), new Color(color.r, color.g, color.b, 0.10f));
            DrawModuleIcon(new Rect(0f, 0f, 64f, 64f), mode, color, striped: false);
        }
        finally { GUI.matrix = saved; }
    }

    // The baked icon for modes 0-19, created on first use and cached; null for any other mode.
    internal static Texture2D? BadgeTexture(int mode)
    {
        // The unsigned cast turns negative modes into very large values, so one comparison rejects
        // both negatives and modes past the catalogue.
        if ((uint)mode >= ModuleRules.CatalogSize) { return null; }
        // Switching the Classic look drops every cached texture so they are baked again.
        if (badgesClassic != HudTheme.Classic)
        {
            // The textures are destroyed explicitly because they are not tied to a scene. Dropping
            // the references alone would not free them.
            foreach (Texture2D? texture in badges)
            {
                if (texture != null) { UnityEngine.Object.Destroy(texture); }
            }

            badges = new Texture2D[ModuleRules.CatalogSize];
            badgesClassic = HudTheme.Classic;
        }

        // Cache hit: the texture is returned as baked earlier.
        if (badges[mode] != null) { return badges[mode]; }
        // The icon is painted into a pixel array and uploaded to the texture once.
        baking = new Color[BadgePixels * BadgePixels];
        Texture2D result;
        try
        {
            Color color = ModuleColor(mode);
            Rect(new Rect(0f, 0f, 64f, 64f), new Color(color.r, color.g, color.b, 0.10f));
            DrawModuleIcon(new Rect(0f, 0f, 64f, 64f), mode, color, striped: false);
            // The texture has mipmaps and trilinear filtering so the 128-pixel art scales down
            // smoothly to small badges. Clamp stops the edges from bleeding across.
            Texture2D texture = new(BadgePixels, BadgePixels, TextureFormat.RGBA32, mipChain: true);
            // HideAndDontSave keeps the texture out of the hierarchy and scene saves. This cache
            // owns it and destroys it when the look changes.
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.filterMode = FilterMode.Trilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels(baking);
            // Uploads the pixels and builds the mip levels, then drops the CPU copy, so the
            // texture cannot be read or changed afterwards.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            badges[mode] = result = texture;
        }
        finally { baking = null; }
        return result;
    }

    /// <summary>
    /// The Classic setting the cached badges were baked under, compared on every BadgeTexture call.
    /// </summary>
    static bool badgesClassic;
    /// <summary>
    /// Sets the stripe origin to the icon's top when striped, and clears it afterwards even if
    /// drawing throws. Otherwise later plain fills would be striped.
    /// </summary>
    static void DrawModuleIcon(Rect r, int mode, Color color, bool striped = true)
    { stripeOrigin = striped ? r.y : null; try { DrawIconShapes(r, mode, color); } finally { stripeOrigin = null; } }

    /// <summary>
    /// Draws one module's emblem in 64-unit coordinates offset by r's corner. Each case layers
    /// coloured fills with White, Dark or Warning details; any mode without a case falls to the key
    /// art.
    /// </summary>
    static void DrawIconShapes(Rect r, int mode, Color color)
    {
        switch (mode)
        {
            // The bolt is filled by scanline from the Bolt outline.
            case 0:   // ZAP GUN: a yellow lightning bolt
            {
                Color yellow = new(1.00f, 0.86f, 0.08f);
                // One unit row per pass over the bolt's vertical extent, from y 7 to 57.
                for (int cell = 7; cell < 57; cell++)
                {
                    // The crossings are tested at the row's centre. The half-open test (one end ≤
                    // centre, the other > centre) counts a vertex shared by two edges only once.
                    float center = cell + 0.5f;
                    float lowest = float.PositiveInfinity, highest = float.NegativeInfinity;
                    for (int edge = 0; edge < Bolt.Length; edge++)
                    {
                        Vector2 from = Bolt[edge], to = Bolt[(edge + 1) % Bolt.Length];
                        // Edges that cross this row's centre give the span's ends.
                        if ((from.y <= center && to.y > center) || (to.y <= center && from.y > center))
                        {
                            // Linear interpolation along the edge. In row 7 (centre 7.5), edge
                            // (39,7)–(19,34) crosses at 38.63 and edge (35,25)–(39,7) at 38.89.
                            // That row's span is about 0.26 units, the bolt's top point.
                            float ex = from.x + (center - from.y) * (to.x - from.x) / (to.y - from.y);
                            lowest = Mathf.Min(lowest, ex);
                            highest = Mathf.Max(highest, ex);
                        }
                    }

                    // The row is filled from its leftmost to its rightmost crossing. A row with no
                    // crossings, or a zero-width span, draws nothing.
                    if (highest > lowest) { Rect(new Rect(r.x + lowest, r.y + cell, highest - lowest, 1f), yellow); }
                }

                break;
            }
            // The heart, and below it the nuke, shells and key, come from IconArt character grids,
            // each with its own top row offset.
            case DefibRules.Mode: DrawArt(r, IconArt.Heart, IconArt.HeartTop, color); break;   // DEFIBRILLATOR: a heart
            // A battery body with a dark interior, a right-hand terminal, and a stepped white bolt
            // across it.
            case ModuleRules.ChargerMode:
                {
                    // CHARGER: a battery with a white lightning stroke.
                    Color casing = new(0.02f, 0.04f, 0.05f);
                    Rect(new Rect(r.x + 8f, r.y + 18f, 44f, 30f), color);
                    Rect(new Rect(r.x + 52f, r.y + 26f, 5f, 14f), color);
                    Rect(new Rect(r.x + 12f, r.y + 22f, 36f, 22f), casing);
                    Rect(new Rect(r.x + 31f, r.y + 20f, 7f, 5f), White);
                    Rect(new Rect(r.x + 28f, r.y + 25f, 7f, 5f), White);
                    Rect(new Rect(r.x + 23f, r.y + 30f, 16f, 4f), White);
                    Rect(new Rect(r.x + 28f, r.y + 34f, 7f, 5f), White);
                    Rect(new Rect(r.x + 25f, r.y + 39f, 7f, 6f), White);
                    break;
                }
            case DroneSprayPaint.Mode:   // a spray can with three drops of spray
                Rect(new Rect(r.x + 15f, r.y + 23f, 25f, 31f), color);
                Rect(new Rect(r.x + 20f, r.y + 17f, 15f, 6f), color);
                Rect(new Rect(r.x + 25f, r.y + 11f, 15f, 6f), color);
                for (int dot = 0; dot < 3; dot++)
                {
                    Rect(new Rect(r.x + 44f + dot * 5f, r.y + 10f + dot * 4f, 3f, 3f), color);
                }
                break;
            // Four corner brackets (14-unit arms, 4 thick) frame the icon. Inside are a dimmed,
            // warmer glow made of two overlapping rects, a solid core, a Warning centre and a
            // white hot spot.
            case ModuleRules.ThermalMode:
                {
                    Rect(new Rect(r.x + 8f, r.y + 8f, 14f, 4f), color);
                    Rect(new Rect(r.x + 8f, r.y + 8f, 4f, 14f), color);
                    Rect(new Rect(r.x + 42f, r.y + 8f, 14f, 4f), color);
                    Rect(new Rect(r.x + 52f, r.y + 8f, 4f, 14f), color);
                    Rect(new Rect(r.x + 8f, r.y + 52f, 14f, 4f), color);
                    Rect(new Rect(r.x + 8f, r.y + 42f, 4f, 14f), color);
                    Rect(new Rect(r.x + 42f, r.y + 52f, 14f, 4f), color);
                    Rect(new Rect(r.x + 52f, r.y + 42f, 4f, 14f), color);
                    // The cone shade lowers green to 70% and blue to 50% of the module colour, and
                    // opacity to 55%.
                    Color cone = new(color.r, color.g * 0.70f, color.b * 0.50f, color.a * 0.55f);
                    Rect(new Rect(r.x + 18f, r.y + 20f, 28f, 26f), cone);
                    Rect(new Rect(r.x + 23f, r.y + 16f, 18f, 34f), cone);
                    Rect(new Rect(r.x + 22f, r.y + 23f, 20f, 20f), color);
                    Rect(new Rect(r.x + 27f, r.y + 27f, 10f, 12f), Warning);
                    Rect(new Rect(r.x + 30f, r.y + 30f, 4f, 5f), White);
                    break;
                }
            // A base and pedestal, a white lamp with a cap, and short rays above it, to each side
            // and diagonally.
            case ModuleRules.BeaconMode:
                Rect(new Rect(r.x + 16f, r.y + 46f, 32f, 7f), color);
                Rect(new Rect(r.x + 20f, r.y + 40f, 24f, 6f), color);
                Rect(new Rect(r.x + 22f, r.y + 26f, 20f, 14f), White);
                Rect(new Rect(r.x + 25f, r.y + 22f, 14f, 4f), White);
                Rect(new Rect(r.x + 30f, r.y + 6f, 4f, 10f), color);
                Rect(new Rect(r.x + 8f, r.y + 30f, 10f, 4f), color);
                Rect(new Rect(r.x + 46f, r.y + 30f, 10f, 4f), color);
                Rect(new Rect(r.x + 13f, r.y + 14f, 5f, 5f), color);
                Rect(new Rect(r.x + 17f, r.y + 18f, 4f, 4f), color);
                Rect(new Rect(r.x + 46f, r.y + 14f, 5f, 5f), color);
                Rect(new Rect(r.x + 43f, r.y + 18f, 4f, 4f), color);
                break;
            // A hook built from a vertical cable, a collar, a shank, and a curve ending in an
            // upturned barb.
            case DroneGrapple.Mode:
                Rect(new Rect(r.x + 30f, r.y + 6f, 4f, 16f), color);
                Rect(new Rect(r.x + 26f, r.y + 20f, 12f, 6f), color);
                Rect(new Rect(r.x + 29f, r.y + 26f, 6f, 18f), color);
                Rect(new Rect(r.x + 18f, r.y + 44f, 17f, 6f), color);
                Rect(new Rect(r.x + 14f, r.y + 34f, 6f, 14f), color);
                Rect(new Rect(r.x + 10f, r.y + 32f, 8f, 5f), color);
                break;
            // An upright rod on a white two-step base, with a white zigzag at the top right.
            case ModuleRules.RodMode:
                Rect(new Rect(r.x + 30f, r.y + 14f, 4f, 32f), color);
                Rect(new Rect(r.x + 31f, r.y + 10f, 2f, 4f), color);
                Rect(new Rect(r.x + 26f, r.y + 46f, 12f, 4f), White);
                Rect(new Rect(r.x + 24f, r.y + 50f, 16f, 4f), White);
                Rect(new Rect(r.x + 18f, r.y + 54f, 28f, 4f), color);
                Rect(new Rect(r.x + 50f, r.y + 6f, 4f, 8f), White);
                Rect(new Rect(r.x + 44f, r.y + 13f, 8f, 4f), White);
                Rect(new Rect(r.x + 44f, r.y + 16f, 4f, 7f), White);
                Rect(new Rect(r.x + 38f, r.y + 22f, 8f, 4f), White);
                Rect(new Rect(r.x + 36f, r.y + 16f, 4f, 7f), White);
                break;
            // The same four corner brackets as the thermal icon, framing a dimmed cross-shaped
            // glow, a solid block with a dark centre, and a white glint.
            case ModuleRules.LootMode:
            {
                Rect(new Rect(r.x + 8f, r.y + 8f, 14f, 4f), color);
                Rect(new Rect(r.x + 8f, r.y + 8f, 4f, 14f), color);
                Rect(new Rect(r.x + 42f, r.y + 8f, 14f, 4f), color);
                Rect(new Rect(r.x + 52f, r.y + 8f, 4f, 14f), color);
                Rect(new Rect(r.x + 8f, r.y + 52f, 14f, 4f), color);
                Rect(new Rect(r.x + 8f, r.y + 42f, 4f, 14f), color);
                Rect(new Rect(r.x + 42f, r.y + 52f, 14f, 4f), color);
                Rect(new Rect(r.x + 52f, r.y + 42f, 4f, 14f), color);
                Color dim = new(color.r, color.g, color.b, color.a * 0.45f);
                Rect(new Rect(r.x + 24f, r.y + 17f, 16f, 30f), dim);
                Rect(new Rect(r.x + 18f, r.y + 22f, 28f, 20f), dim);
                Rect(new Rect(r.x + 21f, r.y + 20f, 22f, 24f), color);
                Rect(new Rect(r.x + 28f, r.y + 27f, 8f, 10f), new Color(0.02f, 0.04f, 0.05f));
                Rect(new Rect(r.x + 24f, r.y + 23f, 3f, 3f), White);
                break;
            }
            // A map pin with a dark centre hole, over a white ground line with sparks above it.
            // ListenGap is used here only as the number 10, for offsets and sizes.
            case DronePinger.Mode:
                Rect(new Rect(r.x + 20f, r.y + ListenGap, 24f, 22f), color);
                Rect(new Rect(r.x + 23f, r.y + 32f, 18f, 5f), color);
                Rect(new Rect(r.x + 26f, r.y + 37f, 12f, 5f), color);
                Rect(new Rect(r.x + 29f, r.y + 42f, 6f, 6f), color);
                Rect(new Rect(r.x + 27f, r.y + 16f, ListenGap, ListenGap), new Color(0.02f, 0.04f, 0.05f));
                Rect(new Rect(r.x + 16f, r.y + 50f, 32f, 3f), White);
                Rect(new Rect(r.x + 12f, r.y + 47f, 4f, 3f), White);
                Rect(new Rect(r.x + 48f, r.y + 47f, 4f, 3f), White);
                Rect(new Rect(r.x + 48f, r.y + 12f, 3f, 3f), White);
                Rect(new Rect(r.x + 52f, r.y + 7f, 3f, 3f), White);
                Rect(new Rect(r.x + 13f, r.y + 12f, 3f, 3f), White);
                Rect(new Rect(r.x + 9f, r.y + 7f, 3f, 3f), White);
                break;
            // A grenade body with a 3 × 3 grid of dark recesses, a top fuse with a white lever
            // running down its side, and a small white square frame at the top left.
            case DroneGrenadeLauncher.Mode:
                {
                    Color casing = new(0.02f, 0.04f, 0.05f);
                    Rect(new Rect(r.x + 21f, r.y + 21f, 22f, 36f), color);
                    Rect(new Rect(r.x + 19f, r.y + 23f, 26f, 3f), color);
                    Rect(new Rect(r.x + 19f, r.y + 52f, 26f, 3f), color);
                    // Recesses are 4 units square, spaced 6 across and 7 down, starting at (24,
                    // 30).
                    for (int row = 0; row < 3; row++)
                    {
                        for (int col = 0; col < 3; col++)
                        {
                            Rect(new Rect(r.x + 24f + col * 6f, r.y + 30f + row * 7f, 4f, 4f), casing);
                        }
                    }
                    Rect(new Rect(r.x + 25f, r.y + 14f, 14f, 7f), color);
                    Rect(new Rect(r.x + 37f, r.y + 12f, ListenGap, 3f), White);
                    Rect(new Rect(r.x + 44f, r.y + 12f, 3f, 30f), White);
                    Rect(new Rect(r.x + 18f, r.y + 15f, 7f, 2f), White);
                    Rect(new Rect(r.x + 8f, r.y + 9f, ListenGap, 2f), White);
                    Rect(new Rect(r.x + 8f, r.y + 19f, ListenGap, 2f), White);
                    Rect(new Rect(r.x + 7f, r.y + ListenGap, 2f, ListenGap), White);
                    Rect(new Rect(r.x + 17f, r.y + ListenGap, 2f, ListenGap), White);
                    break;
                }
            case DroneNeedleGun.Mode:
                // STIM INJECTOR: a syringe - plunger, barrel, nozzle and needle - with a labelled plate.
                Rect(new Rect(r.x + 18f, r.y + 24f, 30f, 14f), color);
                Rect(new Rect(r.x + 48f, r.y + 29f, ListenGap, 4f), color);
                Rect(new Rect(r.x + 58f, r.y + 30.5f, 3.5f, 1f), White);
                Rect(new Rect(r.x + 8f, r.y + 27f, ListenGap, 8f), color);
                Rect(new Rect(r.x + 5f, r.y + 22f, 4f, 18f), color);
                // The plate that holds the tiny label, filled white before the text.
                Rect r0 = new(r.x + 22f, r.y + 27f, 21f, 8f);
                Rect(r0, White);
                // Tiny text on the plate, without wrapping, clipping or padding.
                stimLabel ??= Style(4, FontStyle.Normal, TextAnchor.MiddleCenter);
                stimLabel.wordWrap = false;
                stimLabel.clipping = TextClipping.Overflow;
                stimLabel.padding = new RectOffset();
                // The label has no drop shadow; a shadow would cover most of a plate this small.
                Text(r0, "FENTANYL", stimLabel, color, shadow: false);
                break;
            case DroneBomb.Mode:
                DrawArt(r, IconArt.Nuke, IconArt.NukeTop, color);
                break;
            case DroneBoombox.Mode:
                {
                    // BOOMBOX: handle, body and two speakers.
                    Color casing = new(0.02f, 0.04f, 0.05f);
                    Rect(new Rect(r.x + 8f, r.y + 22f, 48f, 30f), color);
                    Rect(new Rect(r.x + 20f, r.y + 12f, 24f, ListenGap), color);
                    Rect(new Rect(r.x + 24f, r.y + 16f, 16f, 6f), casing);
                    Rect(new Rect(r.x + 13f, r.y + 29f, 14f, 16f), casing);
                    Rect(new Rect(r.x + 37f, r.y + 29f, 14f, 16f), casing);
                    Rect(new Rect(r.x + 16f, r.y + 34f, 7f, 7f), color);
                    Rect(new Rect(r.x + 40f, r.y + 34f, 7f, 7f), color);
                    break;
                }
            case DroneHacker.Mode:
                // TRAP HACKER: a monitor frame with two lines of content, on a base.
                Rect(new Rect(r.x + ListenGap, r.y + 12f, 44f, 5f), color);
                Rect(new Rect(r.x + ListenGap, r.y + 38f, 44f, 5f), color);
                Rect(new Rect(r.x + ListenGap, r.y + 12f, 5f, 31f), color);
                Rect(new Rect(r.x + 49f, r.y + 12f, 5f, 31f), color);
                Rect(new Rect(r.x + 20f, r.y + 23f, 12f, 3f), color);
                Rect(new Rect(r.x + 20f, r.y + 30f, 20f, 3f), color);
                Rect(new Rect(r.x + 16f, r.y + 48f, 32f, 5f), color);
                break;
            case DroneMagnet.Mode:   // a horseshoe magnet with white poles
                Rect(new Rect(r.x + 14f, r.y + 12f, 11f, 30f), color);
                Rect(new Rect(r.x + 39f, r.y + 12f, 11f, 30f), color);
                Rect(new Rect(r.x + 14f, r.y + 42f, 36f, 11f), color);
                Rect(new Rect(r.x + 14f, r.y + 12f, 11f, 6f), White);
                Rect(new Rect(r.x + 39f, r.y + 12f, 11f, 6f), White);
                break;
            // Two 10-unit bars form the cross. Three 4-unit dots rise up and to the right from it,
            // 6 across and 5 up per dot.
            case DroneHealBeam.Mode:
                // HEALING BEAM: a cross with three dots rising from it.
                Rect(new Rect(r.x + 17f, r.y + 22f, ListenGap, 30f), color);
                Rect(new Rect(r.x + 7f, r.y + 32f, 30f, ListenGap), color);
                for (int dot = 0; dot < 3; dot++)
                {
                    Rect(new Rect(r.x + 37f + dot * 6f, r.y + 20f - dot * 5f, 4f, 4f), color);
                }
                break;
            case DroneWeedKiller.Mode:
                // WEED KILLER: a sprayer bottle with its nozzle.
                Rect(new Rect(r.x + 17f, r.y + 26f, 26f, 28f), color);
                Rect(new Rect(r.x + 24f, r.y + 18f, 12f, 8f), color);
                Rect(new Rect(r.x + 18f, r.y + 11f, 28f, 7f), color);
                Rect(new Rect(r.x + 18f, r.y + 18f, 4f, 9f), color);
                break;
            // The shotgun uses the shell grid art; every unlisted mode falls to the key grid
            // below.
            case DroneShotgun.Mode:
                DrawArt(r, IconArt.Shells, IconArt.ShellsTop, color);
                break;
            default:
                DrawArt(r, IconArt.Key, IconArt.KeyTop, color);
                break;
        }
    }
}

/*
 * Runs the dock console panel. Open checks that the local player can use a given station and is
 * within reach, saves the cursor and movement-lock state, and copies the stored appearance into
 * draft fields. Each frame, Tick closes the panel if conditions fail and confirms or times out a
 * pending save. Draw renders the immediate-mode panel, whose buttons edit the drafts, submit
 * commands through the plugin or close it. Close restores what Open saved, and a Harmony prefix
 * turns an attempt to open the quick menu into a close while the panel is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
namespace UtilityDrone;
internal sealed class DockManagementUI
{
    internal bool Active => opened;
    /// <summary>
    /// Preset swatch values shown by ColorControls; a swatch is outlined when the resolved draft
    /// equals its entry exactly.
    /// </summary>
    private static readonly uint[] Presets = { 0x384a2b, 0x0e110f, 0x737a7b, 0xc7c9ba,
                                               0x8f3c31, 0x365d8c, 0xb87730, 0x725985 };
    private static readonly Color Green = new(.66f, .88f, .66f);
    private static readonly Color Dim = new(.38f, .49f, .39f);
    private static readonly Color Line = new(.24f, .36f, .27f);
    private static readonly Color Amber = new(.88f, .62f, .29f);
    private readonly Plugin plugin;
    /// <summary>
    /// Original values of the player input-lock fields set by Open, keyed by field name; Tick
    /// re-applies true to each, and Close writes the saved values back.
    /// </summary>
    private readonly Dictionary<string, bool> flags = new();
    private DroneStationMarker station;
    private bool opened;
    private PlayerControllerB player;
    private CursorLockMode cursorLock;
    private bool cursorVisible;
    /// <summary>
    /// Drafts start at the same value that FACTORY assigns and DroneAppearance uses as its default;
    /// PaintRules.Resolve turns a draft into the colour actually shown.
    /// </summary>
    private uint draftBody = 16777216u;
    private uint draftChassis = 16777216u;
    private uint draftModules;
    /// <summary>
    /// Set when ApplyColors submits. Tick clears it either when plugin.Appearance matches all three
    /// drafts or once unscaled time passes pendingUntil, and while it is set Draw disables editing.
    /// </summary>
    private bool pending;
    private float pendingUntil;
    /// <summary>
    /// Unscaled-time cooldown stamps that throttle Apply to once per 0.5 s and Recall to once per
    /// 0.75 s.
    /// </summary>
    private float nextApply;
    private float nextRecall;
    private string paintStatus = "";
    private Font font;
    private GUIStyle heading, text, small, button, dockWarning;
    internal DockManagementUI(Plugin plugin) { this.plugin = plugin; }
    internal bool CanOpen(DroneStationMarker target, PlayerControllerB local)
    {
        ShipBuildModeManager build = ShipBuildModeManager.Instance;
        // Opening is refused while a terminal, chat, quick menu, other panel, build mode or
        // station move is active, and only the plugin's own local player may open it.
        return target && local && local == plugin.Local && !local.isPlayerDead &&
               !local.inTerminalMenu && !local.isTypingChat && !local.quickMenuManager.isMenuOpen &&
               !plugin.View.Active && !plugin.Storage.Active && !Active &&
               (!build || !build.InBuildMode) &&
               !DroneStation.IsBeingMoved(target.GetComponent<PlaceableShipObject>());
    }
    internal void Open(DroneStationMarker target, PlayerControllerB local)
    {
        if (!CanOpen(target, local)) return;
        BoxCollider trigger = target.GetComponent<BoxCollider>();
        Vector3 camera = local.gameplayCamera.transform.position;
        // The player's camera must be within 3 units of the nearest point of the station's box
        // collider; Tick only closes beyond 4, so small movements after opening do not close the
        // panel at once.
        if (Vector3.Distance(camera, trigger.ClosestPoint(camera)) > 3f) return;
        station = target; player = local; opened = true;
        // Drafts start from the currently stored appearance, so Apply without edits resends the
        // same configuration.
        draftBody = plugin.Appearance.Body; draftChassis = plugin.Appearance.Chassis; draftModules = plugin.Appearance.Modules;
        pending = false; paintStatus = "Choose modules and colors, then apply to save.";
        // Cursor state is captured before it is changed so that Close can restore it.
        cursorLock = Cursor.lockState; cursorVisible = Cursor.visible;
        // Each input-lock field is found through reflection and skipped if absent; its prior value
        // is stored in flags before it is forced to true.
        foreach (string name in new[] { "disableMoveInput", "disableLookInput" })
        {
            FieldInfo field = AccessTools.Field(typeof(PlayerControllerB), name);
            if (field == null) continue;
            flags[name] = (bool)field.GetValue(local);
            field.SetValue(local, true);
        }
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
    }
    internal void Tick()
    {
        if (!Active) return;
        ShipBuildModeManager build = ShipBuildModeManager.Instance;
        bool invalid = !station || !station.gameObject.activeInHierarchy || !player ||
                       player != plugin.Local || player.isPlayerDead ||
                       player.inTerminalMenu || plugin.View.Active || player.quickMenuManager.isMenuOpen ||
                       (build && build.InBuildMode) ||
                       DroneStation.IsBeingMoved(station.GetComponent<PlaceableShipObject>());
        if (!invalid)
        {
            Vector3 camera = player.gameplayCamera.transform.position;
            BoxCollider trigger = station.GetComponent<BoxCollider>();
            invalid = Vector3.Distance(camera, trigger.ClosestPoint(camera)) > 4f;
        }
        // Escape closes the panel here; the null-conditional covers frames with no keyboard
        // device.
        if (invalid || Keyboard.current?.escapeKey.wasPressedThisFrame == true) { Close(); return; }
        // A submitted configuration counts as saved once the appearance held by the plugin equals
        // all three drafts; with no match within 5 seconds of ApplyColors, the status reports
        // failure instead.
        if (pending && plugin.Appearance.Body == draftBody && plugin.Appearance.Chassis == draftChassis && plugin.Appearance.Modules == draftModules)
        { pending = false; paintStatus = "Configuration saved for this ship."; }
        else if (pending && Time.unscaledTime > pendingUntil)
        { pending = false; paintStatus = "Not applied. Dock the drone and retry."; }
        // Input locks are set again every frame while the panel is open, so a change to those
        // fields elsewhere does not last past the next Tick.
        foreach (KeyValuePair<string, bool> flag in flags)
            AccessTools.Field(typeof(PlayerControllerB), flag.Key)?.SetValue(player, true);
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
    }
    internal void Close()
    {
        if (!Active) return;
        // Saved input-lock values are written back only while the player still exists, but flags
        // is cleared either way so the next Open starts fresh.
        foreach (KeyValuePair<string, bool> flag in flags)
            if (player)
                AccessTools.Field(typeof(PlayerControllerB), flag.Key)?.SetValue(player, flag.Value);
        flags.Clear(); station = null; player = null; opened = false;
        Cursor.lockState = cursorLock; Cursor.visible = cursorVisible;
    }
    private void Styles()
    {
        // Styles are built once, on the first Draw, because GUI.skin can only be read during
        // OnGUI; a null heading marks them as not yet created.
        if (heading != null) return;
        font = Font.CreateDynamicFontFromOSFont(new[] { "Consolas", "Lucida Console", "Courier New" }, 18);
        heading = Bitmap(24, Green, FontStyle.Bold); text = Bitmap(16, Green); small = Bitmap(13, Dim);
        dockWarning = Bitmap(22, new Color(1f, .24f, .2f), FontStyle.Bold); dockWarning.alignment = TextAnchor.MiddleCenter;
        button = new GUIStyle(GUI.skin.button) { font = font, fontSize = 14 };
        button.normal.textColor = Green; button.hover.textColor = Color.white;
    }
    /// <summary>
    /// Draws a solid rectangle by tinting the built-in white texture with GUI.color, then restores
    /// the previous colour.
    /// </summary>
    private static void Fill(Rect r, Color c) { Color old = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old; }
    /// <summary>
    /// Outlines a rectangle with four one-pixel strips along its edges.
    /// </summary>
    private static void Frame(Rect r, Color c)
    { Fill(new(r.x, r.y, r.width, 1), c); Fill(new(r.x, r.yMax - 1, r.width, 1), c); Fill(new(r.x, r.y, 1, r.height), c); Fill(new(r.xMax - 1, r.y, 1, r.height), c); }
    private void Label(float x, float y, float w, string value, GUIStyle style = null) => GUI.Label(new(x, y, w, 28), value, style ?? text);
    /// <summary>
    /// Draws the swatches and RGB sliders for one colour and writes edits into draft through the
    /// ref; body selects which resolution PaintRules and DroneAppearance.Color apply.
    /// </summary>
    private void ColorControls(float y, string label, ref uint draft, bool body)
    {
        uint value = PaintRules.Resolve(draft, body);
        Label(562, y, 290, $"{label}   #{value:X6}", small);
        for (int i = 0; i < Presets.Length; i++)
        {
            Rect swatch = new(563 + i * 36, y + 27, 29, 20);
            Fill(swatch, DroneAppearance.Color(Presets[i], body));
            Frame(swatch, value == Presets[i] ? Green : Line);
            // A clicked preset replaces the draft and cancels any pending confirmation, since the
            // drafts no longer match what was submitted.
            if (GUI.Button(swatch, "", GUIStyle.none)) { draft = Presets[i]; pending = false; paintStatus = "Unapplied color changes."; }
        }
        // Resolved again so the sliders below show a preset picked this frame.
        value = PaintRules.Resolve(draft, body);
        // Splits the 24-bit colour into channels; for 0x123456, red is 0x12 (18), green 0x34 (52)
        // and blue 0x56 (86).
        int red = (int)(value >> 16 & 255), green = (int)(value >> 8 & 255), blue = (int)(value & 255);
        int[] values = { red, green, blue }; string[] names = { "R", "G", "B" };
        for (int i = 0; i < 3; i++)
        {
            float row = y + 51 + i * 17;
            Label(563, row - 3, 22, names[i], small);
            // The slider returns a float, which is rounded back to a whole channel value from 0 to
            // 255.
            int next = Mathf.RoundToInt(GUI.HorizontalSlider(new(589, row + 3, 216, 14), values[i], 0, 255));
            Label(817, row - 3, 46, next.ToString(), small); values[i] = next;
        }
        // The recombined value equals value unless a slider moved, so a draft the sliders did not
        // touch keeps its unresolved form.
        uint selected = (uint)(values[0] << 16 | values[1] << 8 | values[2]);
        if (selected != value) { draft = selected; pending = false; paintStatus = "Unapplied color changes."; }
    }
    private void ApplyColors()
    {
        // Does nothing during the 0.5 s cooldown, when the drone cannot be customised, or when the
        // module mask fails ModuleRules.
        if (Time.unscaledTime < nextApply || !DroneAppearance.CanCustomize(plugin) || !ModuleRules.Valid(draftModules)) return;
        // The drone with the lowest Id receives the command; CanCustomize already requires the
        // fleet to hold exactly one drone.
        DroneState drone = plugin.Fleet.Values.OrderBy(s => s.Id).FirstOrDefault();
        if (drone == null) { paintStatus = "Drone unavailable."; return; }
        nextApply = Time.unscaledTime + .5f; pending = true; pendingUntil = Time.unscaledTime + 5;
        paintStatus = "Saving configuration...";
        // Op 12 carries both drafts, packed into Item by PaintRules.Pack, plus the module mask;
        // Tick watches for the result.
        plugin.Submit(new Command { Op = 12, Drone = drone.Id, Item = PaintRules.Pack(draftBody, draftChassis), Modules = draftModules });
    }
    private void RecallDrone()
    {
        DroneState drone = plugin.Fleet.Values.OrderBy(s => s.Id).FirstOrDefault();
        // Recall is offered only for a drone that is neither docked nor returning, at most once
        // per 0.75 s; Draw disables the button under the same conditions.
        if (drone == null || drone.Docked || drone.Returning || Time.unscaledTime < nextRecall) return;
        nextRecall = Time.unscaledTime + .75f;
        plugin.Submit(new Command { Op = 10, Drone = drone.Id });
    }
    internal void Draw()
    {
        if (!Active) return;
        Styles();
        bool canCustomize = DroneAppearance.CanCustomize(plugin);
        // GUI matrix, colour, depth and enabled state are saved here and restored in finally,
        // including when CLOSE returns early.
        Matrix4x4 oldMatrix = GUI.matrix; Color oldColor = GUI.color; int oldDepth = GUI.depth; bool oldEnabled = GUI.enabled;
        try
        {
            GUI.depth = -100; GUI.enabled = true; GUI.color = Color.white;
            GUI.matrix = Matrix4x4.identity;
            // The dimming overlay is drawn with the identity matrix, so it covers the whole screen
            // in pixels.
            Fill(new(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, .72f));
            // The 900 by 560 panel is scaled to fit a 1000 by 660 area, capped at 1.3. At 1920 by
            // 1080 the ratios are 1.92 and about 1.64, so the scale is 1.3 and the 1170 by 728
            // pixel panel is offset by 375 and 176 to centre it.
            float scale = Mathf.Min(1.3f, Mathf.Min(Screen.width / 1000f, Screen.height / 660f));
            GUI.matrix = Matrix4x4.TRS(new((Screen.width - 900f * scale) * .5f, (Screen.height - 560f * scale) * .5f, 0), Quaternion.identity, Vector3.one * scale);
            Fill(new(0, 0, 900, 560), new Color(.025f, .035f, .028f, .99f)); Frame(new(0, 0, 900, 560), Green);
            Fill(new(1, 1, 898, 5), Amber);
            Label(26, 20, 670, "UTILITY DRONE // MANAGEMENT", heading);
            Label(27, 55, 660, "COMPANY EQUIPMENT DIVISION   /   DOCK CONSOLE 01", small);
            if (GUI.Button(new(785, 26, 88, 30), "CLOSE", button)) { Close(); return; }
            Fill(new(26, 92, 848, 1), Line);
            if (!canCustomize)
            {
                Rect warning = new(26, 100, 848, 36);
                Fill(warning, new(.18f, .035f, .025f));
                Frame(warning, new(1f, .24f, .2f));
                GUI.Label(warning, "DRONE MUST BE DOCKED TO CUSTOMIZE", dockWarning);
            }
            else
            {
                Label(27, 107, 610, "CONFIGURATION WORKSPACE", text);
                GUI.Label(new(680, 110, 200, 24), "BODY / CHASSIS PAINT", new GUIStyle(small) { normal = { textColor = Amber } });
            }
            Frame(new(26, 150, 500, 310), Line);
            Label(44, 163, 350, "MODULE LOADOUT", null); Label(410, 166, 100, ModuleRules.Count(draftModules) + "/4 BAYS", small);
            // Module buttons, colour controls and the APPLY, SWAP and FACTORY buttons stay
            // disabled while the drone cannot be customised or a save awaits confirmation.
            GUI.enabled = canCustomize && !pending;
            string[] names = { "ZAP GUN", "DEFIBRILLATOR", "LOCKPICKER", "SPRAY PAINT" };
            string[] codes = { "DG-2", "DB4", "LP", "SP" };
            for (int i = 0; i < 4; i++)
            {
                float y = 207 + i * 55; Fill(new(43, y, 466, 44), new(.055f, .075f, .057f)); Frame(new(43, y, 466, 44), Line);
                Label(55, y + 8, 60, codes[i], small); Label(124, y + 6, 230, names[i], null);
                bool has = ModuleRules.Has(draftModules, i); bool wasEnabled = GUI.enabled;
                // An INSTALL button is disabled once four modules are fitted, while REMOVE stays
                // available.
                GUI.enabled = wasEnabled && (has || ModuleRules.Count(draftModules) < 4);
                if (GUI.Button(new(372, y + 7, 126, 30), has ? "REMOVE" : "INSTALL", button))
                { draftModules ^= 1u << i; paintStatus = "Unapplied module changes."; }
                GUI.enabled = wasEnabled;
            }
            Label(45, 432, 460, "SELECT UP TO FOUR MODULES", small);
            Frame(new(544, 150, 330, 310), Line); Label(562, 163, 290, "APPEARANCE", null);
            ColorControls(193, "BODY", ref draftBody, true); ColorControls(306, "CHASSIS", ref draftChassis, false);
            if (GUI.Button(new(560, 427, 90, 26), "APPLY", button)) ApplyColors();
            // Each colour is resolved for its own part before the swap, so a default draft becomes
            // the concrete colour it displayed rather than carrying its placeholder to the other
            // part.
            if (GUI.Button(new(662, 427, 86, 26), "SWAP", button))
            {
                (draftBody, draftChassis) = (PaintRules.Resolve(draftChassis, false), PaintRules.Resolve(draftBody, true));
                pending = false; paintStatus = "Colors swapped. Apply to save.";
            }
            if (GUI.Button(new(760, 427, 100, 26), "FACTORY", button))
            { draftBody = draftChassis = 16777216u; pending = false; paintStatus = "Factory colors selected. Apply to save."; }
            // Enabled is reset so the recall button computes its own state, independent of
            // customisation.
            GUI.enabled = true;
            Fill(new(26, 485, 848, 1), Line);
            Label(27, 499, 640, canCustomize ? paintStatus : "DRONE AWAY // Dock the drone to customize.", small);
            DroneState drone = plugin.Fleet.Values.OrderBy(s => s.Id).FirstOrDefault();
            // Uses the same drone choice and conditions as RecallDrone, and the label below shows
            // which condition applies.
            GUI.enabled = drone != null && !drone.Docked && !drone.Returning && Time.unscaledTime >= nextRecall;
            string recall = drone == null ? "DRONE UNAVAILABLE" :
                drone.Docked ? "DRONE DOCKED" : drone.Returning ? "RETURNING..." : "RECALL DRONE";
            if (GUI.Button(new(682, 496, 192, 30), recall, button)) RecallDrone();
            GUI.enabled = true;
            Label(27, 526, 835, "[ESC] CLOSE   //   APPLY SAVES MODULES AND COLORS   //   v0.2.5", small);
        }
        finally { GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.depth = oldDepth; GUI.enabled = oldEnabled; }
    }
    /// <summary>
    /// Builds a label style from the skin label; if the OS font could not be created, the skin's
    /// own font is used.
    /// </summary>
    private GUIStyle Bitmap(int size, Color color, FontStyle weight = FontStyle.Normal) =>
        new(GUI.skin.label) { font = font ? font : GUI.skin.label.font,
            fontSize = size, fontStyle = weight, wordWrap = false, normal = { textColor = color } };
}
[HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.OpenQuickMenu))]
internal static class DockManagementEscapePatch
{
    [HarmonyPrefix]
    static bool Prefix()
    {
        // With no plugin instance or an inactive panel the original method runs; otherwise the
        // panel closes, and returning false skips opening the quick menu.
        DockManagementUI ui = Plugin.Instance?.DockUI;
        if (ui == null || !ui.Active) return true;
        ui.Close();
        return false;
    }
}

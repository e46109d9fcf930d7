/*
 * Runs an immediate-mode dock console in which the local player configures the drone while
 * standing at its station. Open copies the saved appearance into draft fields, blocks player
 * movement and look through reflected player fields, and frees the cursor. Tick runs each frame:
 * it closes the window when a condition fails, waits for the saved appearance to match a submitted
 * draft, and refreshes the 3D preview. Draw runs in the GUI pass: it scales a fixed 1120×738
 * design to the screen and draws one page at a time. Edits change only the drafts until Apply
 * submits a command. Close writes back the input fields and cursor state that Open captured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UtilityDrone;

// Dock management terminal showing the drone in its bay.
internal sealed class DockManagementUI
{
    /// <summary>
    /// Supplies the saved appearance, fleet state, settings, command submission and error reporting
    /// used by every page.
    /// </summary>
    private readonly Plugin plugin;
    /// <summary>
    /// Set by Open and cleared by Close. Tick closes the window if this station is destroyed or
    /// deactivated, or is being moved.
    /// </summary>
    private DroneStationMarker station;
    private bool opened;
    /// <summary>
    /// The player who opened the window. Tick closes the window if this stops being plugin.Local or
    /// the player dies.
    /// </summary>
    private PlayerControllerB player;
    /// <summary>
    /// Captured in Open before the cursor is freed, and put back by Close.
    /// </summary>
    private CursorLockMode cursorLock;
    private bool cursorVisible;
    /// <summary>
    /// Original values of the player's input-blocking fields, keyed by field name and filled in
    /// Open. A name that reflection cannot find never gets a key, so Tick and Close leave it alone.
    /// </summary>
    private readonly Dictionary<string, bool> flags = [];
    /// <summary>
    /// Draft configuration edited by the pages. Open seeds it from plugin.Appearance, and only
    /// ApplyColors sends it anywhere.
    /// </summary>
    private uint draftModules;
    private uint draftBody = FactoryPaint;
    private uint draftChassis = FactoryPaint;
    private int draftBattery;
    private int draftAccessory;
    /// <summary>
    /// Bottom status line, shown while docked. Most actions overwrite it with their latest result.
    /// </summary>
    private string paintStatus = "";
    /// <summary>
    /// Card illustrations loaded once in Styles. Each is null if its resource fails to load, and
    /// every draw site checks it first.
    /// </summary>
    private Texture2D workshopImage;
    private Texture2D paintShopImage;
    private Texture2D presetsImage;
    private Texture2D accessoriesImage;
    /// <summary>
    /// Set by ApplyColors. While it is true, most editing controls are disabled, and Tick compares
    /// the saved appearance with the drafts each frame.
    /// </summary>
    private bool pending;
    /// <summary>
    /// Recorded when a save is submitted, so PlaySaved can play a sound for modules or battery and
    /// another for paint.
    /// </summary>
    private bool savingModules;
    private bool savingPaint;
    /// <summary>
    /// Deadline for the pending save, five seconds after submission, on unscaled time.
    /// </summary>
    private float pendingUntil;
    /// <summary>
    /// Cooldowns on unscaled time: Apply can run at most every 0.5 s, recall at most every 0.75 s.
    /// </summary>
    private float nextApply;
    private float nextRecall;
    private Font font;
    /// <summary>
    /// The theme font as given, possibly null. It stays separate from font, which falls back to an
    /// OS font, so the smear in Text applies only to the theme font.
    /// </summary>
    private Font terminalFont;
    private GUIStyle sliderTrack;
    private GUIStyle sliderThumb;
    /// <summary>
    /// Overlay textures built in Styles: window scan lines, preview scan lines and the preview
    /// vignette.
    /// </summary>
    private Texture2D scanlines;
    private Texture2D tvLines;
    private Texture2D tvShade;
    /// <summary>
    /// Design font size of each style made by NewStyle. Text reads it to decide whether a style
    /// gets the smear copies.
    /// </summary>
    private readonly Dictionary<GUIStyle, int> designSizes = [];
    /// <summary>
    /// Every style from NewStyle, paired with its design size, so FitStyles can rescale them all
    /// when uiScale changes.
    /// </summary>
    private readonly List<(GUIStyle, int)> sizedStyles = [];
    private GUIStyle upgradeName;
    private GUIStyle upgradeLine;
    private GUIStyle upgradeCredits;
    private GUIStyle upgradeTip;
    private GUIStyle upgradeChoice;
    private GUIStyle heading;
    private GUIStyle text;
    private GUIStyle small;
    private GUIStyle button;
    private GUIStyle dockWarning;
    private GUIStyle chargeWarning;
    private GUIStyle bayCount;
    private GUIStyle notice;
    private GUIStyle cardTitle;
    private GUIStyle blurb;
    private GUIStyle fieldBlurb;
    private GUIStyle fieldName;
    private GUIStyle buttonText;
    private GUIStyle rowText;
    private GUIStyle rowStatus;
    private GUIStyle pageTitle;
    private GUIStyle presetName;
    private GUIStyle presetSummary;
    private GUIStyle presetModules;
    private GUIStyle mountTitle;
    private GUIStyle pilotText;
    private GUIStyle closeText;
    private GUIStyle workspace;
    private GUIStyle status;
    private GUIStyle pilotRefusal;
    private GUIStyle hint;
    private GUIStyle version;
    private GUIStyle pickTitle;
    private GUIStyle pickName;
    private GUIStyle pickStatus;
    private GUIStyle slotName;
    private GUIStyle bigNotice;
    private GUIStyle workshopTitle;
    private GUIStyle paintText;
    private GUIStyle paintTitle;
    private GUIStyle presetBattery;
    private GUIStyle tipName;
    private GUIStyle tipText;
    /// <summary>
    /// Design units to screen pixels. Draw sets it each frame, and sizedFor records the scale the
    /// styles were last fitted to.
    /// </summary>
    private float uiScale;
    private float sizedFor;
    /// <summary>
    /// Mount slot under the cursor in the preview picture, or -1. It is suppressed while a drag is
    /// rotating the drone.
    /// </summary>
    private int hoverSlot = -1;
    /// <summary>
    /// Mount field button under the cursor, or -1. DrawField sets it on hover and clears it only
    /// when that same slot loses the hover.
    /// </summary>
    private int buttonHover = -1;
    /// <summary>
    /// Top-left corner of the scaled window in screen pixels. Draw rounds it to whole pixels so
    /// text stays sharp.
    /// </summary>
    private Vector2 uiOrigin;
    /// <summary>
    /// Default label padding at design scale. FitStyles multiplies it by uiScale for every sized
    /// style.
    /// </summary>
    private RectOffset labelPadding = new();
    /// <summary>
    /// Page identifiers stored in page. BACK moves to DockUIRules.ParentPage of the current page.
    /// </summary>
    private const int Home = 0;
    private const int ModulePage = 1;
    private const int ColorPage = 2;
    private const int PresetPage = 3;
    private const int AccessoryPage = 4;
    private const int CosmeticsPage = 5;
    private const int UpgradePage = 6;
    private const float DroneTop = 186f;
    private const float DroneSize = 312f;
    private const float WindowWidth = 1120f;
    private const float WindowHeight = 738f;
    /// <summary>
    /// Starting paint draft, also written by the FACTORY button; PaintRules.Resolve turns it into a
    /// shown colour. The sliders pack three 8-bit channels, so they never produce a value this
    /// large.
    /// </summary>
    private const uint FactoryPaint = 0x1000000u;
    /// <summary>
    /// Index of SELF DESTRUCT in Names. Options marks it USED once plugin.BombSpent is set, unless
    /// it is the installed choice.
    /// </summary>
    private const int SelfDestruct = 10;
    private static int ParentPage(int page) => DockUIRules.ParentPage(page);
    private static bool ShowsPreview(int page) => DockUIRules.ShowsPreview(page);
    /// <summary>
    /// Display names indexed by module mode. The index is the mode value used by ModuleRules, the
    /// picker and the badges.
    /// </summary>
    private static readonly string[] Names = ["ZAP GUN", "DEFIBRILLATOR", "LOCKPICKER", "SPRAY PAINT", "SHOTGUN",
        "WEED KILLER", "HEALING BEAM", "MAGNET", "TRAP HACKER", "BOOMBOX", "SELF DESTRUCT", "STIM INJECTOR", "BATTERY CHARGER",
        "THERMAL SCANNER", "STUN LAUNCHER", "BEACON", "PINGER", "GRAPPLE WINCH", "SCRAP SCANNER", "LIGHTNING ROD"];
    /// <summary>
    /// Gives an empty string for any mode outside Names, such as -1 for an empty mount.
    /// </summary>
    internal static string ModuleName(int mode) => mode < 0 || mode >= Names.Length ? "" : Names[mode];
    /// <summary>
    /// Workshop stage panel. Its bottom edge, 146 + 499 = 645, limits how low the dropdown may
    /// reach.
    /// </summary>
    private static readonly Rect Stage = new(26f, 146f, 1068f, 499f);
    /// <summary>
    /// Workshop preview picture. Tick gives the preview its aspect ratio, 516 / 460 ≈ 1.12.
    /// </summary>
    private static readonly Rect StageImage = new(ImageLeft, 178f, 516f, 460f);
    internal const float ImageLeft = 570f;
    /// <summary>
    /// Left edge and width of the module dropdown, and the room reserved under its rows for the
    /// description.
    /// </summary>
    internal const float DropLeft = 218f;
    internal const float DropWidth = 340f;
    internal const float DropBlurb = 104f;
    /// <summary>
    /// The open dropdown's area, rebuilt by each DrawPicker and zero while no picker is open.
    /// DrawModules uses it to close the picker on a click elsewhere.
    /// </summary>
    private Rect dropRect;
    // Mounts stack top to bottom.
    private static readonly float[] MountX = [34f, 34f, 34f, 34f, 34f, 34f];
    /// <summary>
    /// Mount fields sit 70 units apart with 56-unit-tall fields. Index 5, BatterySlot, is the
    /// battery field rather than a module mount.
    /// </summary>
    private static readonly float[] MountY = [186f, 256f, 326f, 396f, 466f, 536f];
    private const float SlotWidth = 176f;
    private const float SlotHeight = 56f;
    private const float RowHeight = 48f;
    /// <summary>
    /// Picker rows fit between these bounds: (492 − 196) / 48 = 6.17, so at most 6 rows show at
    /// once.
    /// </summary>
    private const float RowsTop = 196f;
    private const float RowsBottom = 492f;
    internal const float PickIcon = 36f;
    internal const float PickIconInset = 5f;
    /// <summary>
    /// Design units within which PointedSlot still snaps the cursor to a mount spot that the model
    /// does not show.
    /// </summary>
    private const float SpotReach = 70f;
    private static readonly Color Amber = new(0.95f, 0.66f, 0.25f);
    private static readonly Color PilotBlue = new(0.4f, 0.78f, 1f);
    private static readonly Color Alert = new(1f, 0.3f, 0.24f);
    private static readonly Color Backdrop = new(0.022f, 0.055f, 0.032f, 0.985f);
    private static readonly Color PanelFill = new(0.035f, 0.08f, 0.045f);
    private static readonly Color PanelHover = new(0.06f, 0.125f, 0.072f);
    private static readonly Color Ink = new(0.010f, 0.030f, 0.015f);
    /// <summary>
    /// How far, in design units, the mouse may move after a press on the preview and still count as
    /// a click rather than a drag-rotate.
    /// </summary>
    private const float ClickSlop = 4f;
    /// <summary>
    /// Where the current preview press began, and whether it has become a rotation drag.
    /// </summary>
    private Vector2 pressAt;
    private bool dragged;
    private const int BatterySlot = 5;
    /// <summary>
    /// Renders the drone with the draft configuration. Highlight and Focus steer it toward mount
    /// slots.
    /// </summary>
    private readonly DronePreview preview = new();
    /// <summary>
    /// Mount whose picker is open, or -1. Escape, outside clicks, picking and Unfocus reset it.
    /// </summary>
    private int openSlot = -1;
    /// <summary>
    /// First visible row of the open picker, and of the preset grid. presetDrag is true while the
    /// preset bar is being dragged.
    /// </summary>
    private int dropScroll;
    private int presetScroll;
    private bool presetDrag;
    /// <summary>
    /// Quick paint swatches for both channels. ColorControls frames the swatch whose value equals
    /// the resolved colour.
    /// </summary>
    private static readonly uint[] Presets =
    [
        0x384A2Bu, 0x0E110Fu, 0x737A7Bu,
        0xC7C9BAu, 0x8F3C31u, 0x365D8Cu,
        0xB87730u, 0x725985u
    ];
    internal const float PresetLeft = 26f;
    internal const float PresetTop = 150f;
    internal const float PresetWidth = 341f;
    internal const float PresetHeight = 240f;
    internal const float PresetGap = 12f;
    internal const float PresetIcon = 48f;
    internal const float PresetIconGap = 10f;
    /// <summary>
    /// The preset grid shows 2 columns by 2 rows per scroll position. The bar to its right scrolls
    /// one row at a time.
    /// </summary>
    internal const int PresetColumns = 2;
    internal const int PresetRows = 2;
    internal const float PresetBarX = 730f;
    internal const float PresetBarWidth = 14f;
    /// <summary>
    /// Current page, one of the page constants. turning is true between a press on the preview and
    /// the mouse release.
    /// </summary>
    private int page;
    private bool turning;
    /// <summary>
    /// Mount the preview is focused on, shown with a green frame on its field. A rotation drag
    /// clears it.
    /// </summary>
    private int focusedSlot = -1;
    /// <summary>
    /// Refusal text from the pilot tablet, shown in red instead of the status line until
    /// pilotNoticeUntil.
    /// </summary>
    private string pilotNotice = "";
    private float pilotNoticeUntil;
    internal const float TipWidth = 300f;
    internal const float TipPad = 10f;
    /// <summary>
    /// Set while an unlock request awaits confirmation. DrawHome clears it once the Workshop
    /// reports open; LockedWorkshop gives up after unlockUntil.
    /// </summary>
    private bool unlocking;
    private float unlockUntil;
    internal const float SlotIcon = 46f;
    internal const float SlotIconInset = 5f;
    internal const float WindowEdge = 4f;
    internal const float CardEdge = 3f;
    internal const float PilotPulseSeconds = 2.4f;
    /// <summary>
    /// Fitted wrapped font sizes keyed by design size, area and text. It is cleared when the scale
    /// or the copied style's font changes.
    /// </summary>
    private readonly Dictionary<string, int> fittedSizes = [];
    /// <summary>
    /// Private style copies that FitWrapped shrinks, so the shared design styles keep their own
    /// sizes.
    /// </summary>
    private GUIStyle fitBlurb;
    private GUIStyle fitSummary;
    private GUIStyle fitLocked;
    private float fittedScale;
    internal const float AccessoryLeft = 44f;
    internal const float AccessoryTop = 194f;
    internal const float AccessoryWidth = 323f;
    internal const float AccessoryHeight = 136f;
    internal const float AccessoryGap = 12f;
    internal const float AccessoryRowGap = 10f;
    private const float GlowSpread = 2.5f;
    private const float GlowAlpha = 0.22f;
    private const float CardTitleWhiten = 0.35f;
    /// <summary>
    /// Card titles are sized against this string, so titles on equally wide cards share one size.
    /// Because it includes the hover prefix, hovering does not resize a title.
    /// </summary>
    private const string LongestCardTitle = "> ACCESSORIES";
    private float fitLinesScale;
    /// <summary>
    /// Fitted single-line text may use at most 95% of its area's width.
    /// </summary>
    internal const float FitRoom = 0.95f;
    private Font fitLinesFont;
    /// <summary>
    /// Single-line fitted sizes keyed by style, starting size, text and width. FitSize drops the
    /// cache when the scale or plain font changes.
    /// </summary>
    private readonly Dictionary<(GUIStyle, int, string, float), int> fitLines = [];
    internal const float PreviewFrame = 2f;
    internal const float TvLineAlpha = 0.34f;
    internal const float TvCornerDark = 0.62f;
    internal const float TvSheen = 0.06f;
    /// <summary>
    /// Shared across instances and looked up again whenever the cached terminal is missing or
    /// destroyed.
    /// </summary>
    private static Terminal terminal;
    internal const float HomeLeft = 26f;
    internal const float HomeTop = 150f;
    internal const float HomeCardWidth = 253f;
    internal const float HomeCardHeight = 488f;
    internal const float HomeGap = 18f;
    internal const float CosmeticsWidth = 400f;
    internal const float CosmeticsGap = 18f;
    internal const float UpgradeNodeWidth = 170f;
    internal const float UpgradeNodeHeight = 88f;
    internal const float UpgradeTipWidth = 320f;
    /// <summary>
    /// Respec confirmation state: the popup is showing, the refund promised, and the deadline for
    /// seeing the reset take effect.
    /// </summary>
    private bool respecAsk;
    private float respecUntil;
    private int respecRefund;
    /// <summary>
    /// Upgrade id being bought, or -1, its level before buying, and the deadline for the level to
    /// rise.
    /// </summary>
    private int buyingUpgrade = -1;
    private int buyingFrom;
    private float buyUntil;
    internal DockManagementUI(Plugin plugin) => this.plugin = plugin;

    /// <summary>
    /// True from a successful Open until Close. Tick and Draw do nothing while it is false.
    /// </summary>
    internal bool Active => opened;

    /// <summary>
    /// Upgrade tree area. UpgradeNode divides it into an evenly spaced grid of columns and rows.
    /// </summary>
    private static readonly Rect UpgradeArea = new(PresetLeft, 176f, 1068f, 462f);
    internal static readonly Rect RespecButton = new(984f, 102f, 110f, 32f);
    internal static readonly Rect RespecBox = new(310f, 290f, 500f, 200f);

    // Zero while no terminal is found.
    private static int Credits()
    {
        // The Unity object check also treats a destroyed terminal as missing, so a replaced
        // terminal is found again.
        if (!terminal)
        {
            terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        }
        return terminal ? terminal.groupCredits : 0;
    }

    /// <summary>
    /// Refuses while the player is dead, typing, in a terminal or a menu, while another window of
    /// this plugin is active, during build mode, or while the station is being moved.
    /// </summary>
    internal bool CanOpen(DroneStationMarker target, PlayerControllerB local)
    {
        ShipBuildModeManager build = ShipBuildModeManager.Instance;
        return target && local && local == plugin.Local && !local.isPlayerDead && !local.inTerminalMenu &&
            !local.isTypingChat && !local.quickMenuManager.isMenuOpen && !plugin.View.Active && !plugin.Storage.Active && !Active &&
            (!build || !build.InBuildMode) &&
            !DroneStation.IsBeingMoved(target.GetComponent<PlaceableShipObject>());
    }

    internal void Open(DroneStationMarker target, PlayerControllerB local)
    {
        if (!CanOpen(target, local))
        {
            return;
        }
        BoxCollider zone = target.GetComponent<BoxCollider>();
        // The opening reach is 3 units from the camera to the station's box collider. Tick closes
        // only beyond 4, so standing near the limit does not make the window flicker.
        if (Vector3.Distance(local.gameplayCamera.transform.position, zone.ClosestPoint(local.gameplayCamera.transform.position)) > 3f)
        {
            return;
        }
        station = target;
        player = local;
        opened = true;
        // Drafts start as the saved configuration, so nothing reads as unapplied when the window
        // opens.
        draftBody = plugin.Appearance.Body;
        draftChassis = plugin.Appearance.Chassis;
        draftModules = plugin.Appearance.Modules;
        draftBattery = plugin.Appearance.Battery;
        draftAccessory = plugin.Appearance.Accessory;
        pending = false;
        unlocking = false;
        paintStatus = "";
        page = Home;
        turning = false;
        Unfocus();
        cursorLock = Cursor.lockState;
        cursorVisible = Cursor.visible;
        // Each field's current value is saved before it is forced true. Close writes the saved
        // value back rather than assuming false.
        foreach (string name in (string[])["disableMoveInput", "disableLookInput"])
        {
            FieldInfo field = AccessTools.Field(typeof(PlayerControllerB), name);
            if (field is null)
            {
                continue;
            }
            flags[name] = (bool)field.GetValue(local);
            field.SetValue(local, true);
        }
        // The cursor is freed after its old state was captured.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    internal void Tick()
    {
        if (!Active)
        {
            return;
        }
        ShipBuildModeManager build = ShipBuildModeManager.Instance;
        // The same checks as CanOpen, repeated every frame. If any fails during use, the window
        // closes without the close sound.
        if (!station || !station.gameObject.activeInHierarchy || !player || player != plugin.Local || player.isPlayerDead ||
            player.inTerminalMenu || plugin.View.Active || player.quickMenuManager.isMenuOpen || (build && build.InBuildMode) ||
            DroneStation.IsBeingMoved(station.GetComponent<PlaceableShipObject>()))
        {
            Close();
            return;
        }
        // Walking away from the station closes the window.
        Vector3 standing = player.gameplayCamera.transform.position;
        if (Vector3.Distance(standing, station.GetComponent<BoxCollider>().ClosestPoint(standing)) > 4f)
        {
            Close();
            return;
        }
        Keyboard keyboard = Keyboard.current;
        // A missing keyboard counts as no Escape press.
        if (keyboard?.escapeKey.wasPressedThisFrame ?? false)
        {
            // Escape closes an open picker first, then the window.
            if (page == ModulePage && openSlot >= 0)
            {
                openSlot = -1;
            }
            else
            {
                Dismiss();
                return;
            }
        }
        // The save is confirmed only when all five saved values equal the drafts. For example, an
        // unchanged battery with changed paint confirms once the new paint is saved.
        if (pending)
        {
            if (plugin.Appearance.Body == draftBody && plugin.Appearance.Chassis == draftChassis &&
                plugin.Appearance.Modules == draftModules && plugin.Appearance.Battery == draftBattery &&
                plugin.Appearance.Accessory == draftAccessory)
            {
                pending = false;
                paintStatus = "Configuration saved for this ship.";
                PlaySaved();
            }
            else if (Time.unscaledTime > pendingUntil)
            {
                pending = false;
                paintStatus = "Not applied. Dock the drone and retry.";
            }
        }
        // Only pages that show a preview update it. Every preview other than the workshop stage is
        // square.
        if (ShowsPreview(page))
        {
            // The workshop stage picture is not square.
            preview.Aspect = page == ModulePage ? StageImage.width / StageImage.height : 1f;
        }
        if (ShowsPreview(page))
        {
            // The held left button is passed along, which may affect how the preview reacts while
            // a rotation drag is in progress.
            preview.Refresh(draftModules, draftBody, draftChassis, draftBattery, draftAccessory,
                Mouse.current?.leftButton.isPressed ?? false);
        }
        // Reasserts each blocked input field every frame while open, using the keys collected in
        // Open.
        foreach (KeyValuePair<string, bool> flag in flags)
        {
            AccessTools.Field(typeof(PlayerControllerB), flag.Key)?.SetValue(player, true);
        }
        // The cursor is freed again each frame while the window is open.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>
    /// On success the window is already closed by TakeTablet. On refusal the reason shows for four
    /// seconds.
    /// </summary>
    private void PilotDrone()
    {
        Click();
        string refusal = TakeTablet();
        if (refusal is null)
        {
            return;
        }
        pilotNotice = refusal;
        pilotNoticeUntil = Time.unscaledTime + 4f;
    }

    /// <summary>
    /// Hands the pilot tablet back. A refusal is shown for four seconds, as in PilotDrone.
    /// </summary>
    private void ReturnTablet()
    {
        Click();
        string refusal = PilotTabletItem.Return(player);
        if (refusal is not null)
        {
            pilotNotice = refusal;
            pilotNoticeUntil = Time.unscaledTime + 4f;
        }
    }

    // A refusal keeps the window open; taking the tablet closes it.
    private string TakeTablet()
    {
        // Null from the tablet request means it was granted. Any string is shown as the reason for
        // refusal.
        string refusal = PilotTabletItem.Request(plugin, player);
        if (refusal is not null)
        {
            return refusal;
        }
        Close();
        return null;
    }

    /// <summary>
    /// Player-initiated close: plays the close sound, then Close. Automatic closes in Tick call
    /// Close directly and stay silent.
    /// </summary>
    internal void Dismiss()
    {
        if (!Active)
        {
            return;
        }
        Play(DroneAudio.UiClose);
        Close();
    }

    private void Click() => Play(DroneAudio.UiClick);

    /// <summary>
    /// Plays through the HUD's UI audio source. Without a HUD the sound is skipped, and a failing
    /// clip getter is reported rather than thrown.
    /// </summary>
    private void Play(Func<AudioClip> sound)
    {
        AudioSource output = HUDManager.Instance ? HUDManager.Instance.UIAudio : null;
        if (!output)
        {
            return;
        }
        try
        {
            output.PlayOneShot(sound());
        }
        catch (Exception error)
        {
            plugin.Report("Management sound failed", error);
        }
    }

    /// <summary>
    /// Does nothing if not open. Input fields are written back only while the player still exists;
    /// the flags are cleared either way so the next Open starts fresh.
    /// </summary>
    internal void Close()
    {
        if (!Active)
        {
            return;
        }
        foreach (KeyValuePair<string, bool> flag in flags)
        {
            if (player)
            {
                AccessTools.Field(typeof(PlayerControllerB), flag.Key)?.SetValue(player, flag.Value);
            }
        }
        flags.Clear();
        station = null;
        player = null;
        opened = false;
        Cursor.lockState = cursorLock;
        Cursor.visible = cursorVisible;
    }

    // Glow colour of the idle pilot button.
    private static readonly Color PilotGlow = new(0.82f, 0.95f, 1f);
    /// <summary>
    /// Palette colours come from the HUD theme on every access, so a theme change is picked up
    /// without rebuilding anything.
    /// </summary>
    private static Color Green => HudTheme.Main;

    private static Color Bright => HudTheme.Bright(Green);

    private static Color Dim => HudTheme.Dim;

    private static Color Line => HudTheme.Line;

    /// <summary>
    /// Text colour 55% of the way from the dim to the main theme colour.
    /// </summary>
    private static Color Soft => Color.Lerp(HudTheme.Dim, HudTheme.Main, 0.55f);

    /// <summary>
    /// Builds fonts, styles, textures and images once. heading is the last-built-is-first-checked
    /// guard, so later calls return at once.
    /// </summary>
    private void Styles()
    {
        if (heading is not null)
        {
            return;
        }
        font = HudTheme.Font;
        terminalFont = font;
        if (!font)
        {
            // Falls back to an OS monospace font at size 18 when the theme has none. terminalFont
            // stays null then, which turns off the smear in Text.
            font = Font.CreateDynamicFontFromOSFont(["Consolas", "Lucida Console", "Courier New"], 18);
        }
        labelPadding = GUI.skin.label.padding;
        heading = NewStyle(26, Bright, FontStyle.Bold);
        text = NewStyle(16, Green);
        small = NewStyle(13, Dim);
        paintText = NewStyle(13, Dim);
        paintTitle = NewStyle(28, Bright);
        paintTitle.alignment = TextAnchor.MiddleCenter;
        mountTitle = NewStyle(16, Green);
        mountTitle.alignment = TextAnchor.UpperCenter;
        hint = NewStyle(13, Dim);
        hint.alignment = TextAnchor.MiddleRight;
        version = NewStyle(13, Dim);
        version.alignment = TextAnchor.MiddleCenter;
        bayCount = NewStyle(18, Bright, FontStyle.Bold);
        notice = NewStyle(13, Amber, FontStyle.Bold);
        bigNotice = NewStyle(26, Amber, FontStyle.Bold);
        bigNotice.alignment = TextAnchor.UpperCenter;
        blurb = NewStyle(12, Soft);
        fieldBlurb = NewStyle(32, Soft);
        fieldBlurb.wordWrap = true;
        fieldBlurb.alignment = TextAnchor.UpperLeft;
        fieldName = NewStyle(15, Green, FontStyle.Bold);
        fieldName.alignment = TextAnchor.MiddleCenter;
        pickTitle = NewStyle(24, Color.Lerp(Bright, Color.white, CardTitleWhiten));
        pickTitle.alignment = TextAnchor.UpperCenter;
        pickName = NewStyle(28, Green);
        pickName.alignment = TextAnchor.MiddleLeft;
        pickStatus = NewStyle(18, Dim);
        pickStatus.alignment = TextAnchor.MiddleRight;
        slotName = NewStyle(24, Green);
        slotName.alignment = TextAnchor.MiddleCenter;
        pageTitle = NewStyle(30, Bright, FontStyle.Bold);
        pageTitle.alignment = TextAnchor.MiddleCenter;
        workshopTitle = NewStyle(39, Bright, FontStyle.Bold);
        workshopTitle.alignment = TextAnchor.MiddleCenter;
        rowText = NewStyle(14, Green);
        rowText.alignment = TextAnchor.MiddleLeft;
        rowStatus = NewStyle(12, Dim);
        presetName = NewStyle(28, Green, FontStyle.Bold);
        presetBattery = NewStyle(20, Green);
        presetSummary = NewStyle(18, Soft);
        presetSummary.wordWrap = true;
        presetModules = NewStyle(13, Green);
        tipName = NewStyle(16, Bright, FontStyle.Bold);
        tipText = NewStyle(14, Soft);
        tipText.wordWrap = true;
        upgradeName = NewStyle(22, Green, FontStyle.Bold);
        upgradeName.alignment = TextAnchor.MiddleCenter;
        upgradeLine = NewStyle(17, Soft);
        upgradeLine.alignment = TextAnchor.MiddleCenter;
        upgradeCredits = NewStyle(22, Bright);
        upgradeCredits.alignment = TextAnchor.MiddleCenter;
        upgradeTip = NewStyle(19, Soft);
        upgradeTip.wordWrap = true;
        upgradeChoice = NewStyle(20, Dim);
        upgradeChoice.alignment = TextAnchor.MiddleCenter;
        rowStatus.alignment = TextAnchor.MiddleRight;
        cardTitle = NewStyle(42, Color.Lerp(Bright, Color.white, CardTitleWhiten), FontStyle.Bold);
        cardTitle.alignment = TextAnchor.MiddleCenter;
        dockWarning = NewStyle(22, Alert, FontStyle.Bold);
        dockWarning.alignment = TextAnchor.MiddleCenter;
        chargeWarning = NewStyle(20, Amber, FontStyle.Bold);
        chargeWarning.alignment = TextAnchor.MiddleCenter;
        buttonText = NewStyle(14, Green);
        buttonText.alignment = TextAnchor.MiddleCenter;
        pilotText = NewStyle(20, PilotBlue);
        pilotText.alignment = TextAnchor.MiddleCenter;
        closeText = NewStyle(18, Green);
        closeText.alignment = TextAnchor.MiddleCenter;
        workspace = NewStyle(21, Green);
        workspace.alignment = TextAnchor.MiddleCenter;
        status = NewStyle(13, Dim);
        status.wordWrap = true;
        status.alignment = TextAnchor.UpperLeft;
        pilotRefusal = NewStyle(17, Alert);
        pilotRefusal.wordWrap = true;
        pilotRefusal.alignment = TextAnchor.UpperLeft;
        // An empty style, so the invisible GUI.Button used for clicks draws nothing over the
        // custom visuals.
        button = GUIStyle.none;
        // Preset and slider tracks are 14 units tall with no border. The thumb is 10 wide in the
        // theme's main colour.
        sliderTrack = new GUIStyle { fixedHeight = PresetBarWidth, border = new RectOffset(0, 0, 0, 0) };
        sliderTrack.normal.background = SolidTexture(new Color(Dim.r, Dim.g, Dim.b, CardTitleWhiten));
        sliderThumb = new GUIStyle { fixedWidth = 10f, fixedHeight = PresetBarWidth };
        sliderThumb.normal.background = sliderThumb.hover.background = sliderThumb.active.background = SolidTexture(Green);
        // A 1×3 texture tiled vertically with only one tinted row, so one screen row in every
        // three darkens.
        scanlines = new Texture2D(1, 3, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point };
        scanlines.SetPixels([new Color(0, 0, 0, GlowAlpha), Color.clear, Color.clear]);
        scanlines.Apply();
        tvLines = new Texture2D(1, 3, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point };
        tvLines.SetPixels([new Color(0, 0, 0, TvLineAlpha), new Color(0, 0, 0, 0.119f), Color.clear]);
        tvLines.Apply();
        // Darker toward the corners, brighter along the glass's upper edge.
        tvShade = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        // Each pixel maps to u and v in −1..1. An exponent-4 distance gives a rounded-square
        // shape, darkening from radius 0.55 to 1.05 up to alpha 0.62.
        Color[] colors = new Color[64 * 64];
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                float u = (x + 0.5f) / 32f - 1f;
                float v = (y + 0.5f) / 32f - 1f;
                float radius = Mathf.Pow(Mathf.Pow(Mathf.Abs(u), 4f) + Mathf.Pow(Mathf.Abs(v), 4f), 0.25f);
                float dark = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1.05f, radius)) * TvCornerDark;
                // The sheen rises only where v exceeds 0.55. Each pixel takes whichever of
                // darkening or sheen is stronger, so the two never mix.
                float sheen = Mathf.Clamp01((v - 0.55f) / 0.45f) * TvSheen;
                colors[y * 64 + x] = dark >= sheen ? new Color(0f, 0f, 0f, dark) : new Color(0.8f, 1f, 0.85f, sheen);
            }
        }
        tvShade.SetPixels(colors);
        tvShade.Apply();
        // Embedded PNGs for the cards. A failure is reported and leaves the field null.
        workshopImage = Image("UtilityDrone.workshop.png");
        paintShopImage = Image("UtilityDrone.paint-shop.png");
        presetsImage = Image("UtilityDrone.presets.png");
        accessoriesImage = Image("UtilityDrone.accessories.png");
    }

    // Card illustration from an embedded resource.
    private static Texture2D Image(string resource)
    {
        // Any failure, whether a missing resource or bytes that do not decode, is reported through
        // Plugin.Instance, and null is returned.
        try
        {
            using Stream stream = typeof(DockManagementUI).Assembly.GetManifestResourceStream(resource) ??
                throw new InvalidOperationException("Missing " + resource + ".");
            using MemoryStream memory = new();
            stream.CopyTo(memory);
            // Mipmapped and trilinear, so the large pictures stay smooth when scaled down to card
            // size.
            Texture2D result = new(2, 2, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave };
            if (!result.LoadImage(memory.ToArray(), true))
            {
                throw new InvalidDataException("Invalid " + resource + ".");
            }
            result.wrapMode = TextureWrapMode.Clamp;
            result.filterMode = FilterMode.Trilinear;
            return result;
        }
        catch (Exception error)
        {
            Plugin.Instance.Report("Management image failed", error);
            return null;
        }
    }

    /// <summary>
    /// Tints the white texture over the rect, then restores GUI.color so callers keep their own
    /// tint.
    /// </summary>
    private static void Fill(Rect r, Color c)
    {
        Color old = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = old;
    }

    /// <summary>
    /// Draws four strips of thickness t inside r, so the frame never grows past the rect.
    /// </summary>
    private static void Frame(Rect r, Color c, float t = 1f)
    {
        Fill(new Rect(r.x, r.y, r.width, t), c);
        Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
        Fill(new Rect(r.x, r.y, t, r.height), c);
        Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
    }

    /// <summary>
    /// A one-line, 28-unit-tall text row in the default text style unless another style is given.
    /// </summary>
    private void Label(float x, float y, float w, string value, GUIStyle style = null) =>
        Text(new Rect(x, y, w, 28f), value, style ?? text);

    // The title plus eight faint neighbours spread out behind it: a monitor's glow.
    private void GlowText(Rect r, string value, GUIStyle style)
    {
        // Temporarily sets the style's size and colour, then restores both, because the style is
        // shared with other cards.
        int size = style.fontSize;
        style.fontSize = FitSize(r, LongestCardTitle, style);
        Color lit = style.normal.textColor;
        style.normal.textColor = new Color(Green.r, Green.g, Green.b, GlowAlpha);
        for (int ray = 0; ray < 8; ray++)
        {
            // The eight copies sit 45° apart at 2.5 units, each drawn in translucent green.
            float angle = ray * Mathf.PI * 0.25f;
            Text(new Rect(r.x + Mathf.Cos(angle) * GlowSpread, r.y + Mathf.Sin(angle) * GlowSpread, r.width, r.height), value, style);
        }
        style.normal.textColor = lit;
        Text(r, value, style);
        style.fontSize = size;
    }

    // Drawn in screen pixels, on whole-pixel positions.
    private void Text(Rect r, string value, GUIStyle style)
    {
        // The scaled matrix is swapped for identity and the rect converted by hand. For example,
        // at scale 1.5 with origin x 100, design x 26 lands on round(100 + 39) = 139.
        Matrix4x4 previous = GUI.matrix;
        GUI.matrix = Matrix4x4.identity;
        Rect area = new(Mathf.Round(uiOrigin.x + r.x * uiScale), Mathf.Round(uiOrigin.y + r.y * uiScale), r.width * uiScale, r.height * uiScale);
        // Terminal-font text at solid sizes is drawn again a pixel lower per smear step.
        int copies = terminalFont && style.font == terminalFont && designSizes.TryGetValue(style, out int designSize) && HudThemeRules.Solid(designSize)
            ? HudThemeRules.SmearPixels(style.fontSize) : 0;
        // With zero copies the loop still draws the label once.
        for (int copy = 0; copy <= copies; copy++)
        {
            GUI.Label(new Rect(area.x, area.y + copy, area.width, area.height), value, style);
        }
        GUI.matrix = previous;
    }

    /// <summary>
    /// Shrinks the style to fit the text, draws it, and puts the size back, since styles are
    /// shared.
    /// </summary>
    private void FitText(Rect r, string value, GUIStyle style)
    {
        int size = style.fontSize;
        style.fontSize = FitSize(r, value, style);
        Text(r, value, style);
        style.fontSize = size;
    }

    // Largest size, down to 8, whose width fits the area in screen pixels with
    // some room left; cached per style, size, text and width.
    private int FitSize(Rect r, string value, GUIStyle style)
    {
        // Cached sizes are valid only for one scale and one plain font, so the whole cache is
        // dropped when either changes.
        if (uiScale != fitLinesScale || fitLinesFont != HudTheme.PlainFont)
        {
            fitLines.Clear();
            fitLinesScale = uiScale;
            fitLinesFont = HudTheme.PlainFont;
        }
        int start = style.fontSize;
        (GUIStyle, int, string, float) key = (style, start, value, r.width);
        if (!fitLines.TryGetValue(key, out int fit))
        {
            GUIContent content = new(value);
            // Dynamic fonts must rasterise the glyphs at the trial size before CalcSize gives a
            // reliable width.
            bool Wide()
            {
                if (style.font && style.font.dynamic)
                {
                    style.font.RequestCharactersInTexture(value, style.fontSize, style.fontStyle);
                }
                return style.CalcSize(content).x > r.width * uiScale * FitRoom;
            }

            // Steps down one point at a time. For example, a 28-point name too wide at 28 and 27
            // but fitting at 26 caches 26. The floor is 8 even if that still overflows.
            while (style.fontSize > 8 && Wide())
            {
                style.fontSize--;
            }
            fit = style.fontSize;
            // The style's own size is put back. The size found is only returned and cached.
            style.fontSize = start;
            // The cache is emptied once it passes 2000 entries, so varying texts cannot grow it
            // without limit.
            if (fitLines.Count > 2000)
            {
                fitLines.Clear();
            }
            fitLines[key] = fit;
        }
        return fit;
    }

    private bool Press(Rect r, string value, bool click = true) => Press(r, value, buttonText, Green, click);

    /// <summary>
    /// Draws a framed button and returns the click. While disabled it shows no hover and uses the
    /// line and dim colours. With glow above 0, the idle button gets a four-band halo and a
    /// brighter border.
    /// </summary>
    private bool Press(Rect r, string value, GUIStyle style, Color color, bool click = true, float glow = 0f)
    {
        bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
        // A halo outside the border while glowing.
        if (glow > 0f && !hover)
        {
            for (int band = 1; band <= 4; band++)
            {
                // Band n sits 2n units outside the rect at alpha glow × 0.45 / n, so the halo
                // fades outward.
                Frame(new Rect(r.x - band * 2, r.y - band * 2, r.width + band * 4, r.height + band * 4), new Color(color.r, color.g, color.b, glow * 0.45f / band), 2f);
            }
            color = Color.Lerp(color, PilotGlow, glow);
        }
        Fill(r, hover ? color : glow > 0f ? Color.Lerp(PanelFill, color * 0.3f, glow) : PanelFill);
        Frame(r, GUI.enabled ? color : Line, 1f + glow * 2f);
        // An invisible button over the drawn visuals catches the click. GUI.enabled already blocks
        // clicks on disabled buttons.
        bool pressed = GUI.Button(r, "", button);
        if (pressed && click)
        {
            Click();
        }
        // Dark ink on a hovered button, whose fill takes the button colour, keeps the text
        // readable.
        style.normal.textColor = hover ? Ink : GUI.enabled ? color : Dim;
        Text(r, value, style);
        return pressed;
    }

    // Font sizes and padding follow the window scale.
    private void FitStyles()
    {
        // Runs only when the scale has changed. Each style gets round(design × scale), at least 1,
        // so 16 at scale 1.463 becomes 23.
        int Fit(int value) => Mathf.RoundToInt(value * uiScale);
        if (sizedFor == uiScale)
        {
            return;
        }
        sizedFor = uiScale;
        foreach ((GUIStyle style, int design) in sizedStyles)
        {
            style.fontSize = Mathf.Max(1, Fit(design));
            style.padding = new RectOffset(Fit(labelPadding.left), Fit(labelPadding.right), Fit(labelPadding.top), Fit(labelPadding.bottom));
        }
    }

    // Scan lines and vignette over a preview picture.
    private void TvGlass(Rect image)
    {
        // Draws in screen pixels like Text. The texture coordinate height window.height / 3 maps
        // each line texel to one screen pixel.
        if (!tvLines || !tvShade)
        {
            return;
        }
        Matrix4x4 previous = GUI.matrix;
        GUI.matrix = Matrix4x4.identity;
        Rect window = new(uiOrigin.x + image.x * uiScale, uiOrigin.y + image.y * uiScale, image.width * uiScale, image.height * uiScale);
        GUI.DrawTextureWithTexCoords(window, tvLines, new Rect(0f, 0f, 1f, window.height / 3f), true);
        GUI.DrawTexture(window, tvShade);
        GUI.matrix = previous;
    }

    // Scan lines over the whole window, in screen pixels.
    private void Scanlines()
    {
        if (!scanlines)
        {
            return;
        }
        Matrix4x4 previous = GUI.matrix;
        GUI.matrix = Matrix4x4.identity;
        // Covers the whole window at one line per three screen pixels, drawn last so it lies over
        // everything.
        Rect window = new(uiOrigin.x, uiOrigin.y, WindowWidth * uiScale, WindowHeight * uiScale);
        GUI.DrawTextureWithTexCoords(window, scanlines, new Rect(0f, 0f, 1f, window.height / 3f), true);
        GUI.matrix = previous;
    }

    // Swatches and RGB sliders for one paint channel.
    private void ColorControls(float y, string label, ref uint draft, bool body)
    {
        // Edits one paint draft by reference. Body or chassis is chosen by the body flag, which
        // also affects how swatches resolve their colours.
        uint color = PaintRules.Resolve(draft, body);
        GlowText(new Rect(26f, y - 18f, 694f, 36f), label + "   #" + color.ToString("X6"), paintTitle);
        for (int i = 0; i < Presets.Length; i++)
        {
            Rect swatch = new(44 + i * 82, y + 26f, 72f, 26f);
            Fill(swatch, DroneAppearance.Color(Presets[i], body));
            Frame(swatch, color == Presets[i] ? Green : Line);
            if (GUI.Button(swatch, "", GUIStyle.none))
            {
                Click();
                // A swatch stores the preset value itself. The heading and sliders then show its
                // resolved colour.
                draft = Presets[i];
                pending = false;
                paintStatus = "Unapplied color changes.";
            }
        }
        color = PaintRules.Resolve(draft, body);
        // Splits the resolved colour into channels. For example, 0x3A7F20 gives 58, 127 and 32.
        int[] channels = [(int)(color >> 16) & 255, (int)(color >> 8) & 255, (int)color & 255];
        string[] letters = ["R", "G", "B"];
        for (int i = 0; i < 3; i++)
        {
            float row = y + 62f + i * 24;
            Label(44f, row - 3f, 22f, letters[i], paintText);
            int value = Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(70f, row + 3f, 570f, PresetBarWidth), channels[i], 0f, 255f, sliderTrack, sliderThumb));
            Label(652f, row - 3f, 46f, value.ToString(), paintText);
            channels[i] = value;
        }
        // Repacks the sliders. The draft changes only if a slider moved, so a factory or swatch
        // draft stays untouched until the player drags.
        uint mixed = (uint)(channels[0] << 16 | channels[1] << 8 | channels[2]);
        if (mixed != color)
        {
            draft = mixed;
            pending = false;
            paintStatus = "Unapplied color changes.";
        }
    }

    /// <summary>
    /// Submits the draft configuration. It silently does nothing during the 0.5 s cooldown, when
    /// customising is not possible, or when the modules are invalid or use a spent self destruct.
    /// </summary>
    private void ApplyColors()
    {
        if (Time.unscaledTime < nextApply || !DroneAppearance.CanCustomize(plugin) || !ModuleRules.Valid(draftModules) ||
            !BombRules.Spendable(draftModules, plugin.BombSpent))
        {
            return;
        }
        // A draft that swaps the battery needs a full charge first. The status explains the
        // refusal instead of failing silently.
        if (ModuleRules.SwapsBattery(draftBattery, plugin.Appearance.Battery) && !DroneAppearance.FullyCharged(plugin))
        {
            paintStatus = "Charge the battery fully before swapping it.";
            return;
        }
        // The drone with the lowest id is the one configured, recalled and shown throughout the
        // window.
        DroneState drone = plugin.Fleet.Values.OrderBy(s => s.Id).FirstOrDefault();
        if (drone is null)
        {
            paintStatus = "Drone unavailable.";
            return;
        }
        DroneAppearance current = plugin.Appearance;
        // With the Workshop locked, only configurations WorkshopRules accepts against the current
        // ones may be saved, which presets are meant to satisfy.
        if (!WorkshopRules.Allowed(current.WorkshopOpen, draftModules, draftBattery, current.Modules, current.Battery))
        {
            paintStatus = "Unlock the Workshop to build your own loadout. Until then, pick a preset.";
            return;
        }
        nextApply = Time.unscaledTime + 0.5f;
        // Which parts differ from the saved state decides the sounds once Tick sees the save land.
        savingModules = draftModules != plugin.Appearance.Modules || draftBattery != plugin.Appearance.Battery;
        savingPaint = draftBody != plugin.Appearance.Body || draftChassis != plugin.Appearance.Chassis;
        pending = true;
        pendingUntil = Time.unscaledTime + 5f;
        paintStatus = "Saving configuration...";
        // Paint travels packed into Item, alongside the modules, battery and accessory drafts.
        plugin.Submit(new Command
        {
            Op = 12, Drone = drone.Id, Item = PaintRules.Pack(draftBody, draftChassis), Modules = draftModules,
            Battery = draftBattery, Accessory = draftAccessory
        });
    }

    // Workshop changes sound like a screwdriver, paint like a spray can.
    private void PlaySaved()
    {
        // Called by Tick once the save is confirmed. It can play both sounds at once, then clears
        // the flags either way.
        AudioSource output = HUDManager.Instance ? HUDManager.Instance.UIAudio : null;
        if (!output)
        {
            return;
        }
        try
        {
            if (savingModules)
            {
                output.PlayOneShot(DroneAudio.Screwdriver());
            }
            if (savingPaint)
            {
                output.PlayOneShot(DroneAudio.SprayPaint());
            }
        }
        catch (Exception error)
        {
            plugin.Report("Management sound failed", error);
        }
        savingModules = savingPaint = false;
    }

    private void RecallDrone()
    {
        // Ignored when there is no drone, when it is docked or already returning, or during the
        // 0.75 s cooldown.
        DroneState drone = plugin.Fleet.Values.OrderBy(s => s.Id).FirstOrDefault();
        if (drone is null || drone.Docked || drone.Returning || Time.unscaledTime < nextRecall)
        {
            return;
        }
        nextRecall = Time.unscaledTime + 0.75f;
        plugin.Submit(new Command { Op = 10, Drone = drone.Id });
    }

    /// <summary>
    /// Cards step 253 + 18 = 271 units. For example, index 2 starts at x = 26 + 542 = 568.
    /// </summary>
    private static Rect HomeCard(int index) =>
        new(HomeLeft + index * (HomeCardWidth + HomeGap), HomeTop, HomeCardWidth, HomeCardHeight);

    private void DrawHome(bool docked)
    {
        Rect workshop = HomeCard(0);
        // The Workshop card turns into the locked card until the Workshop opens. The first frame
        // it reads open also ends a pending unlock with a success message.
        if (plugin.Appearance.WorkshopOpen)
        {
            if (unlocking)
            {
                unlocking = false;
                paintStatus = "Workshop unlocked. Every module is free to fit.";
            }
            if (Card(workshop, "WORKSHOP", workshopImage))
            {
                page = ModulePage;
            }
        }
        else
        {
            LockedWorkshop(workshop, docked);
        }
        Rect cosmetics = HomeCard(1);
        if (Card(cosmetics, "COSMETICS", null))
        {
            page = CosmeticsPage;
        }
        // The Cosmetics card shows two pictures stacked where the single image would go.
        CardPicture(new Rect(cosmetics.x + 20f, cosmetics.y + 76f, cosmetics.width - 40f, 142f), paintShopImage);
        CardPicture(new Rect(cosmetics.x + 20f, cosmetics.y + 226f, cosmetics.width - 40f, 142f), accessoriesImage);
        if (Card(HomeCard(2), "PRESETS", presetsImage))
        {
            page = PresetPage;
        }
        Rect upgrades = HomeCard(3);
        if (Card(upgrades, "UPGRADES", null))
        {
            page = UpgradePage;
        }
        TreePicture(new Rect(upgrades.x + 20f, upgrades.y + 76f, upgrades.width - 40f, 292f));
    }

    private static void CardPicture(Rect area, Texture2D image)
    {
        if (image)
        {
            GUI.DrawTexture(area, image, ScaleMode.ScaleToFit, true);
        }
    }

    // A small upgrade tree: one root, two branches, four leaves.
    private void TreePicture(Rect area)
    {
        // Rows are listed bottom to top, so the root sits at the bottom. The first loop draws the
        // connectors, and the second draws the nodes over them.
        float size = 34f;
        float middle = area.center.x;
        float[] rows = [area.yMax - size - 10f, area.center.y - size * 0.5f, area.y + 10f];
        float[][] columns = [[middle], [middle - 56f, middle + 56f], [middle - 84f, middle - 28f, middle + 28f, middle + 84f]];
        for (int row = 1; row < rows.Length; row++)
        {
            for (int i = 0; i < columns[row].Length; i++)
            {
                // Each child takes parent i × parents / children. With four leaves over two
                // branches that is 0, 0, 1, 1; with two branches under one root, both take 0.
                float from = columns[row - 1][i * columns[row - 1].Length / columns[row].Length];
                float to = columns[row][i];
                // Connectors run up from the parent, across at the halfway height, then up into
                // the child.
                float bend = (rows[row - 1] + rows[row] + size) * 0.5f;
                Fill(new Rect(from - 1.5f, bend, 3f, rows[row - 1] - bend), Line);
                Fill(new Rect(Mathf.Min(from, to) - 1.5f, bend - 1.5f, Mathf.Abs(to - from) + 3f, 3f), Line);
                Fill(new Rect(to - 1.5f, rows[row] + size, 3f, bend - rows[row] - size), Line);
            }
        }
        for (int row = 0; row < rows.Length; row++)
        {
            foreach (float x in columns[row])
            {
                Rect node = new(x - size * 0.5f, rows[row], size, size);
                Fill(node, row == 0 ? Green : PanelFill);
                Frame(node, row == 0 ? Bright : Line, 2f);
            }
        }
    }

    private void DrawCosmetics()
    {
        // Centres the two cards: (1120 − 800 − 18) / 2 = 151.
        float left = (WindowWidth - CosmeticsWidth * 2 - CosmeticsGap) / 2;
        if (Card(new Rect(left, HomeTop, CosmeticsWidth, HomeCardHeight), "PAINT SHOP", paintShopImage))
        {
            page = ColorPage;
            Unfocus();
        }
        if (Card(new Rect(left + CosmeticsWidth + CosmeticsGap, HomeTop, CosmeticsWidth, HomeCardHeight), "ACCESSORIES", accessoriesImage))
        {
            page = AccessoryPage;
            Unfocus();
        }
    }

    /// <summary>
    /// Centres a 170×88 node in its grid cell. With four columns, for example, each cell is 267
    /// wide and column 1 centres at 26 + 1.5 × 267 = 426.5.
    /// </summary>
    private static Rect UpgradeNode(Upgrade upgrade)
    {
        float column = UpgradeArea.width / UpgradeRules.Columns;
        float row = UpgradeArea.height / UpgradeRules.Rows;
        return new Rect(UpgradeArea.x + (upgrade.Column + 0.5f) * column - UpgradeNodeWidth / 2,
            UpgradeArea.y + (upgrade.Row + 0.5f) * row - UpgradeNodeHeight / 2, UpgradeNodeWidth, UpgradeNodeHeight);
    }

    private void DrawUpgrades()
    {
        Fill(UpgradeArea, PanelFill);
        Frame(UpgradeArea, Line);
        Upgrade[] all = UpgradeRules.All;
        // An empty or invalid tree shows a placeholder and stops, before any credit or purchase
        // handling.
        if (all.Length == 0 || !UpgradeRules.Valid(all))
        {
            Text(new Rect(UpgradeArea.x, UpgradeArea.center.y - 40f, UpgradeArea.width, 40f), "NO UPGRADES AVAILABLE YET", pageTitle);
            Text(new Rect(UpgradeArea.x, UpgradeArea.center.y + 6f, UpgradeArea.width, 30f), "The Company is still drafting the upgrade tree. Check back soon.", small);
            return;
        }
        Func<int, int> level = UpgradeRules.Level;
        Color faded = new(Line.r, Line.g, Line.b, Line.a * CardTitleWhiten);
        foreach (Upgrade upgrade in all)
        {
            // Wires are drawn before the nodes so the nodes cover their ends. Links touching a
            // hidden upgrade and requirements not found in the list are skipped.
            foreach (int required in upgrade.Requires.Concat(upgrade.RequiresAny))
            {
                if (UpgradeRules.Hidden(upgrade.Id) || UpgradeRules.Hidden(required))
                {
                    continue;
                }
                Upgrade parent = UpgradeRules.Find(all, required);
                if (parent is null)
                {
                    continue;
                }
                Rect from = UpgradeNode(parent);
                Rect to = UpgradeNode(upgrade);
                // A wire fades when either end is locked.
                Color wire = UpgradeRules.State(all, upgrade, level) == UpgradeRules.Locked || UpgradeRules.State(all, parent, level) == UpgradeRules.Locked ? faded : Line;
                float bend = (from.center.y + to.center.y) * 0.5f;
                Fill(new Rect(from.center.x - 1.5f, Mathf.Min(from.center.y, bend), 3f, Mathf.Abs(bend - from.center.y)), wire);
                Fill(new Rect(Mathf.Min(from.center.x, to.center.x) - 1.5f, bend - 1.5f, Mathf.Abs(to.center.x - from.center.x) + 3f, 3f), wire);
                Fill(new Rect(to.center.x - 1.5f, Mathf.Min(to.center.y, bend), 3f, Mathf.Abs(to.center.y - bend)), wire);
            }
        }
        Text(new Rect(124f, 138f, 872f, 32f), "CREDITS  $" + Credits(), upgradeCredits);
        foreach (Upgrade upgrade in all)
        {
            foreach (int other in upgrade.Excludes)
            {
                // The other > id check labels each exclusive pair once. The label appears only
                // while neither is owned, both are visible, they share a row and BothSides is off.
                if (other <= upgrade.Id || UpgradeRules.BothSides || UpgradeRules.Hidden(upgrade.Id) || UpgradeRules.Hidden(other) ||
                    UpgradeRules.Level(upgrade.Id) != 0 || UpgradeRules.Level(other) != 0)
                {
                    continue;
                }
                Upgrade rival = UpgradeRules.Find(all, other);
                if (rival is null || rival.Row != upgrade.Row)
                {
                    continue;
                }
                Rect first = UpgradeNode(upgrade);
                Rect second = UpgradeNode(rival);
                float left = Mathf.Min(first.xMin, second.xMin);
                float right = Mathf.Max(first.xMax, second.xMax);
                Text(new Rect(left, Mathf.Min(first.y, second.y) - 38f, right - left, 32f), "CHOOSE ONE", upgradeChoice);
            }
        }
        Upgrade hovered = null;
        bool docked = DroneAppearance.CanCustomize(plugin);
        foreach (Upgrade upgrade in all)
        {
            if (UpgradeRules.Hidden(upgrade.Id))
            {
                continue;
            }
            Rect node = UpgradeNode(upgrade);
            int owned = level(upgrade.Id);
            int state = UpgradeRules.State(all, upgrade, level);
            bool complete = state == UpgradeRules.Maxed;
            // Buying needs a docked drone, no respec prompt and an unlockable upgrade. Locked and
            // waiting nodes are drawn faded through GUI.color, which is restored afterwards.
            bool buyable = docked && !respecAsk && UpgradeRules.Unlockable(upgrade, level);
            bool hover = node.Contains(Event.current.mousePosition);
            Color tint = GUI.color;
            if (state == UpgradeRules.Locked)
            {
                GUI.color = new Color(1f, 1f, 1f, CardTitleWhiten);
            }
            else if (state == UpgradeRules.Waiting)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.7f);
            }
            Fill(node, hover && buyable ? PanelHover : PanelFill);
            Frame(node, complete ? Bright : hover && buyable ? Green : Line, 2f);
            FitText(new Rect(node.x + 8f, node.y + 6f, node.width - 16f, 30f), upgrade.Name, upgradeName);
            Text(new Rect(node.x + 8f, node.y + 36f, node.width - 16f, 22f), UpgradeRules.LevelText(upgrade, owned), upgradeLine);
            Text(new Rect(node.x + 8f, node.y + 60f, node.width - 16f, 22f), UpgradeRules.PriceText(upgrade, state), upgradeLine);
            GUI.color = tint;
            if (hover && !respecAsk)
            {
                hovered = upgrade;
            }
            // Only one purchase may be in flight. Credits are checked here first, so a short
            // balance gives a message rather than a request.
            if (buyable && buyingUpgrade < 0 && GUI.Button(node, "", GUIStyle.none))
            {
                Click();
                if (Credits() < upgrade.Price)
                {
                    paintStatus = UpgradeRules.NeedCredits(upgrade.Price);
                }
                else
                {
                    // The level before buying is kept, so success is detected when the level rises
                    // above it, or the attempt ends after five seconds.
                    buyingUpgrade = upgrade.Id;
                    buyingFrom = owned;
                    buyUntil = Time.unscaledTime + 5f;
                    paintStatus = "Buying " + upgrade.Name + "...";
                    plugin.Submit(new Command { Op = 25, Item = (ulong)upgrade.Id });
                }
            }
        }
        // The tip is drawn after every node so no later node covers it.
        if (hovered is not null)
        {
            UpgradeTip(hovered, UpgradeNode(hovered), UpgradeRules.NowText(all, hovered, level));
        }
        // The prompt is dropped when the drone leaves the dock or nothing is owned, since either
        // makes respec impossible.
        bool bought = UpgradeRules.AnyBought(UpgradeRules.Levels);
        if (!docked || !bought)
        {
            respecAsk = false;
        }
        if (docked)
        {
            bool enabled = GUI.enabled;
            // RESPEC is disabled while anything is owned-free, already asked, mid-purchase, or
            // waiting for an earlier reset.
            GUI.enabled = enabled && bought && !respecAsk && buyingUpgrade < 0 && respecUntil <= 0f;
            if (Press(RespecButton, "RESPEC"))
            {
                respecAsk = true;
            }
            GUI.enabled = enabled;
        }
        // A reset counts as done once nothing is owned, and the status shows the refund recorded
        // at confirmation. Otherwise it ends after five seconds.
        if (respecUntil > 0f)
        {
            if (!bought)
            {
                paintStatus = UpgradeRules.RespecText(respecRefund);
                respecUntil = 0f;
            }
            else if (Time.unscaledTime > respecUntil)
            {
                paintStatus = "The upgrades were not reset.";
                respecUntil = 0f;
            }
        }
        if (respecAsk)
        {
            RespecPopup();
        }
        // An upgrade that disappears from the list ends the wait quietly.
        if (buyingUpgrade >= 0)
        {
            Upgrade buying = UpgradeRules.Find(all, buyingUpgrade);
            if (buying is null)
            {
                buyingUpgrade = -1;
            }
            else if (level(buying.Id) > buyingFrom)
            {
                paintStatus = UpgradeRules.BoughtText(buying, level(buying.Id));
                buyingUpgrade = -1;
            }
            else if (Time.unscaledTime > buyUntil)
            {
                paintStatus = "The upgrade was not bought.";
                buyingUpgrade = -1;
            }
        }
    }

    // Beside the node, on whichever side has room.
    private void UpgradeTip(Upgrade upgrade, Rect node, string now)
    {
        // The height is measured at screen scale and converted back to design units, so wrapping
        // matches what Text will draw.
        string summary = upgrade.Summary;
        float width = UpgradeTipWidth - TipPad * 2;
        GUIStyle style = upgradeTip;
        float summaryHeight = style.CalcHeight(new GUIContent(summary), width * uiScale) / uiScale;
        float nowHeight = style.CalcHeight(new GUIContent(now), width * uiScale) / uiScale;
        float height = 46f + summaryHeight + 10f + nowHeight;
        // Prefers the right side of the node and flips left when 320 units would pass the area's
        // edge.
        float x = node.xMax + 10f + UpgradeTipWidth <= UpgradeArea.xMax ? node.xMax + 10f : node.x - 10f - UpgradeTipWidth;
        // Centres the tip on the node, clamped 4 units inside the area vertically.
        float y = Mathf.Clamp(node.center.y - height * 0.5f, UpgradeArea.y + 4f, UpgradeArea.yMax - 4f - height);
        Rect box = new(x, y, UpgradeTipWidth, height);
        Fill(box, Backdrop);
        Frame(box, Green, 2f);
        Text(new Rect(box.x + TipPad, box.y + TipPad - 2f, width, 24f), upgrade.Name, tipName);
        Text(new Rect(box.x + TipPad, box.y + TipPad + 26f, width, summaryHeight + 4f), summary, style);
        Text(new Rect(box.x + TipPad, box.y + TipPad + 36f + summaryHeight, width, nowHeight + 4f), now, style);
    }

    private void RespecPopup()
    {
        // Dims the whole tree behind the dialog. The refund shown is computed from the current
        // levels each frame.
        Fill(UpgradeArea, new Color(0f, 0f, 0f, 0.6f));
        Fill(RespecBox, Backdrop);
        Frame(RespecBox, Alert, 2f);
        int refund = UpgradeRules.Refund(UpgradeRules.Levels);
        Text(new Rect(RespecBox.x + 24f, RespecBox.y + 18f, RespecBox.width - 48f, 80f), "Are you sure you want to respec all upgrades? It refunds only 75% of the price", upgradeTip);
        Text(new Rect(RespecBox.x + 24f, RespecBox.y + 98f, RespecBox.width - 48f, 30f), "REFUND  $" + refund, upgradeCredits);
        if (Press(new Rect(RespecBox.x + 60f, RespecBox.yMax - 56f, 160f, 36f), "YES"))
        {
            respecAsk = false;
            // The refund is recorded at confirmation so the success message can report it after
            // the levels reset.
            respecRefund = refund;
            respecUntil = Time.unscaledTime + 5f;
            paintStatus = "Resetting upgrades...";
            plugin.Submit(new Command { Op = 27 });
        }
        if (Press(new Rect(RespecBox.xMax - 220f, RespecBox.yMax - 56f, 160f, 36f), "NO"))
        {
            respecAsk = false;
        }
    }

    /// <summary>
    /// Rounds up. For example, 7 presets over 2 columns make 4 rows.
    /// </summary>
    private static int PresetRowCount => (PresetRules.All.Length + PresetColumns - 1) / PresetColumns;

    /// <summary>
    /// How many rows the grid can scroll. With 4 rows and 2 visible, that is 2; it is zero when
    /// everything fits.
    /// </summary>
    private static int PresetScrollMax => Mathf.Max(0, PresetRowCount - PresetRows);

    /// <summary>
    /// The bar matches the grid height: 2 × 240 + 12 = 492 units.
    /// </summary>
    private static Rect PresetBar => new(PresetBarX, PresetTop, PresetBarWidth, PresetRows * PresetHeight + PresetGap);

    private static Rect PresetArea => new(PresetLeft, PresetTop, PresetBarX + PresetBarWidth - PresetLeft, PresetBar.height);

    private void DrawPresets(bool docked)
    {
        // Scrolling is handled before drawing, so this frame already shows the new rows.
        PresetScrolling();
        int tipMode = -1;
        Rect tipIcon = default;
        // Draws only the visible cards. At scroll 1 that is indexes 2 to 5, clipped to the preset
        // count.
        for (int i = presetScroll * PresetColumns; i < Mathf.Min(PresetRules.All.Length, (presetScroll + PresetRows) * PresetColumns); i++)
        {
            // Presets are shown with disabled modules removed, so a card never offers something
            // the player cannot fit.
            PresetRules.Preset preset = PresetRules.WithoutDisabled(PresetRules.All[i]);
            int column = i % PresetColumns;
            int row = i / PresetColumns - presetScroll;
            Rect card = new(PresetLeft + column * (PresetWidth + PresetGap), PresetTop + row * (PresetHeight + PresetGap), PresetWidth, PresetHeight);
            bool chosen = PresetRules.Matches(preset, draftBody, draftChassis, draftModules, draftBattery);
            bool spendable = BombRules.Spendable(preset.Modules, plugin.BombSpent);
            bool charged = !ModuleRules.SwapsBattery(preset.Battery, plugin.Appearance.Battery) || DroneAppearance.FullyCharged(plugin);
            bool usable = ModuleRules.Valid(preset.Modules) && spendable && charged;
            // A card reacts only when docked, with no save pending, and when its modules are
            // valid, its self destruct unspent and its battery swap charged.
            bool hover = docked && !pending && usable && card.Contains(Event.current.mousePosition);
            Fill(card, hover ? PanelHover : PanelFill);
            Frame(card, chosen || hover ? Green : Line, CardEdge);
            FitText(new Rect(card.x + 16f, card.y + 12f, card.width - 32f - 80f, 40f), preset.Name, presetName);
            Rect body = new(card.xMax - 90f, card.y + 16f, 32f, 32f);
            Rect chassis = new(card.xMax - 50f, card.y + 16f, 32f, 32f);
            Fill(body, DroneAppearance.Color(preset.Body, true));
            Frame(body, Line);
            Fill(chassis, DroneAppearance.Color(preset.Chassis, false));
            Frame(chassis, Line);
            FitText(new Rect(card.x + 16f, card.y + 58f, card.width - 32f - (chosen ? 104 : 0), 28f), "BATTERY: " + BatteryRules.Name(preset.Battery), presetBattery);
            if (chosen)
            {
                Text(new Rect(card.xMax - 116f, card.y + 60f, 100f, 24f), "SELECTED", rowStatus);
            }
            int[] modes = Enumerable.Range(0, Names.Length).Where(mode => ModuleRules.Has(preset.Modules, mode)).ToArray();
            if (modes.Length == 0)
            {
                Text(new Rect(card.x + 16f, card.y + 96f, card.width - 32f, 48f), "NO MODULES", presetModules);
            }
            for (int m = 0; m < modes.Length; m++)
            {
                Rect icon = new(card.x + 16f + m * (PresetIcon + PresetIconGap), card.y + 96f, PresetIcon, PresetIcon);
                DroneHud.DrawModuleBadge(icon, modes[m]);
                if (icon.Contains(Event.current.mousePosition))
                {
                    tipMode = modes[m];
                    tipIcon = icon;
                    Frame(icon, Bright);
                }
            }
            float top = card.y + 96f + PresetIcon + PresetIconGap;
            Rect summary = new(card.x + 16f, top, card.width - 32f, card.yMax - top - 10f);
            // An unusable card replaces its summary with the reason, checking the spent self
            // destruct before charging.
            string line = usable ? preset.Summary : !spendable ? "Self destruct used this mission. Back after the ship leaves." : "Swaps the battery: charge it fully first.";
            Text(summary, line, usable ? FitWrapped(presetSummary, ref fitSummary, line, summary) : small);
            // GUI.enabled is set per card so the chosen or unusable card ignores clicks, and it is
            // reset after each card.
            GUI.enabled = docked && !pending && usable && !chosen;
            if (GUI.Button(card, "", GUIStyle.none))
            {
                Click();
                // A preset replaces paint, modules and battery but keeps the accessory draft.
                draftBody = preset.Body;
                draftChassis = preset.Chassis;
                draftModules = preset.Modules;
                draftBattery = preset.Battery;
                paintStatus = preset.Name + " preset selected. Apply to save.";
            }
            GUI.enabled = true;
        }
        DrawPresetBar();
        if (tipMode >= 0)
        {
            ModuleTip(tipMode, tipIcon);
        }
    }

    // The wheel scrolls one row at a time; the bar can be dragged.
    private void PresetScrolling()
    {
        // The wheel moves one row per event whatever its delta. A press on the bar jumps there and
        // starts a drag.
        Event current = Event.current;
        Rect bar = PresetBar;
        if (current.type == EventType.ScrollWheel && PresetArea.Contains(current.mousePosition))
        {
            presetScroll = Mathf.Clamp(presetScroll + (current.delta.y > 0f ? 1 : -1), 0, PresetScrollMax);
            current.Use();
        }
        else if (current.type == EventType.MouseDown && current.button == 0 && bar.Contains(current.mousePosition))
        {
            presetDrag = true;
            DragPresetBar(current.mousePosition.y);
            current.Use();
        }
        else if (current.type == EventType.MouseDrag && presetDrag)
        {
            DragPresetBar(current.mousePosition.y);
            current.Use();
        }
        else if (current.rawType == EventType.MouseUp)
        {
            presetDrag = false;
        }
        // Clamps again in case the preset count shrank since the last frame.
        presetScroll = Mathf.Clamp(presetScroll, 0, PresetScrollMax);
    }

    /// <summary>
    /// The thumb is half the bar when 4 rows show 2, that is 246 units. Centring the thumb on the
    /// mouse maps the remaining 246 units onto scroll 0 to PresetScrollMax.
    /// </summary>
    private void DragPresetBar(float mouseY)
    {
        Rect bar = PresetBar;
        float thumb = bar.height * PresetRows / PresetRowCount;
        float along = Mathf.Clamp01((mouseY - bar.y - thumb * 0.5f) / Mathf.Max(1f, bar.height - thumb));
        presetScroll = Mathf.RoundToInt(along * PresetScrollMax);
    }

    private void DrawPresetBar()
    {
        Rect bar = PresetBar;
        bool lit = presetDrag || bar.Contains(Event.current.mousePosition);
        Fill(bar, Backdrop);
        Frame(bar, lit ? Green : Line);
        // With nothing to scroll no thumb is drawn, which also avoids dividing by a zero scroll
        // maximum.
        if (PresetScrollMax == 0)
        {
            return;
        }
        float thumb = bar.height * PresetRows / PresetRowCount;
        // The thumb moves in whole rows. At scroll 1 of 2 it sits halfway down the free space.
        float top = bar.y + (bar.height - thumb) * presetScroll / PresetScrollMax;
        Fill(new Rect(bar.x + 3f, top + 3f, bar.width - 6f, thumb - 6f), lit ? Bright : Green);
    }

    /// <summary>
    /// Places a module description box under the badge, or above it when there is no room before
    /// the bar's bottom. Its x is clamped between the grid's left edge and x 720.
    /// </summary>
    private void ModuleTip(int mode, Rect icon)
    {
        string description = ModuleRules.Description(mode);
        float textHeight = tipText.CalcHeight(new GUIContent(description), TipWidth - TipPad * 2);
        float height = 42f + textHeight;
        float right = 720f;
        float x = Mathf.Clamp(icon.x, PresetLeft, right - TipWidth);
        float bottom = PresetBar.yMax;
        float y = icon.yMax + 6f + height <= bottom ? icon.yMax + 6f : icon.y - 6f - height;
        Rect box = new(x, y, TipWidth, height);
        Fill(box, Backdrop);
        Frame(box, Green, 2f);
        Text(new Rect(box.x + TipPad, box.y + TipPad - 2f, box.width - TipPad * 2, 24f), Names[mode], tipName);
        Text(new Rect(box.x + TipPad, box.y + TipPad + 22f, box.width - TipPad * 2, textHeight + 4f), description, tipText);
    }

    private void LockedWorkshop(Rect r, bool docked)
    {
        // Mirrors a card's layout but is not clickable as a whole. Only the unlock button acts,
        // and the picture is drawn at 18% opacity.
        Fill(r, PanelFill);
        Frame(r, Line, CardEdge);
        GlowText(new Rect(r.x + 20f, r.y + 12f, r.width - 40f, 60f), "WORKSHOP", cardTitle);
        Color tint = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, 0.18f);
        if (workshopImage)
        {
            GUI.DrawTexture(new Rect(r.x + 20f, r.y + 76f, r.width - 40f, 292f), workshopImage, ScaleMode.ScaleToFit, true);
        }
        GUI.color = tint;
        Text(new Rect(r.x + 20f, r.y + 200f, r.width - 40f, 40f), "LOCKED", dockWarning);
        Rect note = new(r.x + 20f, r.y + 374f, r.width - 40f, 46f);
        string locked = "Presets only until the Workshop is unlocked.";
        Text(note, locked, FitWrapped(presetSummary, ref fitLocked, locked, note));
        int price = WorkshopRules.Price;
        // Disabled away from the dock and while an unlock is pending, so repeated clicks do not
        // resubmit.
        GUI.enabled = docked && !unlocking;
        if (Press(new Rect(r.x + 20f, r.y + 424f, r.width - 40f, 44f), "UNLOCK  //  " + WorkshopRules.PriceText(price)))
        {
            // Checks for a drone and enough credits before submitting, each with its own status
            // message.
            DroneState drone = plugin.Fleet.Values.OrderBy(s => s.Id).FirstOrDefault();
            if (drone is null)
            {
                paintStatus = "Drone unavailable.";
            }
            else if (Credits() < price)
            {
                paintStatus = WorkshopRules.NeedCredits(price);
            }
            else
            {
                unlocking = true;
                unlockUntil = Time.unscaledTime + 5f;
                paintStatus = "Unlocking the Workshop...";
                plugin.Submit(new Command { Op = 19, Drone = drone.Id });
            }
        }
        GUI.enabled = true;
        // Five seconds without the Workshop opening ends the wait.
        if (unlocking && Time.unscaledTime > unlockUntil)
        {
            unlocking = false;
            paintStatus = "The Workshop was not unlocked.";
        }
    }

    /// <summary>
    /// Draws a hoverable card with its glowing title and optional picture, and returns true on
    /// click after playing the click sound.
    /// </summary>
    private bool Card(Rect r, string title, Texture2D image)
    {
        bool hover = r.Contains(Event.current.mousePosition);
        Fill(r, hover ? PanelHover : PanelFill);
        Frame(r, hover ? Green : Line, CardEdge);
        GlowText(new Rect(r.x + 20f, r.y + 12f, r.width - 40f, 60f), hover ? "> " + title : title, cardTitle);
        if (image)
        {
            GUI.DrawTexture(new Rect(r.x + 20f, r.y + 76f, r.width - 40f, 292f), image, ScaleMode.ScaleToFit, true);
        }
        if (!GUI.Button(r, "", GUIStyle.none))
        {
            return false;
        }
        Click();
        return true;
    }

    private void DrawModules(bool docked)
    {
        // Mounts and the battery field are drawn before the picker so the dropdown lies on top of
        // them.
        Fill(Stage, PanelFill);
        Frame(Stage, Line);
        DrawPreview(docked, StageImage, Stage.x + 10f, Stage.y + 6f,
            ModuleRules.Count(draftModules) + "/" + ModuleRules.Capacity + " MODULES INSTALLED", bayCount, Rect.zero);
        for (int mount = 0; mount < ModuleRules.MountOrder.Length; mount++)
        {
            DrawMount(mount);
        }
        DrawBattery();
        if (openSlot < 0)
        {
            Label(MountX[0], MountY[BatterySlot] + SlotHeight + 12f, 216f, "CLICK A MOUNT TO CHANGE IT", small);
        }
        DrawPicker(docked);
        Event current = Event.current;
        // A press outside both the dropdown and every field closes the picker. Presses on a field
        // are left to that field's own toggle.
        if (openSlot >= 0 && current.type == EventType.MouseDown && !dropRect.Contains(current.mousePosition) && !OnSlotButton(current.mousePosition))
        {
            openSlot = -1;
        }
    }

    /// <summary>
    /// Hit-tests all six fields, including the battery.
    /// </summary>
    private static bool OnSlotButton(Vector2 mouse)
    {
        for (int slot = 0; slot <= BatterySlot; slot++)
        {
            if (new Rect(MountX[slot], MountY[slot], SlotWidth, SlotHeight).Contains(mouse))
            {
                return true;
            }
        }
        return false;
    }

    private void DrawBattery() => DrawField(BatterySlot, "BATTERY", BatteryRules.Name(draftBattery));

    /// <summary>
    /// Shows the module installed on this mount, or NONE with an empty icon frame when installed is
    /// negative.
    /// </summary>
    private void DrawMount(int mount)
    {
        int installed = ModuleRules.Installed(draftModules, ModuleRules.MountOrder[mount]);
        DrawField(mount, ModuleRules.MountOrder[mount], installed < 0 ? "NONE" : Names[installed], installed);
    }

    // A module of -2 draws no icon, -1 an empty icon frame.
    private void DrawField(int slot, string title, string chosen, int module = -2)
    {
        // Open fields get a 3-unit border. A field focused from the preview keeps a green frame
        // even without hover.
        Rect field = new(MountX[slot], MountY[slot], SlotWidth, SlotHeight);
        bool open = openSlot == slot;
        bool hover = field.Contains(Event.current.mousePosition);
        if (hover)
        {
            buttonHover = slot;
        }
        else if (buttonHover == slot)
        {
            buttonHover = -1;
        }
        Fill(field, open || hover ? PanelHover : Backdrop);
        Frame(field, open || hover || focusedSlot == slot ? Green : Line, open ? 3 : 1);
        float left = 6f;
        if (module > -2)
        {
            Rect icon = new(field.x + SlotIconInset, field.y + (field.height - SlotIcon) * 0.5f, SlotIcon, SlotIcon);
            if (module >= 0)
            {
                DroneHud.DrawModuleBadge(icon, module);
            }
            else
            {
                Frame(icon, Line);
            }
            left = SlotIconInset + SlotIcon + 6f;
        }
        FitText(new Rect(field.x + left, field.y + 6f, field.width - left - 6f, 24f), title, mountTitle);
        FitText(new Rect(field.x + left, field.y + 26f, field.width - left - 6f, 30f), chosen, slotName);
        if (!GUI.Button(field, "", button))
        {
            return;
        }
        Click();
        // Clicking a field toggles its picker, so a second click on the same field closes it.
        OpenSlot(slot, true);
    }

    private void OpenSlot(int slot, bool toggle)
    {
        // Picking the open slot with toggle closes it; otherwise the slot opens. Focus runs either
        // way, so the preview turns toward the slot.
        bool same = openSlot == slot;
        openSlot = same && toggle ? -1 : slot;
        if (!same)
        {
            List<Choice> options = Options(slot);
            int rows = VisibleRows(options.Count);
            // Scrolls so the selected option is the last visible row. For example, 10 options, 6
            // rows and selection 8 give scroll 3, showing options 3 to 8.
            dropScroll = Mathf.Clamp(options.FindIndex(o => o.Selected) - rows + 1, 0, options.Count - rows);
        }
        Focus(slot);
    }

    // The slot under the cursor, or the nearest hidden mount spot within reach.
    private int PointedSlot(Rect image, Vector2 mouse)
    {
        // Converts the mouse to 0..1 picture coordinates. v is flipped because GUI y grows
        // downward and the preview's grows upward.
        if (!image.Contains(mouse))
        {
            return -1;
        }
        float u = (mouse.x - image.x) / image.width;
        float v = 1f - (mouse.y - image.y) / image.height;
        int slot = preview.SlotAt(u, v);
        if (slot >= 0)
        {
            return slot;
        }
        // When no shown part is under the cursor, the nearest hidden mount spot within 70 units
        // wins, so hidden mounts stay clickable.
        float nearest = SpotReach;
        for (int i = 0; i <= BatterySlot; i++)
        {
            if (preview.Shows(i) || !preview.Spot(i, out float x, out float y))
            {
                continue;
            }
            float distance = Vector2.Distance(mouse, new Vector2(image.x + x * image.width, image.y + (1f - y) * image.height));
            if (distance < nearest)
            {
                nearest = distance;
                slot = i;
            }
        }
        return slot;
    }

    /// <summary>
    /// At least one row and at most 6, so the dropdown never holds more than the space allows.
    /// </summary>
    private static int VisibleRows(int count) =>
        Mathf.Max(1, Mathf.Min(count, Mathf.FloorToInt((RowsBottom - RowsTop) / RowHeight)));

    private static string Describe(int slot, int value) =>
        slot != BatterySlot ? ModuleRules.Description(value) : BatteryRules.Description(value);

    private List<Choice> Options(int slot)
    {
        List<Choice> options = [];
        // Every battery is listed. One that would swap away from the current battery is
        // unselectable until fully charged, and CHARGING is not shown on the draft battery itself.
        if (slot == BatterySlot)
        {
            bool charged = DroneAppearance.FullyCharged(plugin);
            for (int battery = 0; battery < BatteryRules.Count; battery++)
            {
                bool locked = ModuleRules.SwapsBattery(battery, plugin.Appearance.Battery) && !charged;
                options.Add(new Choice(battery, BatteryRules.Name(battery), locked && battery != draftBattery ? "CHARGING" : "", !locked, battery == draftBattery));
            }
            return options;
        }
        string mount = ModuleRules.MountOrder[slot];
        int installed = ModuleRules.Installed(draftModules, mount);
        // Mode −1 is the NONE entry. Modules of other mounts and disabled modules are skipped.
        for (int mode = -1; mode < Names.Length; mode++)
        {
            if (mode >= 0 && (ModuleRules.MountName(mode) != mount || !ModuleRules.Enabled(mode)))
            {
                continue;
            }
            bool selected = mode == installed;
            // A spent self destruct stays selectable only as the currently installed choice.
            bool used = mode == SelfDestruct && plugin.BombSpent && !selected;
            bool allowed = ModuleRules.CanChoose(draftModules, mount, mode) && !used;
            // Status follows the priority selected, then USED, then BAYS FULL when ModuleRules
            // refuses.
            options.Add(new Choice(mode, mode < 0 ? "NONE" : Names[mode], selected ? "" : used ? "USED" : !allowed ? "BAYS FULL" : "", allowed, selected));
        }
        return options;
    }

    private void Pick(int slot, int value)
    {
        // Changes only the draft and the status. ApplyColors must still be pressed.
        if (slot == BatterySlot)
        {
            draftBattery = value;
            paintStatus = "Unapplied battery change.";
            return;
        }
        draftModules = ModuleRules.Choose(draftModules, ModuleRules.MountOrder[slot], value);
        paintStatus = "Unapplied module changes.";
    }

    // The open slot's choices, beside its field, with a description below.
    private void DrawPicker(bool docked)
    {
        // Forces GUI.enabled on and clears dropRect first, so a closed picker leaves no stale
        // area.
        GUI.enabled = true;
        dropRect = Rect.zero;
        if (openSlot < 0)
        {
            return;
        }
        List<Choice> options = Options(openSlot);
        int rows = VisibleRows(options.Count);
        bool scrolls = rows < options.Count;
        float height = 8f + rows * RowHeight + 8f + DropBlurb;
        // The dropdown lines up with its field but is pushed up to end 8 units above the stage.
        // With 6 rows it is 408 tall, so its top is at most 645 − 8 − 408 = 229.
        dropRect = new Rect(DropLeft, Mathf.Min(MountY[openSlot], Stage.yMax - 8f - height), DropWidth, height);
        Rect drop = dropRect;
        float lineStart = MountX[openSlot] + SlotWidth;
        // A green connector joins the field's right edge to the dropdown.
        Fill(new Rect(lineStart, MountY[openSlot] + SlotHeight / 2 - 1f, DropLeft - lineStart, 3f), Green);
        Fill(drop, PanelFill);
        Frame(drop, Green, 2f);
        Rect list = new(drop.x + 8f, drop.y + 8f, drop.width - 16f - (scrolls ? 8 : 0), rows * RowHeight);
        Event current = Event.current;
        // Clamped each frame, since the number of options may change while open.
        dropScroll = Mathf.Clamp(dropScroll, 0, options.Count - rows);
        if (current.type == EventType.ScrollWheel && list.Contains(current.mousePosition))
        {
            dropScroll = Mathf.Clamp(dropScroll + (current.delta.y > 0f ? 1 : -1), 0, options.Count - rows);
            current.Use();
        }
        Vector2 mouse = current.mousePosition;
        // The description shows the selected option unless the cursor points at a row, which then
        // wins.
        int described = options.FindIndex(o => o.Selected);
        for (int i = 0; i < rows && dropScroll + i < options.Count; i++)
        {
            Choice option = options[dropScroll + i];
            Rect row = new(list.x, list.y + i * RowHeight, list.width, SlotIcon);
            // A row is clickable only when docked, with nothing pending, allowed and not already
            // selected.
            bool live = docked && !pending && option.Allowed && !option.Selected;
            bool hover = live && row.Contains(mouse);
            if (row.Contains(mouse))
            {
                described = dropScroll + i;
            }
            Fill(row, hover ? Green : Backdrop);
            Frame(row, option.Selected ? Green : Line, option.Selected ? 2 : 1);
            // pickName and pickStatus are shared across rows, so each row sets its colours and
            // resets them afterwards.
            pickName.normal.textColor = hover ? Ink : live || option.Selected ? Green : Dim;
            float statusWidth = option.Status.Length > 0 ? 96 : 0;
            float left = 8f;
            if (openSlot != BatterySlot)
            {
                if (option.Value >= 0 && option.Value < Names.Length)
                {
                    DroneHud.DrawModuleBadge(new Rect(row.x + PickIconInset, row.y + (row.height - PickIcon) * 0.5f, PickIcon, PickIcon), option.Value);
                }
                left = PickIconInset + PickIcon + 8f;
            }
            FitText(new Rect(row.x + left, row.y, row.width - left - 8f - statusWidth, row.height), (option.Selected ? "> " : "") + option.Name, pickName);
            pickName.normal.textColor = Green;
            pickStatus.normal.textColor = hover ? Ink : Dim;
            if (statusWidth > 0f)
            {
                FitText(new Rect(row.xMax - 8f - statusWidth, row.y, statusWidth, row.height), option.Status, pickStatus);
            }
            pickStatus.normal.textColor = Dim;
            // Picking closes the picker and returns at once, so the rest of the rows are not drawn
            // from the old option list.
            if (live && GUI.Button(row, "", button))
            {
                Click();
                int slot = openSlot;
                Pick(slot, option.Value);
                Focus(slot);
                openSlot = -1;
                return;
            }
        }
        // A small scrollbar beside the rows whose green part covers the visible share. For
        // example, 6 of 12 fills half its length.
        if (rows < options.Count)
        {
            Fill(new Rect(list.xMax + 3f, list.y, 3f, list.height), Line);
            float share = (float)rows / options.Count;
            float offset = (float)dropScroll / options.Count;
            Fill(new Rect(list.xMax + 3f, list.y + offset * list.height, 3f, share * list.height), Green);
        }
        Fill(new Rect(drop.x + 10f, list.yMax + 6f, drop.width - 20f, 1f), Line);
        if (described >= 0)
        {
            Rect area = new(drop.x + 12f, list.yMax + 12f, drop.width - 24f, drop.yMax - 8f - list.yMax - 12f);
            string line = Describe(openSlot, options[described].Value);
            Text(area, line, FitBlurb(line, area));
        }
    }

    private GUIStyle FitBlurb(string value, Rect area) => FitWrapped(fieldBlurb, ref fitBlurb, value, area);

    // A copy of the style, shrunk down to half size until the wrapped text fits the area.
    private GUIStyle FitWrapped(GUIStyle source, ref GUIStyle copy, string value, Rect area)
    {
        // The copy is rebuilt when the source font changes, and sizes are refitted for a new
        // scale.
        if (copy is null || copy.font != source.font)
        {
            copy = new GUIStyle(source);
            fittedSizes.Clear();
        }
        if (uiScale != fittedScale)
        {
            fittedSizes.Clear();
            fittedScale = uiScale;
        }
        string key = source.fontSize + "|" + area.width + "|" + area.height + "|" + value;
        if (!fittedSizes.TryGetValue(key, out int size))
        {
            size = source.fontSize;
            // Shrinks at most to half the design size, never below 8. For example, 32 stops at 16
            // even if the text still overflows.
            int floor = Mathf.Max(8, size / 2);
            GUIContent content = new(value);
            copy.fontSize = size;
            while (size > floor && copy.CalcHeight(content, area.width * uiScale) > area.height * uiScale)
            {
                copy.fontSize = --size;
            }
            fittedSizes[key] = size;
        }
        copy.fontSize = size;
        return copy;
    }

    private void Focus(int slot)
    {
        // Records the focused mount for its field frame and turns the preview toward it.
        focusedSlot = slot;
        preview.Focus(slot);
    }

    private void Unfocus()
    {
        // Clears every slot selection and the preview highlight and focus, so a new page starts
        // without leftovers.
        focusedSlot = openSlot = hoverSlot = buttonHover = -1;
        preview.Highlight(-1);
        preview.Unfocus();
    }

    private void DrawColors(bool docked)
    {
        // Paint controls are disabled away from the dock or while a save is pending. The right
        // frame holds the preview that Draw adds.
        Frame(new Rect(PresetLeft, PresetTop, 694f, HomeCardHeight), Line);
        Frame(new Rect(738f, PresetTop, 356f, HomeCardHeight), Line);
        Label(44f, 163f, 290f, "PAINT");
        GUI.enabled = docked && !pending;
        ColorControls(194f, "BODY", ref draftBody, true);
        Fill(new Rect(26f, 392f, 694f, 2f), Green);
        ColorControls(416f, "CHASSIS", ref draftChassis, false);
        // Swaps resolved colours rather than raw drafts, so a factory value lands on the other
        // part as a concrete colour.
        if (Press(new Rect(44f, 585f, 120f, 33f), "SWAP"))
        {
            uint body = PaintRules.Resolve(draftBody, true);
            draftBody = PaintRules.Resolve(draftChassis, false);
            draftChassis = body;
            pending = false;
            paintStatus = "Colors swapped. Apply to save.";
        }
        if (Press(new Rect(176f, 585f, 120f, 33f), "FACTORY"))
        {
            draftBody = draftChassis = FactoryPaint;
            pending = false;
            paintStatus = "Factory colors selected. Apply to save.";
        }
    }

    // One accessory per card, two columns of three.
    private void DrawAccessories(bool docked)
    {
        Frame(new Rect(PresetLeft, PresetTop, 694f, HomeCardHeight), Line);
        Frame(new Rect(738f, PresetTop, 356f, HomeCardHeight), Line);
        Label(44f, 163f, 290f, "PICK ONE");
        // Cards fill two columns row by row. For example, slot 3 is column 1, row 1.
        for (int slot = 0; slot < AccessoryRules.Count; slot++)
        {
            int column = slot % 2;
            int row = slot / 2;
            Rect card = new(AccessoryLeft + column * (AccessoryWidth + AccessoryGap), AccessoryTop + row * (AccessoryHeight + AccessoryRowGap), AccessoryWidth, AccessoryHeight);
            bool chosen = draftAccessory == slot;
            bool hover = docked && !pending && card.Contains(Event.current.mousePosition);
            Fill(card, hover ? PanelHover : PanelFill);
            Frame(card, chosen || hover ? Green : Line, CardEdge);
            FitText(new Rect(card.x + 14f, card.y + 10f, card.width - 28f - (chosen ? 96 : 0), 36f), AccessoryRules.Name(slot), presetName);
            if (chosen)
            {
                Text(new Rect(card.xMax - 106f, card.y + 18f, 92f, 24f), "SELECTED", rowStatus);
            }
            Rect blurb = new(card.x + 14f, card.y + 54f, card.width - 28f, card.height - 62f);
            string line = AccessoryRules.Blurb(slot);
            Text(blurb, line, FitWrapped(presetSummary, ref fitSummary, line, blurb));
            GUI.enabled = docked && !pending && !chosen;
            if (GUI.Button(card, "", GUIStyle.none))
            {
                Click();
                draftAccessory = slot;
                // Choosing AccessoryRules.None reads as "No accessory" in the status.
                paintStatus = (slot == AccessoryRules.None ? "No accessory" : AccessoryRules.Name(slot)) + " selected. Apply to save.";
            }
            GUI.enabled = true;
        }
    }

    /// <summary>
    /// Draws the preview picture with its caption and handles the mouse on it. An apply rect of
    /// zero width means no APPLY button, as on the workshop stage.
    /// </summary>
    private void DrawPreview(bool docked, Rect image, float captionX, float captionY, string caption, GUIStyle style, Rect apply)
    {
        GUI.enabled = true;
        Label(captionX, captionY, CosmeticsWidth, caption, style);
        Fill(image, new Color(0.05f, 0.1f, 0.062f));
        Event point = Event.current;
        bool editing = page == ModulePage;
        // Slot hover applies only on the workshop page and stops once a press has become a drag.
        hoverSlot = editing && (!turning || !dragged) ? PointedSlot(image, point.mousePosition) : -1;
        // A press inside the picture starts a possible rotation and consumes the event, so nothing
        // underneath reacts.
        if (point.type == EventType.MouseDown && image.Contains(point.mousePosition))
        {
            turning = true;
            dragged = false;
            pressAt = point.mousePosition;
            point.Use();
        }
        else if (point.type == EventType.MouseDrag && turning)
        {
            // Rotation starts only after the mouse moves more than 4 units, so a small wobble
            // still counts as a click. It also clears the focused slot.
            if (dragged || Vector2.Distance(point.mousePosition, pressAt) > ClickSlop)
            {
                dragged = true;
                preview.Turn(point.delta);
                focusedSlot = -1;
            }
            point.Use();
        }
        else if (point.type == EventType.MouseUp)
        {
            // A release without dragging opens the pointed slot's picker. Releasing on empty
            // picture closes the picker on the workshop page.
            if (turning && !dragged && hoverSlot >= 0)
            {
                Click();
                OpenSlot(hoverSlot, false);
            }
            else if (turning && !dragged && editing)
            {
                openSlot = -1;
            }
            turning = false;
        }
        // The slot whose picker is open is not highlighted again.
        int emphasized = editing ? hoverSlot >= 0 ? hoverSlot : buttonHover : -1;
        preview.Highlight(emphasized == openSlot ? -1 : emphasized);
        if (preview.Picture)
        {
            GUI.DrawTexture(image, preview.Picture);
        }
        TvGlass(image);
        Frame(image, Green, PreviewFrame);
        // A hidden mount being emphasised gets a red square at its spot, since the model shows
        // nothing there.
        if (emphasized >= 0 && emphasized != openSlot && !preview.Shows(emphasized) && preview.Spot(emphasized, out float sx, out float sy))
        {
            Frame(new Rect(image.x + sx * image.width - PickIcon / 2, image.y + (1 - sy) * image.height - PickIcon / 2, PickIcon, PickIcon), Alert, 3f);
        }
        Label(image.xMax - 110f, image.yMax - 26f, 110f, "DRAG TO ROTATE", small);
        if (preview.Failed)
        {
            Text(image, "PREVIEW UNAVAILABLE", dockWarning);
        }
        DroneAppearance saved = plugin.Appearance;
        // Any difference from the saved appearance, including the accessory, marks the preview NOT
        // APPLIED.
        if (saved.Body != draftBody || saved.Chassis != draftChassis || saved.Modules != draftModules ||
            saved.Battery != draftBattery || saved.Accessory != draftAccessory)
        {
            if (editing)
            {
                Text(new Rect(image.x, image.y + 6f, image.width, 34f), "NOT APPLIED", bigNotice);
            }
            else
            {
                Label(image.x + 8f, image.y + 6f, TipWidth, "NOT APPLIED", notice);
            }
        }
        GUI.enabled = docked && !pending;
        if (apply.width > 0 && Press(apply, "APPLY"))
        {
            ApplyColors();
        }
        GUI.enabled = true;
    }

    /// <summary>
    /// Draws the whole window for this GUI pass. It sets the scale and origin each frame, draws the
    /// header and status, runs the current page, then the footer and overlay.
    /// </summary>
    internal void Draw()
    {
        if (!Active)
        {
            return;
        }
        using HudTheme.StylizedScope stylization = HudTheme.Stylized();
        Styles();
        // Reapplied while open, so a font change takes effect immediately.
        Font plain = HudTheme.PlainFont;
        if (plain && fieldBlurb.font != plain)
        {
            fieldBlurb.font = presetSummary.font = slotName.font = pickName.font = paintText.font =
                paintTitle.font = presetBattery.font = tipName.font = tipText.font = upgradeName.font =
                upgradeLine.font = upgradeCredits.font = upgradeTip.font = upgradeChoice.font = plain;
        }
        bool docked = DroneAppearance.CanCustomize(plugin);
        bool charged = DroneAppearance.FullyCharged(plugin);
        // Pages that take paintable and those that take docked get the same value.
        bool paintable = docked;
        Matrix4x4 saved = GUI.matrix;
        Color savedColor = GUI.color;
        int savedDepth = GUI.depth;
        bool savedEnabled = GUI.enabled;
        // Matrix, colour, depth and enabled state are put back in finally, including after the
        // early returns from closing or piloting.
        try
        {
            GUI.depth = -100;
            GUI.enabled = true;
            GUI.color = Color.white;
            GUI.matrix = Matrix4x4.identity;
            Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.72f));
            // The largest scale at which the design fits. On 1920×1080, for example, it is
            // min(1.714, 1.463) = 1.463, and then DockUIRules.Scale applies the window-size
            // setting.
            float fit = Mathf.Min(Screen.width / WindowWidth, Screen.height / WindowHeight);
            uiScale = DockUIRules.Scale(fit, plugin.ManagementWindowSize);
            uiOrigin = new Vector2(Mathf.Round((Screen.width - WindowWidth * uiScale) * 0.5f), Mathf.Round((Screen.height - WindowHeight * uiScale) * 0.5f));
            FitStyles();
            // Everything after this draws in design units. Text and the overlays switch back to
            // screen pixels themselves.
            GUI.matrix = Matrix4x4.TRS(uiOrigin, Quaternion.identity, Vector3.one * uiScale);
            Fill(new Rect(0, 0, WindowWidth, WindowHeight), Backdrop);
            Frame(new Rect(0, 0, WindowWidth, WindowHeight), Green, WindowEdge);
            Frame(new Rect(7f, 7f, 1106f, 724f), Line, 2f);
            // The cursor blinks with a 1.06 s period, shown for the first half.
            string cursor = Mathf.Repeat(Time.unscaledTime, 1.06f) < 0.53f ? "_" : " ";
            Label(26f, 20f, 760f, "> UTILITY DRONE MANAGEMENT" + cursor, heading);
            Label(27f, 55f, 660f, "COMPANY EQUIPMENT DIVISION   /   DOCK CONSOLE 01", small);
            Text(new Rect(780f, 22f, 192f, 38f), "[ESC] CLOSE", hint);
            if (Press(new Rect(983f, 22f, 110f, 38f), "CLOSE", closeText, Green, false))
            {
                Dismiss();
                return;
            }
            Fill(new Rect(26f, 92f, 1068f, 1f), Line);
            // Banners start at x 26 on Home and at 124 elsewhere, leaving room for BACK. BACK
            // recomputes this after navigating.
            float content = page == Home ? 26f : 124f;
            if (page != Home && Press(new Rect(26f, 102f, 88f, 32f), "BACK"))
            {
                page = ParentPage(page);
                turning = false;
                content = page == Home ? 26f : 124f;
                Unfocus();
            }
            // The docked warning takes priority. The charging banner shows only on the workshop
            // and presets pages, where battery swaps happen.
            if (!docked)
            {
                Rect state = new(content, 100f, 1094f - content, 36f);
                Fill(state, new Color(0.14f, 0.025f, 0.015f));
                Frame(state, Alert);
                Text(state, "DRONE MUST BE DOCKED TO CUSTOMIZE", dockWarning);
            }
            else if (page != Home && page != ColorPage && page != AccessoryPage && page != CosmeticsPage && page != UpgradePage && !charged)
            {
                Rect state = new(content, 100f, 1094f - content, 36f);
                Fill(state, new Color(0.13f, 0.08f, 0.01f));
                Frame(state, Amber);
                DroneState fuel = plugin.Fleet.Values.OrderBy(s => s.Id).FirstOrDefault();
                Text(state, $"CHARGING {Rules.BatteryPercent(fuel?.Charge ?? 0f)}%  //  BATTERY SWAP UNLOCKS AT FULL CHARGE", chargeWarning);
            }
            else if (page == Home)
            {
                Text(new Rect(0f, 100f, WindowWidth, 36f), "CONFIGURATION WORKSPACE", workspace);
            }
            else if (page == ModulePage)
            {
                Text(new Rect(124f, 94f, 872f, 48f), "WORKSHOP", workshopTitle);
            }
            else
            {
                Text(new Rect(124f, 100f, 872f, 36f), page == ColorPage ? "PAINT SHOP" : page == AccessoryPage ? "ACCESSORIES" : page == CosmeticsPage ? "COSMETICS" : page == UpgradePage ? "UPGRADES" : "PRESETS", pageTitle);
            }
            // A locked Workshop cannot stay open.
            if (page == ModulePage && !plugin.Appearance.WorkshopOpen)
            {
                page = Home;
                turning = false;
                Unfocus();
            }
            // Leaving the upgrades page cancels any open respec prompt.
            if (page != UpgradePage)
            {
                respecAsk = false;
            }
            if (page == Home)
            {
                DrawHome(docked);
            }
            else if (page == ModulePage)
            {
                DrawModules(paintable);
            }
            else if (page == CosmeticsPage)
            {
                DrawCosmetics();
            }
            else if (page == UpgradePage)
            {
                DrawUpgrades();
            }
            else if (page == AccessoryPage)
            {
                DrawAccessories(docked);
                DrawPreview(docked, new Rect(760f, DroneTop, DroneSize, DroneSize), 760f, 158f, "PREVIEW", null, new Rect(760f, 504f, DroneSize, 28f));
            }
            else if (page == ColorPage)
            {
                DrawColors(docked);
                DrawPreview(docked, new Rect(760f, DroneTop, DroneSize, DroneSize), 760f, 158f, "PREVIEW", null, new Rect(760f, 504f, DroneSize, 28f));
            }
            else
            {
                DrawPresets(paintable);
                DrawPreview(paintable, new Rect(760f, DroneTop, DroneSize, DroneSize), 760f, 158f, "PREVIEW", null, new Rect(760f, 504f, DroneSize, 28f));
            }
            GUI.enabled = true;
            Fill(new Rect(26f, 653f, 1068f, 1f), Line);
            // A pilot refusal replaces the status line until it expires. Away from the dock a
            // fixed message replaces paintStatus.
            if (Time.unscaledTime < pilotNoticeUntil)
            {
                Text(new Rect(27f, 657f, 390f, 50f), pilotNotice, pilotRefusal);
            }
            else
            {
                Text(new Rect(27f, 660f, 390f, 42f), docked ? paintStatus : "DRONE AWAY // Dock the drone to customize.", status);
            }
            DroneState drone = plugin.Fleet.Values.OrderBy(s => s.Id).FirstOrDefault();
            // Recall is enabled only for an undocked drone that is not already returning, after
            // the cooldown.
            GUI.enabled = drone is not null && !drone.Docked && !drone.Returning && Time.unscaledTime >= nextRecall;
            string dispatch = drone is null ? "DRONE UNAVAILABLE" : drone.Docked ? "DRONE DOCKED" :
                drone.Returning ? "RETURNING..." : "RECALL DRONE";
            if (Press(new Rect(902f, 667f, 192f, 30f), dispatch))
            {
                RecallDrone();
            }
            Rect pilotFrame = new(430f, 660f, 260f, 44f);
            // On the workshop page the centre button is APPLY. Elsewhere it handles the pilot
            // tablet.
            if (page == ModulePage)
            {
                GUI.enabled = paintable && !pending;
                if (Press(pilotFrame, "APPLY", pilotText, Green))
                {
                    ApplyColors();
                }
            }
            else
            {
                GUI.enabled = true;
                // While the player holds the tablet, the button returns it. Otherwise it offers
                // piloting, pulsing to draw attention.
                if (PilotTabletItem.HeldBy(player))
                {
                    if (Press(pilotFrame, "RETURN TABLET", pilotText, PilotBlue))
                    {
                        ReturnTablet();
                        return;
                    }
                }
                else if (Press(pilotFrame, drone is null ? "NO DRONE" : drone.Pilot != ulong.MaxValue ? "DRONE IN USE" : "PILOT DRONE", pilotText, PilotBlue, true, DockUIRules.Pulse(Time.unscaledTime, PilotPulseSeconds)))
                {
                    // Piloting may close the window, so drawing stops here. The button text
                    // already reflects a missing drone or a drone in use.
                    PilotDrone();
                    return;
                }
            }
            GUI.enabled = true;
            Text(new Rect(0f, 708f, WindowWidth, 22f), "v0.8.5", version);
            Scanlines();
        }
        finally
        {
            // Restores the GUI state captured before the try block, whatever path drawing took.
            GUI.matrix = saved;
            GUI.color = savedColor;
            GUI.depth = savedDepth;
            GUI.enabled = savedEnabled;
        }
    }

    // A label style at its design size; rescaled with the window.
    private GUIStyle NewStyle(int size, Color color, FontStyle weight = FontStyle.Normal)
    {
        // The theme font forces normal weight, so bold requests apply only to the fallback font.
        // Each style is registered for scaling and its design size is kept for the smear check.
        GUIStyle style = new(GUI.skin.label)
        {
            font = font ? font : GUI.skin.label.font,
            fontSize = size,
            fontStyle = terminalFont ? FontStyle.Normal : weight,
            wordWrap = false
        };
        style.normal.textColor = color;
        sizedStyles.Add((style, size));
        designSizes[style] = size;
        return style;
    }

    internal static Texture2D SolidTexture(Color c)
    {
        // A 1×1 texture of one colour, hidden from saving, used as a slider background.
        Texture2D result = new(1, 1) { hideFlags = HideFlags.HideAndDontSave };
        result.SetPixel(0, 0, c);
        result.Apply();
        return result;
    }

    /// <summary>
    /// One picker row: the value passed to Pick, its label, an optional status tag, whether it can
    /// be chosen, and whether it is the current draft.
    /// </summary>
    private readonly struct Choice
    {
        internal readonly int Value;
        internal readonly string Name;
        internal readonly string Status;
        internal readonly bool Allowed;
        internal readonly bool Selected;

        internal Choice(int value, string name, string status, bool allowed, bool selected)
        {
            Value = value;
            Name = name;
            Status = status;
            Allowed = allowed;
            Selected = selected;
        }
    }
}

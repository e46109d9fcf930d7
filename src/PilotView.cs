/*
 * Runs the local player's drone-piloting session: it takes input, shows a second camera's picture
 * full screen and draws the drone HUD over it. Control is requested from the host with an
 * Op.Connect command, sent either by a terminal command or by the station path. Tick opens the
 * view once the shared fleet lists the local player as a drone's pilot. After that Tick turns keys
 * and mouse into Command submissions, LateTick places the drone camera and refreshes prompts, and
 * Draw paints the RenderTexture and the HUD through IMGUI. Start saves the terminal, HUD, cursor,
 * audio-listener and body-renderer state it changes, and Stop puts them back and clears the
 * fields. The drone field holding ulong.MaxValue is the single marker of "not piloting".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace UtilityDrone {
/// <summary>
/// One instance serves the local player; every field describes the single session open at a time,
/// or the pending station request that leads to one.
/// </summary>
internal sealed class PilotView {
    private readonly Plugin plugin;
    private readonly DroneTargetIndicators targetIndicators = new DroneTargetIndicators();
    /// <summary>
    /// True while the player's own listeners are enabled, false while the drone camera's listener
    /// is; only HearFrom and Stop write it.
    /// </summary>
    private bool hearingBody;
    /// <summary>
    /// Unscaled time of the last listening swap; Draw passes the time since then to DroneHud.
    /// </summary>
    private float listenSwapped;
    private AudioListener droneEar;
    /// <summary>
    /// Control name to bound key. Press, Down and KeyLabel index it directly, so they may only be
    /// given one of the names bound in the constructor.
    /// </summary>
    private readonly Dictionary<string, ConfigEntry<Key>> keys =
        new Dictionary<string, ConfigEntry<Key>>();
    private readonly ConfigEntry<float> sensitivity;
    private readonly ConfigEntry<float> screenEffect;
    private readonly ConfigEntry<int> useButton;
    private readonly ConfigEntry<int> scanButton;
    private Terminal terminal;
    /// <summary>
    /// fromStation marks a session opened from the charging station rather than the terminal; such
    /// sessions keep no Terminal and keep the player frozen by HoldPlayer.
    /// </summary>
    private bool fromStation;
    /// <summary>
    /// Set while a station request waits for the host to assign the drone; stationRequested stamps
    /// when it began, for the timeout in Tick.
    /// </summary>
    private bool stationPending;
    private float stationRequested;
    /// <summary>
    /// Starts far in the past so JustLeftStation reads false until a station session actually ends.
    /// </summary>
    private float stationLeft = -100f;
    private PlayerControllerB player;
    private GameObject mount;
    private Camera camera;
    private RenderTexture texture;
    private GameObject promptCanvas;
    private TextMeshProUGUI doorPrompt;
    private DroneScanner scanner;
    private AudioListener[] listeners = Array.Empty<AudioListener>();
    /// <summary>
    /// Per canvas group: the group, its original alpha, interactable and blocksRaycasts, and
    /// whether this class added the component and must destroy it on restore.
    /// </summary>
    private ValueTuple<CanvasGroup, float, bool, bool, bool>[] nativeHudGroups =
        Array.Empty<ValueTuple<CanvasGroup, float, bool, bool, bool>>();
    private bool canvasEnabled;
    private bool interactable;
    private bool readOnly;
    /// <summary>
    /// ulong.MaxValue means no drone; the same sentinel marks "none" for Pilot, LockDoor, Hacking
    /// and Reviving on DroneState.
    /// </summary>
    private ulong drone = ulong.MaxValue;
    private GameObject selected;
    private CursorLockMode cursorLock;
    private bool cursorVisible;
    /// <summary>
    /// The drone's token at Start; Tick ends the session as soon as the fleet entry carries a
    /// different token.
    /// </summary>
    private uint token;
    /// <summary>
    /// Copy of the drone's Epoch; when the state's Epoch moves on, Tick reloads yaw and pitch from
    /// the drone instead of keeping the local aim.
    /// </summary>
    private uint viewEpoch;
    /// <summary>
    /// Unscaled time before which the next regular Input command is held back, giving about 30
    /// sends a second.
    /// </summary>
    private float nextInput;
    private float yaw;
    private float pitch;
    /// <summary>
    /// The selected module index; negative values select the passive-module hints in Draw.
    /// </summary>
    private int mode;
    private bool lamp = true;
    private bool stopping;
    private string toast = "";
    private float toastStarted = -100f;
    private float lastFeedback = -100f;
    private GUIStyle style;
    private GUIStyle centreStyle;
    private readonly RadarOverlay radar = new RadarOverlay();
    private float recallHeld;
    private float kamikazeHeld;
    private bool kamikazeSent;
    private bool recallSent;
    private Vector3 lastView;
    /// <summary>
    /// -1 tells Tilt there is no earlier position yet, so the first frame of a session uses zero
    /// velocity.
    /// </summary>
    private int lastViewFrame = -1;
    private float tiltRoll;
    private float tiltPitch;
    /// <summary>
    /// Unscaled time the boot animation began, or -1 when the session did not start on the station.
    /// </summary>
    private float bootStarted = -1f;
    private float noAmmoClicked = -10f;
    private float bumped = -10f;
    private float bumpStrength;
    private Vector3 bumpShake;
    private float moduleActive;
    /// <summary>
    /// int.MinValue never equals a real mode, so Draw treats the first mode after Start or Stop as
    /// newly reached and shows the module window.
    /// </summary>
    private int shownMode = int.MinValue;
    private float flashed = -10f;
    private string flashText = "";
    private GUIStyle flashStyle;
    private bool typing;
    private string pingText = "";
    private float pingYaw;
    private float pingPitch;
    private int pingColor;
    /// <summary>
    /// Frame number the ping prompt closed; -10 keeps HoldsEscape and the exit check clear before
    /// any prompt has been used.
    /// </summary>
    private int typingEnded = -10;
    private GUIStyle typingStyle;
    private GUIStyle typingHint;
    private Light nightLight;
    private bool nightVision;
    private bool fogOff;
    /// <summary>
    /// Set once the camera's original fog and volumetrics settings have been read, so later SetFog
    /// calls never overwrite them with the night-vision values.
    /// </summary>
    private bool fogSaved;
    private bool savedCustom;
    private bool savedMaskFog;
    private bool savedMaskVolumetrics;
    private bool savedFog;
    private bool savedVolumetrics;
    private float nextDoorPrompt;
    private float nextModdedDoor;
    private string moddedDoorPrompt = "";
    /// <summary>
    /// Each body model with its shadow mode before ShowOwnBody changed it; selfHidden does the same
    /// for renderers that were hidden.
    /// </summary>
    private readonly List<ValueTuple<SkinnedMeshRenderer, ShadowCastingMode>> bodyModes =
        new List<ValueTuple<SkinnedMeshRenderer, ShadowCastingMode>>();
    private readonly List<ValueTuple<Renderer, bool>> selfHidden = new List<ValueTuple<Renderer, bool>>();
    /// <summary>
    /// The drone whose link static is drawn, with the time the link began; Link sets both.
    /// </summary>
    private ulong linkDrone = ulong.MaxValue;
    private float linkAt = -100f;
    private PlayerControllerB shownSelf;
    /// <summary>
    /// PlayerControllerB fields set to true by HoldPlayer through reflection; a name that no longer
    /// exists is skipped.
    /// </summary>
    private static readonly string[] HoldFlags =
        new string[] { "inSpecialInteractAnimation", "disableMoveInput", "disableLookInput" };
    /// <summary>
    /// The value each held flag had the first time HoldPlayer touched it; repeated holds never
    /// replace it, and ReleasePlayer writes it back and clears the map.
    /// </summary>
    private readonly Dictionary<string, bool> heldFlags = new Dictionary<string, bool>();

    /// <summary>
    /// Binds every setting and saves the file once, so the retired entries removed below and any
    /// newly added defaults are written in a single pass.
    /// </summary>
    internal PilotView(Plugin owner, ConfigFile config) {
        plugin = owner;
        // The retired module cycle key and the loading payload keys are dropped from the config.
        var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
            ?.GetValue(config) as IDictionary<ConfigDefinition, string>;
        // Each retired key is removed both as a bound entry and as an orphan, so config.Save no
        // longer writes it back.
        foreach (var retired in new[] { "CycleModule", "Unload", "OpenCargo" }) {
            var definition = new ConfigDefinition("Controls", retired);
            config.Remove(definition);
            orphans?.Remove(definition);
        }
        // Every control is bound in the Controls section with its default key. The description is
        // chosen by name, and names without a special text get "Drone <name> key.".
        foreach (var item in new[] {
            new ValueTuple<string, Key>("Listen", Key.T),
            new ValueTuple<string, Key>("Recall", Key.G),
            new ValueTuple<string, Key>("Radar", Key.X),
            new ValueTuple<string, Key>("RadarSwitch", Key.C),
            new ValueTuple<string, Key>("Forward", Key.W),
            new ValueTuple<string, Key>("Backward", Key.S),
            new ValueTuple<string, Key>("Left", Key.A),
            new ValueTuple<string, Key>("Right", Key.D),
            new ValueTuple<string, Key>("Ascend", Key.Space),
            new ValueTuple<string, Key>("Descend", Key.LeftCtrl),
            new ValueTuple<string, Key>("Interact", Key.E),
            new ValueTuple<string, Key>("Headlight", Key.F),
            new ValueTuple<string, Key>("Unstuck", Key.M),
            new ValueTuple<string, Key>("Kamikaze", Key.Q),
            new ValueTuple<string, Key>("Exit", Key.Escape)}) {
            keys[item.Item1] = config.Bind("Controls", item.Item1, item.Item2,
                item.Item1 == "Recall"
                    ? string.Format("Hold for {0:0} second to send the drone back to its charging station.",
                        Rules.RecallHoldSeconds) :
                item.Item1 == "Radar"
                    ? "Show or hide the ship's radar monitor in the corner of the drone view." :
                item.Item1 == "RadarSwitch"
                    ? "While the radar monitor is shown, switch it to the next crewmate, like the monitor's switch camera button." :
                item.Item1 == "Listen"
                    ? "Switch what you hear while flying: the drone's surroundings, or your own back on the ship." :
                item.Item1 == "Kamikaze"
                    ? string.Format("Hold for {0:0} seconds to blow up the drone. Needs the Kamikaze upgrade.", UpgradeRules.KamikazeHoldSeconds) :
                item.Item1 == "Unstuck"
                    ? string.Format("Move a drone stuck in a door or ceiling to the nearest open space in the same area. Once every {0:0} seconds.", UnstuckRules.Cooldown) :
                    "Drone " + item.Item1 + " key.");
        }
        // Multiplies the raw mouse delta into degrees of yaw and pitch each frame; BepInEx keeps
        // the value within 0.02 to 0.5.
        sensitivity = config.Bind("Controls", "MouseSensitivity", 0.12f,
            new ConfigDescription("Drone camera sensitivity.", new AcceptableValueRange<float>(0.02f, 0.5f)));
        // 0, 1 or 2 select the left, right or middle button in the Use property.
        useButton = config.Bind("Controls", "UseMouseButton", 0,
            new ConfigDescription("0 = left, 1 = right, 2 = middle.",
                new AcceptableValueRange<int>(0, 2)));
        // Read each frame by DroneScreen.Draw, and again for the fade during boot.
        screenEffect = config.Bind("Display", "ScreenEffect", ScreenRules.DefaultStrength,
            new ConfigDescription("Strength of the drone camera's monitor static and scanlines. " +
                "0 turns it off, 1 is light and 2 is twice as strong as 1.",
                new AcceptableValueRange<float>(0f, ScreenRules.MaxStrength)));
        // These two settings are stored on HudTheme's static fields, where the HUD drawing code
        // reads them.
        HudTheme.StyleSetting = config.Bind("Display", "HudStyle", HudStyle.Stylized,
            "Look of the drone's HUD, for you only. Stylized is the drone OS look in the game's" +
            " terminal font; Simplistic is the cleaner, simpler look in plain white text.");
        HudTheme.ScaleSetting = config.Bind("Display", "HudScale", HudThemeRules.DefaultScale,
            new ConfigDescription("Size of the drone's HUD, for you only. 1 is normal, 0.5 is half" +
                " size and 2 is double.", new AcceptableValueRange<float>(HudThemeRules.MinScale, HudThemeRules.MaxScale)));
        // Defaults to the right button; the ScanButton property resolves a clash with the module
        // button through Rules.ScanButton.
        scanButton = config.Bind("Controls", "ScanMouseButton", 1,
            new ConfigDescription("Scan: 0 = left, 1 = right, 2 = middle. If this matches the module " +
                "button, scan uses middle mouse (or right if the module uses middle).",
                new AcceptableValueRange<int>(0, 2)));
        // Writes the file now, so removed keys disappear and new defaults appear even if nothing
        // else saves the config.
        config.Save();
    }

    // The configured mouse button used for module use.
    private ButtonControl Use => Mouse.current == null ? null
        : useButton.Value == 1 ? Mouse.current.rightButton
        : useButton.Value == 2 ? Mouse.current.middleButton : Mouse.current.leftButton;

    /// <summary>Which button scans after accounting for the module button.</summary>
    private int ScanButton { get { return Rules.ScanButton(useButton.Value, scanButton.Value); } }

    /// <summary>The physical button for the current scan setting.</summary>
    private ButtonControl Scan => Mouse.current == null ? null
        : ScanButton == 1 ? Mouse.current.rightButton
        : ScanButton == 2 ? Mouse.current.middleButton : Mouse.current.leftButton;

    // Active only while the local player is piloting a drone.
    internal bool Active { get { return drone != ulong.MaxValue; } }

    /// <summary>
    /// Both JustLeftStation and this property are read outside the class to tell station sessions
    /// apart from terminal ones.
    /// </summary>
    internal bool FromStationActive { get { return Active && fromStation; } }
    /// <summary>
    /// Example: if Stop ended a station session at 10.0, this is true at 10.2 and false from 10.25
    /// on.
    /// </summary>
    internal bool JustLeftStation => Time.unscaledTime - stationLeft < 0.25f;

    // True while the ping prompt is open, and for one frame after it closes.
    internal bool HoldsEscape { get { return Active && (typing || Time.frameCount - typingEnded <= 1); } }

    // The drone the local player is piloting.
    internal ulong Drone { get { return drone; } }

    // The zap key is the held use.
    internal bool ZapHeld { get { return Active && mode == 0 && Use != null && Use.isPressed; } }

    // The drone's own camera while one is being piloted, otherwise the local player's.
    internal Camera RenderCamera {
        // The drone camera is used only while a session is active; otherwise the local player's
        // gameplay camera is returned, or null with no local player.
        get { return Active ? camera : (plugin.Local == null ? null : plugin.Local.gameplayCamera); }
    }

    // True while the use button is held.
    internal bool UseHeld { get { return Use == null ? false : Use.isPressed; } }

    /// <summary>Show a prompt. Same words twice in a short while just extend the first one,
    /// so fast repeated actions don't stack up notifications.</summary>
    internal void Feedback(string text) {
        // Texts that Rules.Flash picks go to the short red line from DrawFlash, skip the repeat
        // check and do not touch the toast.
        if (Rules.Flash(text)) {
            flashText = text;
            flashed = Time.unscaledTime;
            return;
        }
        // A repeat of the current toast within 8 seconds of the last accepted one returns without
        // restarting any timer. Example: "X" at 5 s is shown, "X" at 9 s is dropped, and "X" at 14
        // s starts again.
        if (text == toast && Time.unscaledTime - lastFeedback < 8f) {
            return;
        }
        toast = text;
        toastStarted = lastFeedback = Time.unscaledTime;
    }

    // While this drone is piloted locally, render it with the local view direction.
    internal void LocalLook(ulong id, ref float renderYaw, ref float renderPitch) {
        // Other drones, and every drone while no session is active, keep the values the caller
        // passed in.
        if (Active && drone == id) {
            renderYaw = yaw;
            renderPitch = pitch;
        }
    }

    // Pressed exactly once, not while held.
    private bool Press(string name) {
        // An unbound key (Key.None) or a missing keyboard reads as not pressed, rather than
        // indexing the keyboard with None.
        return Keyboard.current != null && keys[name].Value != Key.None &&
            Keyboard.current[keys[name].Value].wasPressedThisFrame;
    }
    // True while the named key is held.
    private bool Down(string name) {
        return Keyboard.current != null && keys[name].Value != Key.None &&
            Keyboard.current[keys[name].Value].isPressed;
    }

    /// <summary>
    /// Runs once per frame. It keeps a pending station hold alive, opens the view when the host has
    /// assigned a drone, ends the session on any mismatch, then handles input and sends commands.
    /// The order matters: ping typing returns before any other key is read, and Exit is checked
    /// before the module and movement keys.
    /// </summary>
    internal void Tick() {
        // The first fleet entry piloted by the local id. The MaxValue test keeps an unpiloted
        // drone from matching when LocalId itself holds the sentinel.
        var mine = plugin.Fleet.Values.FirstOrDefault(s => s.Pilot == plugin.LocalId &&
            s.Pilot != ulong.MaxValue);
        // HoldPlayer only records each flag's original value on the first call, so calling it
        // every frame just sets the flags back to true.
        if (!Active && stationPending && plugin.Local != null && !plugin.Local.isPlayerDead) {
            // Keep reasserting the hold while the host hands over the drone.
            HoldPlayer(plugin.Local);
        }
        // The request is dropped only after Rules.StationPilotWait seconds with no assigned drone,
        // or with the local player missing or dead. Once a drone is assigned this branch no longer
        // fires.
        if (!Active && stationPending && (mine == null ||
            plugin.Local == null || plugin.Local.isPlayerDead) &&
            Time.unscaledTime - stationRequested > Rules.StationPilotWait) {
            EndStationRequest();
        }
        // The host lists the local player as pilot but no view is open yet.
        if (!Active && mine != null) {
            // Only open the view while the player is actually at the terminal.
            if (plugin.Local == null || plugin.Local.isPlayerDead || !plugin.Local.inTerminalMenu) {
                plugin.Submit(new Command { Op = (int)Op.Release, Drone = mine.Id, Token = mine.Token });
                return;
            }
            try {
                // Start reads fromStation to decide whether a Terminal is required, so it must be
                // set before the call.
                fromStation = stationPending;
                stationPending = false;
                Start(mine);
            } catch (Exception e) {
                plugin.Report("Drone camera failed", e);
                // When Start threw after setting drone, Stop undoes the partly built view; when
                // drone was never set, Stop returns at once.
                Stop(true);
                Plugin.Tip("Unable to open drone camera.");
            }
            // Start can return without setting drone, when the player or the terminal UI is
            // missing, or it can throw.
            if (!Active) {
                if (fromStation) {
                    // stationPending is set again only so that EndStationRequest, which ignores
                    // calls with nothing pending, releases the player hold.
                    stationPending = true;
                    EndStationRequest();
                }
                fromStation = false;
                plugin.Submit(new Command { Op = (int)Op.Release, Drone = mine.Id, Token = mine.Token });
            }
        }
        if (!Active) {
            return;
        }
        // Any of these ends the session and releases the drone: a different piloted drone or
        // token, a dead player or one who left the terminal, or a terminal session whose Terminal
        // was destroyed.
        if (mine == null || mine.Id != drone || mine.Token != token ||
            player == null || player.isPlayerDead || !player.inTerminalMenu ||
            (!fromStation && terminal == null)) {
            Stop(true);
            return;
        }
        if (fromStation) {
            HoldPlayer(player);
        }
        // While the ping prompt is open, TickTyping owns all input and returns to the caller here,
        // so no movement, module or exit keys are read.
        if (typing) {
            // Typing a ping keeps the module window on screen.
            moduleActive = Time.unscaledTime;
            TickTyping(mine);
            return;
        }
        // The exit key closes the view; from the station Tab does too.
        if ((Press("Exit") || (fromStation && Keyboard.current?.tabKey.wasPressedThisFrame == true)) &&
            Time.frameCount - typingEnded > 1) {
            if (fromStation) {
                TabletClosed();
            }
            Stop(true);
            return;
        }
        // Puts mode back onto a module that is valid for the installed set before anything reads
        // it.
        mode = ModuleRules.Select(plugin.Appearance.Modules, mode);
        // A local copy of the mode before the wheel is read, used below to tell that the wheel
        // changed the module this frame.
        int shownMode = mode;
        if (mine.Epoch != viewEpoch) {
            viewEpoch = mine.Epoch;
            yaw = mine.Yaw;
            pitch = mine.Pitch;
        }
        // While the drone rests on its station, the aim follows the drone's own yaw and pitch and
        // mouse movement is ignored.
        bool held = mine.Deployed && !mine.Returning && plugin.OnStation(mine.Position);
        if (held) {
            // While the drone sits on its station the view follows the drone.
            yaw = mine.Yaw;
            pitch = mine.Pitch;
        }
        if (Mouse.current != null) {
            Vector2 m = Mouse.current.delta.ReadValue();
            if (!held) {
                yaw += m.x * sensitivity.Value;
                // Pitch stays within -70 to 70 degrees. Yaw grows without limit and is wrapped
                // only when sent, so 370 goes out as 10.
                pitch = Mathf.Clamp(pitch - m.y * sensitivity.Value, -70f, 70f);
            }
            // Mouse wheel steps through the drone's equipped modules.
            float wheel = Mouse.current.scroll.ReadValue().y;
            // Wheel values of magnitude 1 or less are ignored; any larger value moves exactly one
            // module per frame, whatever its size.
            if (Mathf.Abs(wheel) > 1f) {
                mode = wheel > 0
                    ? ModuleRules.Next(plugin.Appearance.Modules, mode)
                    : ModuleRules.Previous(plugin.Appearance.Modules, mode);
            }
        }
        if (Press("Headlight")) {
            lamp = !lamp;
        }
        if (Press("Radar")) {
            radar.Toggle();
        }
        if (Press("Listen")) {
            SwapEars();
        }
        if (Press("RadarSwitch")) {
            radar.Switch();
        }
        if (Press("Unstuck")) {
            // The server decides whether enough time has passed; the key is just a request.
            plugin.Submit(new Command { Op = (int)Op.Unstuck, Drone = mine.Id });
        }
        // Hold Recall for a second to send the drone home.
        if (Down("Recall") && Rules.CanHoldRecall(mine.Busy)) {
            if (!recallSent) {
                recallHeld += Time.unscaledDeltaTime;
                if (recallHeld >= Rules.RecallHoldSeconds) {
                    recallSent = true;
                    plugin.Submit(new Command { Op = (int)Op.Return, Drone = mine.Id });
                }
            }
        } else {
            recallHeld = 0f;
            recallSent = false;
        }
        // Self-destruct is held on its own key and needs the upgrade.
        if (UpgradeRules.Level(UpgradeRules.Kamikaze) > 0 && Down("Kamikaze")) {
            kamikazeHeld += Time.unscaledDeltaTime;
            if (!kamikazeSent && kamikazeHeld >= UpgradeRules.KamikazeHoldSeconds) {
                kamikazeSent = true;
                plugin.Submit(new Command { Op = (int)Op.Kamikaze, Drone = mine.Id });
            }
        } else {
            kamikazeHeld = 0f;
            kamikazeSent = false;
        }
        ButtonControl scan = Scan;
        // LateTick runs first so the camera sits at this frame's pose when the scan starts. The
        // scanner is built once per session on the current camera, and a failure is reported while
        // piloting carries on.
        if (scan != null && scan.wasPressedThisFrame && camera) {
            try {
                LateTick();
                if (scanner == null) {
                    scanner = new DroneScanner(plugin, camera);
                }
                scanner.Ping();
            } catch (Exception e) {
                plugin.Report("Drone scan failed", e);
                Plugin.Tip("Unable to start scanner.");
            }
        }
        // Op.Input is the regular stream; Interact overrides it, and a module click below
        // overrides both, so a click wins when both happen in one frame.
        Op op = Op.Input;
        if (Press("Interact")) {
            op = Op.Interact;
        }
        ButtonControl use = Use;
        // Refreshing moduleActive keeps the module window shown while the module changed this
        // frame, the use button is pressed or held, or the drone is busy.
        if (mode != shownMode || ((use != null && (use.wasPressedThisFrame || use.isPressed)) ||
            mine.Busy)) {
            moduleActive = Time.unscaledTime;
        }
            if (use != null && use.wasPressedThisFrame) {
                // Ping uses the same button that fires every other module, so the click opens the
                // colour-and-label prompt instead of firing.
                if (mode == ModuleRules.PingMode) {
                    BeginTyping(mine);
                } else {
                    op = Op.Rotate;
                }
                // A click with no shells left and no reload running shows the empty-gun cue.
                if (mode == ShotgunRules.Mode && mine.Shells <= 0 && plugin.ShotgunReloadRemaining(mine) <= 0f) {
                    noAmmoClicked = Time.unscaledTime;
                }
            }
        // Runs every frame, so a local shock stops as soon as the zap button is released, the
        // module changes or the session stops being active.
        if (!ZapHeld) {
            plugin.EndLocalShock(drone);
        }
        // Input is sent at a fixed rate, or at once when something changed.
        if (Time.unscaledTime >= nextInput || op != Op.Input ||
            (use != null && use.wasReleasedThisFrame) || mode != shownMode) {
            nextInput = Time.unscaledTime + 1f / 30f;
            // Each axis is the difference of two opposite keys, so holding both gives 0. Fire is
            // true only while the use button is held and the selected module is installed.
            plugin.Submit(new Command {
                Op = (int)op, Drone = drone, Token = token,
                Yaw = Mathf.Repeat(yaw, 360f), Pitch = pitch,
                X = (Down("Right") ? 1 : 0) - (Down("Left") ? 1 : 0),
                Z = (Down("Forward") ? 1 : 0) - (Down("Backward") ? 1 : 0),
                Y = (Down("Ascend") ? 1 : 0) - (Down("Descend") ? 1 : 0),
                Mode = mode,
                Fire = ModuleRules.Has(plugin.Appearance.Modules, mode) &&
                    use != null && use.isPressed,
                Lamp = lamp,
                Boost = Keyboard.current?.leftShiftKey.isPressed == true,
            });
        }
    }

    /// <summary>
    /// Opens the ping prompt. It is refused with a toast when PingRules.CanUse says the drone
    /// cannot ping, and is only reached from Tick on a use click in ping mode.
    /// </summary>
    private void BeginTyping(DroneState state) {
        if (PingRules.CanUse(plugin.Appearance.Modules, state.Deployed, state.Returning, state.Busy,
            state.Charge) == false) {
            Feedback("The pinger can't place a ping right now.");
            return;
        }
        typing = true;
        pingText = "";
        // Fix the aim now, so the ping lands where it was called.
        pingYaw = yaw;
        pingPitch = pitch;
        // Start on a colour this drone doesn't already have up.
        pingColor = PingRules.FirstFree(c => plugin.PingActive(drone, c), pingColor);
        if (Keyboard.current != null) {
            // Text arrives through the keyboard's onTextInput event; EndTyping removes the same
            // handler, so the prompt must be closed through EndTyping.
            Keyboard.current.onTextInput += TypeCharacter;
        }
    }
    private void EndTyping() {
        // The guard makes repeat calls harmless; Stop calls this on every session end, typing or
        // not.
        if (typing == false) {
            return;
        }
        typing = false;
        // Recorded so HoldsEscape and the exit check can ignore the Escape press of this frame and
        // the next one.
        typingEnded = Time.frameCount;
        if (Keyboard.current != null) {
            Keyboard.current.onTextInput -= TypeCharacter;
        }
    }
    private void TypeCharacter(char c) {
        // Characters that PingRules.Typable rejects, and any beyond PingRules.MaxLength, are
        // dropped; backspace arrives as a key press and is handled in TickTyping.
        if (typing && PingRules.Typable(c) && pingText.Length < PingRules.MaxLength) {
            pingText += c;
        }
    }

    /// <summary>
    /// Exactly one of these branches runs each frame: an unusable ping closes the prompt silently,
    /// then Escape, then send, then backspace. The click that opened the prompt was read by Tick on
    /// an earlier frame, so it does not send at once here.
    /// </summary>
    private void TickTyping(DroneState state) {
        // Anything that makes the ping unusable ends the prompt without sending.
        if (Keyboard.current == null || mode != ModuleRules.PingMode ||
            !PingRules.CanUse(plugin.Appearance.Modules, state.Deployed, state.Returning, state.Busy,
                state.Charge)) {
            EndTyping();
        } else if (Keyboard.current.escapeKey.wasPressedThisFrame) {
            EndTyping();
            Feedback("Ping cancelled.");
        } else if (Keyboard.current.enterKey.wasPressedThisFrame ||
            Keyboard.current.numpadEnterKey.wasPressedThisFrame || (Use != null && Use.wasPressedThisFrame)) {
            plugin.SendPing(drone, token, pingYaw, pingPitch, pingText, pingColor);
            EndTyping();
        } else if (Keyboard.current.backspaceKey.wasPressedThisFrame && pingText.Length > 0) {
            pingText = pingText.Substring(0, pingText.Length - 1);
        }
        // The wheel picks the colour.
        if (typing && Mouse.current != null) {
            // Checked after the branches above, so the wheel is not read on a frame where the
            // prompt has just closed.
            pingColor = PingRules.Scroll(pingColor, Mouse.current.scroll.ReadValue().y);
        }
        // Hold the aim where the ping was called, and keep streaming it.
        yaw = pingYaw;
        pitch = pingPitch;
        if (Time.unscaledTime < nextInput) {
            return;
        }
        nextInput = Time.unscaledTime + 1f / 30f;
        plugin.Submit(new Command {
            Op = (int)Op.Input, Drone = drone, Token = token,
            Yaw = Mathf.Repeat(yaw, 360f), Pitch = pitch, Mode = mode, Lamp = lamp,
        });
    }

    /// <summary>
    /// Draws the prompt in a 600 by 166 box whose top edge is 60 pixels below the screen centre.
    /// The hint lines appear only once Draw has built the shared styles.
    /// </summary>
    private void DrawTyping() {
        if (typingStyle == null) {
            typingStyle = HudTheme.Style(22, TextAnchor.MiddleCenter, false, FontStyle.Bold);
        }
        Rect box = new Rect(Screen.width * 0.5f - 300, Screen.height * 0.5f + 60, 600, 166);
        if (typingHint == null) {
            typingHint = HudTheme.Style(16, TextAnchor.MiddleCenter, false, FontStyle.Bold);
        }
        // Centred on the box, so it stays centred at any user HUD size.
        Matrix4x4 userScale = HudTheme.ScaleAbout(new Vector2(Screen.width * 0.5f, box.y), HudTheme.UserScale);
        try {
        Color previous = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.85f);
        GUI.DrawTexture(box, Texture2D.whiteTexture);
        GUI.color = previous;
        Color frame = HudTheme.Accent;
        frame.a = HudThemeRules.FrameAlpha;
        HudTheme.Frame(box, 1f, frame);
        typingStyle.normal.textColor = PingMarkers.Tint(pingColor, 1f);
        // The caret shows during the first half of every second and is blank for the second half.
        string caret = Time.unscaledTime % 1f < 0.5f ? "_" : " ";
        HudTheme.Label(new Rect(box.x, box.y + 8f, box.width, 40f),
            PingRules.ColorNames[pingColor] + " PING: " + pingText + caret, typingStyle,
            PingMarkers.Tint(pingColor, 1f));
        // The three swatches, with colours already in use by this drone dimmed.
        const int SwatchCount = 3;
        const float Swatch = 22f;
        const float Gap = 70f;
        // Swatches sit 70 pixels apart around the box centre: with 3 swatches the first centre is
        // 70 to the left, then the centre, then 70 to the right.
        float left = box.x + box.width * 0.5f - (SwatchCount - 1) * Gap * 0.5f;
        for (int i = 0; i < SwatchCount; i++) {
            Rect swatch = new Rect(left + i * Gap - Swatch * 0.5f, box.y + 54f, Swatch, Swatch);
            // The selected colour gets a white square 3 pixels wider on each side, drawn first so
            // it shows as a border.
            if (i == pingColor) {
                GUI.color = Color.white;
                GUI.DrawTexture(new Rect(swatch.x - 3, swatch.y - 3, swatch.width + 6, swatch.height + 6),
                    Texture2D.whiteTexture);
            }
            // Colours this drone already has up are drawn at 0.45 alpha, except the selected one,
            // which always shows at full strength.
            GUI.color = PingMarkers.Tint(i, plugin.PingActive(drone, i) && i != pingColor ? 0.45f : 1f);
            GUI.DrawTexture(swatch, Texture2D.whiteTexture);
        }
        GUI.color = previous;
        // Warns that sending will replace this drone's existing ping of the same colour.
        string hint = plugin.PingActive(drone, pingColor) ? ("Replaces your " +
            PingRules.ColorNames[pingColor].ToLowerInvariant() + " ping") : "";
        if (style != null) {
            if (hint.Length > 0) {
                HudTheme.Label(new Rect(box.x, box.y + 82f, box.width, 26f), hint,
                    centreStyle ?? style, HudTheme.Main);
            }
            HudTheme.Label(new Rect(box.x, box.y + 108f, box.width, 24f),
                "ENTER / " + ControlsRules.MouseName(useButton.Value) + ": SEND   |   SCROLL: COLOR", typingHint,
                HudTheme.Main);
            HudTheme.Label(new Rect(box.x, box.y + 134f, box.width, 24f),
                string.Format("ESC: CANCEL   |   {0}/{1}", pingText.Length, PingRules.MaxLength),
                typingHint, HudTheme.Main);
        }
        } finally { GUI.matrix = userScale; }
    }

    // Copy every render setting HDRP uses from the player camera.
    private void CopyRenderSettings(Camera source, GameObject target) {
        // Copies the player camera's HDRP settings onto the drone mount so both look alike. A
        // source with no HDRP data leaves the drone camera on defaults, and a failed copy is
        // reported without stopping Start.
        try {
            HDAdditionalCameraData src = source.GetComponent<HDAdditionalCameraData>();
            if (!src) {
                return;
            }
            HDAdditionalCameraData dst = target.GetComponent<HDAdditionalCameraData>() ??
                target.AddComponent<HDAdditionalCameraData>();
            src.CopyTo(dst);
            // Cleared so volume blending follows the drone camera's own position rather than an
            // anchor copied from the player camera.
            dst.volumeAnchorOverride = null;
        } catch (Exception e) {
            plugin.Report("Drone camera could not copy the game's render settings", e);
        }
    }

    /// <summary>
    /// Builds the session. It checks the player and terminal UI first and returns before drone is
    /// set if either is missing, so Tick sees no active session. It then records the session ids,
    /// freezes the terminal, hides the HUD, locks the cursor, builds the camera and prompt, and
    /// moves hearing to the drone.
    /// </summary>
    private void Start(DroneState s) {
        player = plugin.Local;
        terminal = fromStation ? null : UnityEngine.Object.FindObjectOfType<Terminal>();
        if (player == null || (!fromStation && (terminal == null ||
            terminal.terminalUIScreen == null || terminal.screenText == null))) {
            return;
        }
        drone = s.Id;
        token = s.Token;
        viewEpoch = s.Epoch;
        // The boot animation plays only when the session starts with the drone resting on its
        // station.
        bootStarted = s.Deployed && !s.Returning && plugin.OnStation(s.Position) ?
            Time.unscaledTime : -1f;
        yaw = s.Yaw;
        pitch = s.Pitch;
        lastViewFrame = -1;
        tiltRoll = tiltPitch = 0f;
        mode = ModuleRules.Select(plugin.Appearance.Modules, s.Mode);
        lamp = s.Lamp;
        // The selected UI object is saved so Stop can restore it; the terminal's own input field
        // is not kept, so Stop does not focus the terminal again.
        selected = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
        if (terminal != null) {
            canvasEnabled = terminal.terminalUIScreen.enabled;
            interactable = terminal.screenText.interactable;
            readOnly = terminal.screenText.readOnly;
            if (selected == terminal.screenText.gameObject) {
                selected = null;
            }
            // Close the input field's own editing, then freeze the whole terminal.
            terminal.screenText.DeactivateInputField();
            terminal.screenText.interactable = false;
            terminal.screenText.readOnly = true;
            terminal.terminalUIScreen.enabled = false;
        }
        if (EventSystem.current != null) {
            EventSystem.current.SetSelectedGameObject(null);
        }
        // The HUD is captured before it is hidden, so the recorded alphas are the visible ones.
        // LateTick hides it again every frame.
        CaptureNativeHud(player.playerHudUIContainer);
        HideNativeHud();
        cursorLock = Cursor.lockState;
        cursorVisible = Cursor.visible;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        mount = new GameObject("Utility drone pilot camera");
        camera = mount.AddComponent<Camera>();
        // CopyFrom brings over the player camera's settings, including its target texture and
        // rect, which are replaced below.
        camera.CopyFrom(player.gameplayCamera);
        CopyRenderSettings(player.gameplayCamera, mount);
        camera.nearClipPlane = 0.05f;
        // Size from the player camera's target, or from the screen when it has none.
        RenderTexture source = player.gameplayCamera.targetTexture;
        // Rules.ViewSize gets the player camera's target size, or 0 when it renders to the screen,
        // along with the screen size; the texture has a 24-bit depth buffer.
        texture = new RenderTexture(Rules.ViewSize(source == null ? 0 : source.width, Screen.width),
            Rules.ViewSize(source == null ? 0 : source.height, Screen.height), 24);
        if (source) {
            texture.filterMode = source.filterMode;
        }
        texture.Create();
        camera.targetTexture = texture;
        camera.rect = new Rect(0f, 0f, 1f, 1f);
        // The drone should not inherit the player's lens offsets.
        camera.lensShift = Vector2.zero;
        camera.ResetProjectionMatrix();
        camera.enabled = true;
        // A copy of the game's interaction prompt, shown on the drone camera.
        if (player.cursorTip != null) {
            promptCanvas = new GameObject("Drone native interaction prompt",
                typeof(RectTransform), typeof(Canvas));
            int prompts = LayerMask.NameToLayer("UI");
            if (prompts >= 0) {
                promptCanvas.layer = prompts;
                camera.cullingMask |= 1 << prompts;
            }
            Canvas canvas = promptCanvas.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = camera;
            canvas.planeDistance = 0.15f;
            canvas.sortingOrder = 10000;
            doorPrompt = UnityEngine.Object.Instantiate(
                player.cursorTip, promptCanvas.transform, false);
            doorPrompt.gameObject.SetActive(true);
            doorPrompt.enabled = true;
            doorPrompt.raycastTarget = false;
            doorPrompt.alignment = TextAlignmentOptions.Center;
            doorPrompt.enableAutoSizing = false;
            doorPrompt.fontSize = Rules.DoorPromptSize;
            RectTransform r = doorPrompt.rectTransform;
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.localScale = Vector3.one;
            r.anchoredPosition = new Vector2(0f, -65f);
            r.sizeDelta = new Vector2(900f, 140f);
            doorPrompt.text = "";
        }
        // Every listener enabled at this moment, including those on inactive objects, is recorded
        // and turned off; the drone's listener then becomes the only enabled one.
        listeners = UnityEngine.Object.FindObjectsOfType<AudioListener>(true)
            .Where(l => l.enabled).ToArray();
        foreach (var listener in listeners) {
            listener.enabled = false;
        }
        droneEar = mount.AddComponent<AudioListener>();
        HearFrom(false);
        listenSwapped = Time.unscaledTime;
        // Places the camera before its first render, so the first frame does not show the mount at
        // the world origin.
        LateTick();
    }

    // Sway toward the direction the drone is moving, relative to where it is facing, and bank
    // into it.
    private void Tilt(Vector3 position) {
        // LateTick can run twice in one frame (once more from a scan), and this guard keeps the
        // second run from measuring a zero-length step.
        if (Time.frameCount == lastViewFrame) {
            // Only once per frame.
            return;
        }
        float delta = Time.deltaTime;
        // Velocity is the change in position over scaled frame time. On the first sample, or when
        // time is paused, it is zero.
        Vector3 velocity = lastViewFrame >= 0 && delta > 0f
            ? (position - lastView) / delta : Vector3.zero;
        if (velocity.magnitude > FlightRules.TeleportSpeed) {
            velocity = Vector3.zero;          // teleported, not moving
        }
        lastView = position;
        lastViewFrame = Time.frameCount;
        // Turns world velocity into the drone's yaw frame: local.x is sideways motion, which
        // drives roll, and local.z is forward motion, which drives pitch. Both ease toward their
        // targets by a frame-rate-aware blend.
        Vector3 local = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f)) * velocity;
        float strength = FlightRules.Blend(delta, FlightRules.TiltResponse);
        tiltRoll = Mathf.Lerp(tiltRoll, FlightRules.Roll(local.x), strength);
        tiltPitch = Mathf.Lerp(tiltPitch, FlightRules.Pitch(local.z), strength);
    }

    /// <summary>
    /// The radar ticks only during a session.
    /// </summary>
    internal void TickRadar() {
        if (Active) {
            radar.Tick();
        }
    }

    // Swap which of the listeners hears, without enabling more than one of them at a time.
    private void SwapEars() {
        // Flips hearing between the drone and the player, stamps the time for the HUD, and plays a
        // cue through the HUD's UI audio when that exists. A failed cue is reported and not
        // thrown.
        HearFrom(!hearingBody);
        listenSwapped = Time.unscaledTime;
        AudioSource tablet = HUDManager.Instance == null ? null : HUDManager.Instance.UIAudio;
        if (tablet == null) {
            return;
        }
        try {
            tablet.PlayOneShot(DroneAudio.ListenSwap());
        } catch (Exception e) {
            plugin.Report("Listening swap sound failed", e);
        }
    }
    /// <summary>
    /// Plays the tablet-close cue when the view is left from the station by key; errors are
    /// reported only.
    /// </summary>
    private void TabletClosed() {
        AudioSource tablet = HUDManager.Instance == null ? null : HUDManager.Instance.UIAudio;
        if (tablet == null) {
            return;
        }
        try {
            tablet.PlayOneShot(DroneAudio.TabletClose());
        } catch (Exception e) {
            plugin.Report("Pilot tablet close sound failed", e);
        }
    }
    // Sound comes through the player while this is true, through the drone while it is false.
    private void HearFrom(bool body) {
        // Destroyed listeners are skipped, and setting both sides from one flag keeps exactly one
        // side audible.
        hearingBody = body;
        foreach (var listener in listeners) {
            if (listener) {
                listener.enabled = body;
            }
        }
        if (droneEar) {
            droneEar.enabled = !body;
        }
    }

    // The night-vision lamp, lit while the drone has the upgrade, its lamp on and charge left: a
    // point light on the drone, with the camera's fog and volumetrics turned off.
    private void UpdateNightVision(DroneState value) {
        // Night vision is on only with the upgrade owned, the lamp on, the drone deployed and some
        // charge left.
        nightVision = UpgradeRules.NightVisionOwned && lamp && value.Deployed && value.Charge > 0f;
        // The light is made once as a child of the mount and is destroyed with it in Stop, which
        // also clears the field.
        if (nightVision && !nightLight && mount) {
            GameObject holder = new GameObject("Drone night vision");
            holder.transform.SetParent(mount.transform, false);
            nightLight = holder.AddComponent<Light>();
            nightLight.type = UnityEngine.LightType.Point;
            nightLight.color = new Color(0.75f, 1f, 0.78f);
            nightLight.range = UpgradeRules.NightVisionRange;
            nightLight.intensity = UpgradeRules.NightVisionIntensity;
            nightLight.shadows = LightShadows.None;
        }
        if (nightLight && nightLight.enabled != nightVision) {
            nightLight.enabled = nightVision;
        }
        // fogOff holds the applied state, so SetFog runs only on a change and not every frame.
        if (nightVision != fogOff) {
            SetFog(!nightVision);
        }
    }

    // Turns the camera's fog and volumetrics off through its custom frame settings, and restores
    // the saved settings when turned back on.
    private void SetFog(bool on) {
        // fogOff is set before the camera data is looked up, so a camera without HDRP data does
        // not trigger another attempt every frame.
        fogOff = !on;
        try {
            HDAdditionalCameraData data = mount ? mount.GetComponent<HDAdditionalCameraData>() : null;
            if (!data) {
                return;
            }
            // The first change of a session saves the camera's own values; Stop clears fogSaved so
            // the next session reads them again.
            if (!fogSaved) {
                savedCustom = data.customRenderingSettings;
                savedMaskFog = data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)
                    FrameSettingsField.AtmosphericScattering];
                savedMaskVolumetrics = data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)
                    FrameSettingsField.Volumetrics];
                savedFog = data.renderingPathCustomFrameSettings.IsEnabled(FrameSettingsField.AtmosphericScattering);
                savedVolumetrics = data.renderingPathCustomFrameSettings.IsEnabled(
                    FrameSettingsField.Volumetrics);
                fogSaved = true;
            }
            // Restoring writes back the saved override flag, mask bits and values exactly as they
            // were read.
            if (on) {
                data.customRenderingSettings = savedCustom;
                data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)
                    FrameSettingsField.AtmosphericScattering] = savedMaskFog;
                data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)
                    FrameSettingsField.Volumetrics] = savedMaskVolumetrics;
                data.renderingPathCustomFrameSettings.SetEnabled(FrameSettingsField.AtmosphericScattering, savedFog);
                data.renderingPathCustomFrameSettings.SetEnabled(FrameSettingsField.Volumetrics,
                    savedVolumetrics);
            } else {
                // HDRP applies a custom frame setting only when custom settings are on and that
                // field's override mask bit is set, so all three are set before disabling fog and
                // volumetrics.
                data.customRenderingSettings = true;
                data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)
                    FrameSettingsField.AtmosphericScattering] = true;
                data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)
                    FrameSettingsField.Volumetrics] = true;
                data.renderingPathCustomFrameSettings.SetEnabled(FrameSettingsField.AtmosphericScattering, false);
                data.renderingPathCustomFrameSettings.SetEnabled(FrameSettingsField.Volumetrics,
                    false);
            }
        } catch (Exception e) {
            plugin.Report("Night vision could not change the drone camera's fog", e);
        }
    }

    // Places the camera at the drone's rendered pose and refreshes the prompts and scanner.
    internal void LateTick() {
        // Runs each frame after Tick, and also from Start and before a scan. It returns with no
        // session, a destroyed camera or a drone that has left the fleet.
        DroneState me;
        if (!Active || !camera || !plugin.Fleet.TryGetValue(drone, out me)) {
            return;
        }
        UpdateNightVision(me);
        // Hidden again every frame so the HUD stays invisible even if something else changes its
        // canvas groups.
        HideNativeHud();
        ShowOwnBody();
        VisualPose pose = plugin.RenderPose(me);
        Vector3 position = new Vector3(pose.X, pose.Y, pose.Z);
        Vector3 eye = position + Vector3.up * DroneModel.CameraHeight;
        DroneMarker m = plugin.Marker(drone);
        // World.CameraPoint gets the eye position, a point straight ahead along the aim and the
        // drone marker's transform, and returns the camera position.
        camera.transform.position = World.CameraPoint(eye,
            eye + Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward * DroneModel.CameraForward,
            m ? m.transform : null);
        // Tilt runs after the position is known because it measures movement from that position.
        Tilt(position);
        // Decays to zero, so a bump never leaves the camera tilted.
        float jolt = FlightRules.BumpLeft(Time.unscaledTime - bumped) * bumpStrength * FlightRules.BumpShake;
        float wobble = Mathf.Sin((Time.unscaledTime - bumped) * 55f);
        camera.transform.rotation = Quaternion.Euler(
            pitch + tiltPitch + bumpShake.x * jolt * wobble,
            yaw + bumpShake.y * jolt * wobble,
            tiltRoll + bumpShake.z * jolt * wobble);
        // Resetting the view and culling matrices after the move makes Unity derive them from the
        // new transform.
        camera.ResetWorldToCameraMatrix();
        camera.ResetCullingMatrix();
        if (doorPrompt) {
            doorPrompt.alpha = HudAlpha;
        }
        // The door search runs at most every 0.1 seconds; only the prompt's alpha is updated every
        // frame.
        if (doorPrompt && Time.unscaledTime >= nextDoorPrompt) {
            nextDoorPrompt = Time.unscaledTime + 0.1f;
            DroneMarker marker = plugin.Marker(drone);
            // A minimal state with the local aim, so targeting follows where the pilot is looking
            // rather than the last aim the host received.
            DroneState state = new DroneState {
                Position = position, Yaw = yaw, Pitch = pitch, Inside = me.Inside,
            };
            DoorLock door = marker ? World.DoorTarget(state, marker.transform, Rules.DoorRange) : null;
            InteractTrigger trigger = !door ? null : door.doorTrigger ? door.doorTrigger : door.doorTriggerB;
            // A locked door in lockpick reach shows the lockpick prompt instead.
            bool weldOnDoor = mode == 2 && marker &&
                door != null && World.DoorTarget(state, marker.transform, Rules.LockpickRange) == door;
            // Otherwise the order is: a door trigger's hover tip (its disabled tip when locked or
            // not interactable), then an entrance prompt, then another mod's door. With
            // lockpicking already running the prompt is blank.
            doorPrompt.text = !weldOnDoor || !door.isLocked
                ? (trigger ? Rules.DoorPrompt(door.isLocked || !trigger.interactable
                        ? trigger.disabledHoverTip : trigger.hoverTip)
                    : marker && World.EntranceTarget(state, marker.transform) ? Rules.EntrancePrompt(me.Inside)
                    : ModdedDoorPrompt(state, marker))
                : me.LockDoor != ulong.MaxValue ? ""
                : "Use lockpicker : [LMB]";
        }
        if (scanner != null) {
            DroneMarker marker = plugin.Marker(drone);
            if (marker) {
                try {
                    scanner.Tick(marker.transform);
                } catch (Exception e) {
                    // A failed scanner is disposed and cleared, so later frames skip it until the
                    // next scan click builds a new one.
                    scanner.Dispose();
                    scanner = null;
                    plugin.Report("Drone scan display failed", e);
                    Plugin.Tip("Scanner interrupted. Drone control is still available.");
                }
            }
        }
        // Never let the terminal reopen its keyboard while a player is flying through it.
        if (terminal && terminal.screenText) {
            terminal.screenText.DeactivateInputField();
        }
    }

    // Another mod's door under the drone's aim, refreshed at a throttled rate.
    private string ModdedDoorPrompt(DroneState s, DroneMarker marker) {
        // The search runs at most every 0.15 seconds, and the cached text is returned between
        // searches.
        if (!marker) {
            return "";
        }
        if (Time.unscaledTime >= nextModdedDoor) {
            nextModdedDoor = Time.unscaledTime + 0.15f;
            InteractTrigger trigger = World.ModdedDoorTarget(s, marker.transform);
            moddedDoorPrompt = trigger ? Rules.DoorPrompt(trigger.hoverTip) : "";
        }
        return moddedDoorPrompt;
    }

    // The local player's body, visible to the drone camera: shadow-only models cast and render
    // again, while the first-person arms and visor are hidden. Re-checked every frame, and
    // recorded against one player at a time.
    private void ShowOwnBody() {
        // Runs every frame so any reset of the body's shadow modes or renderers is undone again.
        // Originals are recorded only when the player changes, so they are the values from before
        // the first change.
        if (player == null) {
            return;
        }
        if (shownSelf != player) {
            // A different player's recorded state is restored first, so that player is not left
            // altered.
            RestoreOwnBody();
            shownSelf = player;
            foreach (SkinnedMeshRenderer model in new SkinnedMeshRenderer[] {
                    player.thisPlayerModel, player.thisPlayerModelLOD1, player.thisPlayerModelLOD2 }) {
                if (model) {
                    bodyModes.Add(new ValueTuple<SkinnedMeshRenderer, ShadowCastingMode>(
                        model, model.shadowCastingMode));
                }
            }
            if (player.thisPlayerModelArms) {
                selfHidden.Add(new ValueTuple<Renderer, bool>(player.thisPlayerModelArms,
                    player.thisPlayerModelArms.enabled));
            }
            if (player.localVisor) {
                foreach (Renderer part in player.localVisor.GetComponentsInChildren<Renderer>(true)) {
                    selfHidden.Add(new ValueTuple<Renderer, bool>(part, part.enabled));
                }
            }
        }
        foreach (var cast in bodyModes) {
            SkinnedMeshRenderer model = cast.Item1;
            // Only models in ShadowsOnly mode are switched to On; models in any other mode are
            // left alone.
            if (model && model.shadowCastingMode == ShadowCastingMode.ShadowsOnly) {
                model.shadowCastingMode = ShadowCastingMode.On;
            }
        }
        foreach (var hidden in selfHidden) {
            Renderer part = hidden.Item1;
            if (part) {
                part.enabled = false;
            }
        }
    }

    // Hand the body back exactly as it was, and forget it.
    private void RestoreOwnBody() {
        // The finally block forgets the records even if restoring throws, so no stale renderer is
        // touched later.
        try {
            foreach (var cast in bodyModes) {
                SkinnedMeshRenderer model = cast.Item1;
                if (model) {
                    model.shadowCastingMode = cast.Item2;
                }
            }
            foreach (var hidden in selfHidden) {
                Renderer part = hidden.Item1;
                if (part) {
                    part.enabled = hidden.Item2;
                }
            }
        } finally {
            bodyModes.Clear();
            selfHidden.Clear();
            shownSelf = null;
        }
    }

    /// <summary>
    /// Restoring any earlier capture first keeps an already hidden alpha of 0 from being saved as
    /// the original.
    /// </summary>
    private void CaptureNativeHud(Transform container) {
        RestoreNativeHud();
        if (!container) {
            return;
        }
        // Alpha-hide every canvas under the HUD container and the one above it; the original
        // visibility and interaction flags are restored exactly on close.
        List<Canvas> targets = container.GetComponentsInChildren<Canvas>(true).ToList();
        // The nearest Canvas on the container or above it is added too, unless it is already in
        // the list.
        Canvas owner = container.GetComponentsInParent<Canvas>(true).FirstOrDefault();
        if (owner && !targets.Contains(owner)) {
            targets.Add(owner);
        }
        nativeHudGroups = targets.Select(canvas => {
            CanvasGroup group = canvas.GetComponent<CanvasGroup>();
            // Canvases without a CanvasGroup get one, flagged so RestoreNativeHud destroys it
            // again.
            bool added = !group;
            if (added) {
                group = canvas.gameObject.AddComponent<CanvasGroup>();
            }
            return new ValueTuple<CanvasGroup, float, bool, bool, bool>(group, group.alpha,
                group.interactable, group.blocksRaycasts, added);
        }).ToArray();
    }
    private void HideNativeHud() {
        foreach (var item in nativeHudGroups) {
            if (item.Item1) {
                item.Item1.alpha = 0f;
                item.Item1.interactable = false;
                item.Item1.blocksRaycasts = false;
            }
        }
    }
    /// <summary>
    /// Emptying the array makes a second call do nothing; Stop calls this both in its cleanup and
    /// in its finally block.
    /// </summary>
    private void RestoreNativeHud() {
        foreach (var item in nativeHudGroups) {
            if (item.Item1) {
                item.Item1.alpha = item.Item2;
                item.Item1.interactable = item.Item3;
                item.Item1.blocksRaycasts = item.Item4;
                if (item.Item5) {
                    UnityEngine.Object.Destroy(item.Item1);
                }
            }
        }
        nativeHudGroups = Array.Empty<ValueTuple<CanvasGroup, float, bool, bool, bool>>();
    }

    /// <summary>
    /// Ends the session. notify says whether to release the drone to the host. The stopping flag
    /// blocks re-entry, and the finally block clears every session field even if cleanup throws, so
    /// Active is always false afterwards.
    /// </summary>
    internal void Stop(bool notify) {
        if (!Active || stopping) {
            return;
        }
        stopping = true;
        // Resets the field so the next session's first Draw treats its mode as new.
        shownMode = int.MinValue;
        radar.Hide();
        try {
            if (notify) {
                plugin.Submit(new Command { Op = (int)Op.Release, Drone = drone, Token = token });
            }
            EndTyping();
            plugin.EndLocalShock(drone);
            targetIndicators.Reset();
            if (scanner != null) {
                scanner.Dispose();
                scanner = null;
            }
            // The camera is disabled and the mount deactivated before Destroy, which takes effect
            // only at the end of the frame.
            if (camera) {
                camera.enabled = false;
            }
            if (mount) {
                mount.SetActive(false);
                UnityEngine.Object.Destroy(mount);
            }
            if (promptCanvas) {
                promptCanvas.SetActive(false);
                UnityEngine.Object.Destroy(promptCanvas);
            }
            if (texture) {
                texture.Release();
                UnityEngine.Object.Destroy(texture);
            }
            // The drone's listener goes with the mount; each saved listener is enabled again,
            // whatever the hearing mode was.
            hearingBody = false;
            droneEar = null;
            foreach (var listener in listeners) {
                if (listener) {
                    listener.enabled = true;
                }
            }
            RestoreNativeHud();
            if (terminal) {
                if (terminal.terminalUIScreen) {
                    terminal.terminalUIScreen.enabled = canvasEnabled;
                }
                if (terminal.screenText) {
                    terminal.screenText.interactable = interactable;
                    terminal.screenText.readOnly = readOnly;
                }
                if (EventSystem.current && selected) {
                    EventSystem.current.SetSelectedGameObject(selected);
                }
                // With the player still at the terminal, the game's own QuitTerminal closes it; if
                // that throws, the player flag alone is cleared.
                if (player && player.inTerminalMenu) {
                    // The game's own close also hides the terminal and clears the player flag.
                    try {
                        terminal.QuitTerminal(true);
                    } catch {
                        player.inTerminalMenu = false;
                    }
                }
            }
            // Station sessions put the held player flags back and stamp the exit time read by
            // JustLeftStation.
            if (fromStation && player) {
                ReleasePlayer(player);
                stationLeft = Time.unscaledTime;
            }
            Cursor.lockState = cursorLock;
            Cursor.visible = cursorVisible;
        } finally {
            fromStation = false;
            RestoreNativeHud();
            RestoreOwnBody();
            drone = ulong.MaxValue;
            token = 0;
            mount = null;
            nightLight = null;
            nightVision = false;
            fogOff = false;
            fogSaved = false;
            camera = null;
            texture = null;
            promptCanvas = null;
            doorPrompt = null;
            terminal = null;
            player = null;
            selected = null;
            listeners = Array.Empty<AudioListener>();
            stopping = false;
        }
    }
    // The terminal command that takes control of the drone.
    internal string TerminalCommand(Terminal source, string command) {
        // Handles the pilot command typed at the terminal. After the sync check, older command
        // forms go to OlderTerminalCommand, extra words are refused, and the target is the
        // lowest-id drone that is deployed, docked or rebuilding. Example: with drones 3 and 7 it
        // always targets 3.
        if (!plugin.StateSynchronized) {
            return "Drone state has not synchronized with the host. Check that everyone has the same build.\n\n";
        }
        DroneState[] fleet = plugin.Fleet.Values.Where(s => s.Deployed || s.Docked || s.Rebuild > 0f)
            .OrderBy(s => s.Id).ToArray();
        if (Rules.IsOlderPilotCommand(command.Trim())) {
            return OlderTerminalCommand(command);
        }
        if (command.Trim().Split(new char[] { ' ' },
            StringSplitOptions.RemoveEmptyEntries).Length > 1) {
            return "Type UTILITYDRONE to pilot the drone.\n\n";
        }
        if (fleet.Length == 0) {
            return "No drone available. Purchase UTILITY DRONE STATION from the store by typing " +
                "\"utilitydronestation\" into this terminal.\n\n";
        }
        string refusal = CannotPilot(fleet[0]);
        if (refusal != null) {
            return refusal + "\n\n";
        }
        // Only the request is sent; the view opens later in Tick once the fleet shows the local
        // player as pilot.
        plugin.Submit(new Command { Op = (int)Op.Connect, Drone = fleet[0].Id });
        return "Connecting to drone...\n\n";
    }

    // The older words: DRONE, DRONE LIST, DRONE RECALL (or DOCK) and DRONE N.
    private string OlderTerminalCommand(string command) {
        // This list leaves out drones that are only rebuilding, unlike TerminalCommand.
        var active = plugin.Fleet.Values.Where(s => s.Deployed || s.Docked).OrderBy(s => s.Id).ToArray();
        var words = command.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // Each line numbers drones from 1 and shows charge as a whole percentage. The status order
        // is returning, then docked (ready at full charge, otherwise charging), then available
        // when no pilot is set, otherwise in use.
        if (words.Length == 2 && words[1].Equals("list", StringComparison.OrdinalIgnoreCase))
            return active.Length == 0 ? "Purchase DRONE STATION from the ship upgrades store.\n\n" : string.Join("\n", active.Select((s, i) => $"DRONE {i + 1}: {s.Charge:P0} battery, {(s.Returning ? "returning to station" : s.Docked ? (s.Charge >= 1f ? "docked / ready" : "docked / charging") : s.Pilot == ulong.MaxValue ? "available" : "in use")}")) + "\n\n";
        if (words.Length == 2 && (words[1].Equals("recall", StringComparison.OrdinalIgnoreCase) || words[1].Equals("dock", StringComparison.OrdinalIgnoreCase)))
        {
            if (active.Length == 0) return "No drone available.\n\n";
            // Recall targets the lowest-id active drone that is not docked, else the lowest-id one.
            var recall = active.FirstOrDefault(s => !s.Docked) ?? active[0];
            plugin.Submit(new Command { Op = (int)Op.Return, Drone = recall.Id }); return "Drone return requested.\n\n";
        }
        // One word gives index 0. "DRONE 2" gives index 1. A second word that is not a number, or
        // is 0 or less, gets the usage text, and any words after the second are ignored.
        int index = 0; if (words.Length > 1 && (!int.TryParse(words[1], out int parsed) || (index = parsed - 1) < 0)) return "Use DRONE, DRONE LIST, or DRONE RECALL.\n\n";
        if (index >= active.Length) return "No drone available. Purchase DRONE STATION from the store.\n\n";
        string refusal = CannotPilot(active[index]);
        if (refusal != null) return refusal + "\n\n";
        plugin.Submit(new Command { Op = (int)Op.Connect, Drone = active[index].Id }); return "Connecting to drone...\n\n";
    }

    /// <summary>
    /// Returns the first reason in a fixed order: off the ship, no tablet, ship not landed or
    /// leaving, rebuilding, returning, still charging, already piloted. Null means the drone may be
    /// requested.
    /// </summary>
    private string CannotPilot(DroneState drone) {
        if (plugin.Local == null || !TabletRules.CanFlyFrom(plugin.Local.isInHangarShipRoom)) {
            return "Use the drone from the ship.";
        }
        if (!PilotTabletItem.HeldBy(plugin.Local)) {
            return "Only the player with the pilot tablet can fly the drone. Take it from the drone station.";
        }
        if (StartOfRound.Instance == null || !StartOfRound.Instance.shipHasLanded ||
            StartOfRound.Instance.shipIsLeaving) {
            return "Land the ship first.";
        }
        if (drone.Rebuild > 0f) {
            return BombRules.Rebuilding(drone.Rebuild);
        }
        if (drone.Returning) {
            return "Drone is returning to its charging station.";
        }
        // The charge text gives current and maximum battery points and the seconds left, all from
        // the appearance's battery setting.
        if (drone.Docked && !DockingRules.CanLaunch(true, false, drone.Charge)) {
            return string.Format("Drone charging: {0}/{1} battery points ({2}s remaining).",
                BatteryRules.Points(drone.Charge, plugin.Appearance.Battery),
                BatteryRules.MaxPoints(plugin.Appearance.Battery),
                DockingRules.ChargeSecondsLeft(drone.Charge, BatteryRules.ChargeScale(plugin.Appearance.Battery)));
        }
        if (drone.Pilot != ulong.MaxValue) {
            return "This drone is already in use.";
        }
        return null;
    }

    /// <summary>
    /// Fly the drone directly from its charging station.
    /// </summary>
    /// <returns>The refusal, or null once the request is on its way to the host.</returns>
    internal string PilotFromStation() {
        // Starts a station request: the player is frozen at once and Tick opens the view when the
        // host assigns the drone, or gives up after Rules.StationPilotWait.
        DroneState drone;
        string refusal = StationRefusal(out drone);
        if (refusal != null) {
            return refusal;
        }
        PlayerControllerB local = plugin.Local;
        stationPending = true;
        stationRequested = Time.unscaledTime;
        // Hold the player while the host hands over the drone.
        HoldPlayer(local);
        // Fire is set on this Connect, while the terminal's Connect leaves it unset.
        plugin.Submit(new Command { Op = (int)Op.Connect, Drone = drone.Id, Fire = true });
        return null;
    }

    /// <summary>Refused for the same reasons pilot control refuses to start.</summary>
    internal string StationRefusal() {
        DroneState drone;
        return StationRefusal(out drone);
    }

    // The drone a station request would act on, alongside any refusal.
    private string StationRefusal(out DroneState drone) {
        // drone is null unless the lowest-id drone was found, so a caller must check the refusal
        // before using it.
        drone = null;
        if (!plugin.StateSynchronized) {
            return "Drone state has not synchronized with the host.";
        }
        // Only one session or pending request at a time; the station path also refuses a player
        // already at the terminal.
        if (Active || stationPending) {
            return "Already connecting to the drone.";
        }
        PlayerControllerB local = plugin.Local;
        if (local == null || local.isPlayerDead || local.inTerminalMenu) {
            return "Step away from the terminal first.";
        }
        DroneState target = plugin.Fleet.Values
            .Where(s => s.Deployed || s.Docked || s.Rebuild > 0f)
            .OrderBy(s => s.Id).FirstOrDefault();
        drone = target;
        return target == null ? "No drone available." : CannotPilot(target);
    }
    /// <summary>
    /// With a session already open, its own Stop releases the player, so only the pending-only case
    /// is released here.
    /// </summary>
    private void EndStationRequest() {
        if (!stationPending) {
            return;
        }
        stationPending = false;
        if (plugin.Local != null && !Active) {
            ReleasePlayer(plugin.Local);
        }
    }
    // Freeze the player for the handoff, remembering each flag's original value first.
    private void HoldPlayer(PlayerControllerB local) {
        // Each field's value is saved only the first time, so the many calls during a handoff keep
        // the pre-hold values. inTerminalMenu is forced true without saving and is cleared by
        // ReleasePlayer.
        foreach (string name in HoldFlags) {
            FieldInfo field = AccessTools.Field(typeof(PlayerControllerB), name);
            if (field == null) {
                continue;
            }
            if (!heldFlags.ContainsKey(name)) {
                heldFlags[name] = (bool)field.GetValue(local);
            }
            field.SetValue(local, true);
        }
        local.inTerminalMenu = true;
    }
    private void ReleasePlayer(PlayerControllerB local) {
        // A destroyed player gets nothing written back, but the saved values are still discarded.
        if (local) {
            foreach (var item in heldFlags) {
                FieldInfo field = AccessTools.Field(typeof(PlayerControllerB), item.Key);
                if (field != null) {
                    field.SetValue(local, item.Value);
                }
            }
            local.inTerminalMenu = false;
        }
        heldFlags.Clear();
    }
    // The key a control is bound to, ready to print.
    private string KeyLabel(string name) {
        return ControlsRules.KeyName(keys[name].Value.ToString());
    }

    // The control panel's two columns of key and action.
    private IReadOnlyList<ValueTuple<string, string>>[] Controls() {
        // Single-character labels join as one word such as "WASD"; if any label is longer, the
        // four are spaced apart.
        string move = KeyLabel("Forward") + KeyLabel("Left") + KeyLabel("Backward") + KeyLabel("Right");
        if (move.Length != 4) {
            move = KeyLabel("Forward") + " " + KeyLabel("Left") + " " +
                KeyLabel("Backward") + " " + KeyLabel("Right");
        }
        // Switch radar appears only while the radar is shown, and Self-destruct only with the
        // Kamikaze upgrade. Boost is always labelled L SHIFT because Tick reads the left shift key
        // directly.
        var controls = new List<ValueTuple<string, string>> {
            new ValueTuple<string, string>(ControlsRules.MouseName(useButton.Value), "Use module"),
            new ValueTuple<string, string>(ControlsRules.MouseName(ScanButton), "Scan"),
            new ValueTuple<string, string>(KeyLabel("Interact"), "Interact"),
            new ValueTuple<string, string>(KeyLabel("Headlight"), UpgradeRules.NightVisionOwned ? "Night vision" : "Light"),
            new ValueTuple<string, string>(KeyLabel("Radar"), "Radar"),
        };
        if (radar.Shown) {
            controls.Add(new ValueTuple<string, string>(KeyLabel("RadarSwitch"), "Switch radar"));
        }
        controls.Add(new ValueTuple<string, string>("HOLD " + KeyLabel("Recall"), "Recall"));
        if (UpgradeRules.Level(UpgradeRules.Kamikaze) > 0) {
            controls.Add(new ValueTuple<string, string>("HOLD " + KeyLabel("Kamikaze"), "Self-destruct"));
        }
        controls.Add(new ValueTuple<string, string>(KeyLabel("Listen"), "Listening mode"));
        controls.Add(new ValueTuple<string, string>(KeyLabel("Unstuck"), "Unstuck"));
        controls.Add(new ValueTuple<string, string>(KeyLabel("Exit") + " / TAB", "Exit"));
        return new IReadOnlyList<ValueTuple<string, string>>[] {
            new[] {
                new ValueTuple<string, string>(move, "Move"),
                new ValueTuple<string, string>(KeyLabel("Ascend"), "Up"),
                new ValueTuple<string, string>(KeyLabel("Descend"), "Down"),
                new ValueTuple<string, string>("L SHIFT", "Boost (1.5x battery)"),
                new ValueTuple<string, string>("WHEEL", "Swap module"),
            },
            controls,
        };
    }

    /// <summary>
    /// With no session only the toast and flash are drawn. Otherwise the layers go: camera image,
    /// lens rain, fog and saliva, cracks, night tint, screen static, link static, then the HUD once
    /// the boot fade allows.
    /// </summary>
    internal void Draw() {
        if (!Active) {
            DrawToast();
            DrawFlash();
            return;
        }
        DroneState state;
        if (!texture || !plugin.Fleet.TryGetValue(drone, out state)) {
            return;
        }
        GUI.depth = -100;
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), texture, ScaleMode.StretchToFill);
        DroneLens.Draw(ScreenRules.Rain(Weather, Exposed(state)),
            ScreenRules.Fog(Weather, Exposed(state)));
        DroneLens.DrawSaliva(drone);
        DroneCracks.Draw(HealthRules.Tier(state.Health) >= HealthRules.Critical);
        if (nightVision) {
            // A green tint over the render, under the screen effect.
            DroneScreen.DrawTint(new Color(0.1f, 1f, 0.2f, UpgradeRules.NightVisionTint));
        }
        // Static strength is the larger of the fading bump and the health-based damage static.
        DroneScreen.Draw(screenEffect.Value, state.Charge, 1f,
            Mathf.Max(FlightRules.BumpLeft(Time.unscaledTime - bumped) * bumpStrength,
                HealthRules.DamageStatic(state.Health, Time.unscaledTime)));
        if (linkDrone == drone) {
            DroneScreen.DrawSignal(UpgradeRules.LinkStatic(Time.unscaledTime - linkAt));
        }
        float alpha = HudAlpha;
        // An alpha of 0 or less means the boot is still before the HUD fade, so only the boot text
        // is drawn over the image.
        if (alpha <= 0f) {
            // The very first frames: the boot animation with no HUD yet.
            if (bootStarted >= 0f) {
                BootText.Draw(Time.unscaledTime - bootStarted);
            }
            return;
        }
        // Built on first use inside OnGUI, since GUI.skin is only available there; DrawTyping
        // relies on these styles existing.
        if (style == null) {
            style = new GUIStyle(GUI.skin.label) {
                fontSize = 20, wordWrap = true,
                normal = { textColor = new Color(0.55f, 1f, 0.65f) },
            };
        }
        if (centreStyle == null) {
            centreStyle = new GUIStyle(style) { alignment = TextAnchor.MiddleCenter };
        }
        HudTheme.Apply(style, FontStyle.Bold, false);
        HudTheme.Apply(centreStyle, FontStyle.Bold, false);
        style.normal.textColor = centreStyle.normal.textColor = HudTheme.Main;
        // The base hint: empty battery, then an active lockpick, then the mode's line, with the
        // defib status for the defib mode. Each later assignment overwrites it, so the checks near
        // the end win. A wrecked drone beats a bomb countdown, which beats being held by an enemy.
        string hint = state.Charge <= 0f ? "BATTERY EMPTY — RETURNING TO STATION" :
            state.LockDoor != ulong.MaxValue ? string.Format(
                "LOCKPICKING — MOVEMENT LOCKED\n{0:F1}s remaining\nCosts {1} {2} on completion",
                state.LockRemaining, CostRules.Text(CostRules.Lockpick), CostRules.Unit(CostRules.Lockpick)) :
            mode != DefibRules.Mode ? (mode == 2 ? string.Format("PRESS LMB TO UNLOCK A DOOR. TAKES {0:0} SECONDS AND COSTS {1} {2}.",
                    Rules.LockpickSeconds, CostRules.Text(CostRules.Lockpick), CostRules.Unit(CostRules.Lockpick).ToUpperInvariant()) :
                state.Zapping ? "STUNNING" : "Hold LMB to continually zap an enemy (10m range, costs " + CostRules.Text(CostRules.Zap) + " " + CostRules.Unit(CostRules.Zap) + " per second)") :
            DefibStatus(state);
        if (mode == ModuleRules.PaintMode && state.Charge > 0f && state.LockDoor == ulong.MaxValue) {
            hint = "Hold LMB to spray paint (unlimited supply)\nUses " + CostRules.Text(CostRules.Spray) + " " + CostRules.Unit(CostRules.Spray) + " per second.";
        }
        // Negative modes show one passive-module line, in the order lightning rod (only during a
        // storm), thermal, scrap scanner, beacon, else a prompt to install modules.
        if (mode < 0) {
            hint = ModuleRules.Has(plugin.Appearance.Modules, ModuleRules.RodMode) && plugin.StormActive
                ? string.Format("Lightning rod up: lightning within {0:0}m strikes the drone and fills its battery.", RodRules.Radius)
                : ModuleRules.Has(plugin.Appearance.Modules, ModuleRules.ThermalMode)
                ? string.Format("Thermal scanner on: enemies within {0:0}m show through walls.", ThermalRules.Range)
                : ModuleRules.Has(plugin.Appearance.Modules, ModuleRules.LootMode)
                ? string.Format("Scrap scanner on: scrap within {0:0}m shows through walls.", LootRules.Range)
                : ModuleRules.Has(plugin.Appearance.Modules, ModuleRules.BeaconMode)
                ? "Beacon on: your crew can see the drone through walls."
                : "Install modules at the charging station.";
        }
        if (mode == ShotgunRules.Mode) {
            hint = "LMB: Fire. Costs 1 shell + " + CostRules.Text(CostRules.Shotgun) + " " + CostRules.Unit(CostRules.Shotgun) + " per shot.";
        }
        if (mode == ModuleRules.WeedMode && state.Charge > 0f &&
            state.LockDoor == ulong.MaxValue) {
            hint = "Click LMB to spray weed killer (unlimited supply)\nOne short burst per click.";
        }
        if (mode == ModuleRules.HealMode && state.Charge > 0f && state.LockDoor == ulong.MaxValue) {
            hint = "Hold LMB on an injured employee to heal them 5HP/s. Costs " + CostRules.Text(CostRules.Heal) + " " + CostRules.Unit(CostRules.Heal) + "/s.";
        }
        if (mode == ModuleRules.MagnetMode && state.Charge > 0f && state.LockDoor == ulong.MaxValue) {
            hint = state.CarryKind != CarryKind.None
                ? string.Format("Holding: {0:0}% speed, {1} battery points per second\nHold LMB for 0.5s to drop.",
                    MagnetRules.SpeedFactor(state.CarryKind) * 100f,
                    CostRules.Text(MagnetRules.BatteryPerSecond(state.CarryKind) * 100f))
                : "HOVER OVER AN EMPLOYEE OR THE CRUISER AND PRESS LMB TO PICK UP. DRAINS BATTERY RAPIDLY WHILE IN USE!";
        }
        // An active hack overrides the hint in any mode; in hack mode the idle line needs charge
        // and no lockpick.
        if (state.Hacking != ulong.MaxValue || mode == ModuleRules.HackMode && state.Charge > 0f && state.LockDoor == ulong.MaxValue) {
            hint = state.Hacking != ulong.MaxValue
                ? string.Format("HACKING — MOVEMENT LOCKED\n{0:F1}s remaining. {1}.\nCosts {2} {3} on completion",
                    HackRules.Remaining(state.HackProgress, plugin.HackSeconds(state.Hacking)),
                    "Click LMB to cancel", CostRules.Text(CostRules.Hack), CostRules.Unit(CostRules.Hack))
                : string.Format("CLICK LMB TO HACK A TRAP IN RANGE. DESTROYS THE TRAP UPON COMPLETION. COSTS " +
                    "{0} BATTERY PER HACK. PINGS NEARBY TRAPS EVERY {1:0} SECONDS.", CostRules.Text(CostRules.Hack), HackRules.PingSeconds);
        }
        if (mode == ModuleRules.BoomboxMode && state.LockDoor == ulong.MaxValue && state.Hacking == ulong.MaxValue) {
            hint = state.Boombox
                ? "MUSIC ON — click LMB to stop\nKeeps playing while you swap modules. Uses " +
                    CostRules.Text(CostRules.Boombox) + " " + CostRules.Unit(CostRules.Boombox) + " per second."
                : "Click LMB to play music\nKeeps playing while you swap modules. Uses " +
                    CostRules.Text(CostRules.Boombox) + " " + CostRules.Unit(CostRules.Boombox) + " per second.";
        }
        if (mode == BombRules.Mode && state.LockDoor == ulong.MaxValue && state.Hacking == ulong.MaxValue) {
            hint = state.BombArm > 0f
                ? "ARMING SELF DESTRUCT\nKeep holding LMB. Let go to cancel."
                : string.Format("Hold LMB to arm the bomb. Triggers a {0:0}m explosion after a {1:0.#} second delay. Usable once per mission.",
                    BombRules.Radius, BombRules.Countdown);
        }
        if (mode == NeedleRules.Mode && state.LockDoor == ulong.MaxValue &&
            state.Hacking == ulong.MaxValue) {
            hint = state.Needles > 0
                ? string.Format("Click LMB on a teammate within range to inject him with combat stimulants. " +
                    "Boosts speed, defense, melee damage, and stamina for {0:0}s.", NeedleRules.Seconds)
                : string.Format("OUT OF NEEDLES\nReturn to the charging dock to reload ({0:0}s per needle).", NeedleRules.RefillSeconds);
        }
        if (mode == ModuleRules.GrenadeMode && state.LockDoor == ulong.MaxValue &&
            state.Hacking == ulong.MaxValue) {
            hint = state.Grenades <= 0
                ? string.Format("Return to the charging dock to refill ({0:0}s per grenade).", GrenadeRules.RefillSeconds)
                : "Click LMB to fire a stun grenade";
        }
        if (mode == ModuleRules.PingMode && state.LockDoor == ulong.MaxValue &&
            state.Hacking == ulong.MaxValue) {
            hint = typing ? "Type the ping's label, scroll to pick red, blue or green, then press Enter or click " +
                    ControlsRules.MouseName(useButton.Value) + " to send it."
                : "CLICK LMB TO PLACE A PING. EVERYONE IN RANGE CAN SEE IT, EVEN THROUGH WALLS.";
        }
        // The too-heavy refusal is checked before the reeling state, so it shows even while a
        // grapple is attached.
        if (mode == ModuleRules.GrappleMode && state.LockDoor == ulong.MaxValue &&
            state.Hacking == ulong.MaxValue) {
            // A refusal outranks the reel-in line.
            hint = plugin.GrappleTooHeavy(state)
                ? string.Format("Too heavy to reel in: the winch only pulls scrap up to {0:0} lb.\nClick LMB to let go.",
                    GrappleRules.MaxItemPounds)
                : state.GrappleKind != GrappleKind.None
                ? "Reeling in at 20% flight speed. Click LMB to let go early.\nCosts " +
                    CostRules.Text(CostRules.GrappleReel) + " " + CostRules.Unit(CostRules.GrappleReel) + " per second while reeling."
                : "CLICK LMB ON AN ITEM OR EMPLOYEE TO PULL THEM IN. CAN ALSO YANK OPEN CABINETS AND PULL SNARE FLEAS. COSTS "
                    + CostRules.Text(CostRules.GrapplePull) + " BATTERY PER PULL";
        }
        string held = TulipSnakeRules.Status(plugin.SnakesOnDrone(state.Id));
        if (held != null) {
            hint = held;
        }
        if (plugin.HeldByLootBug(state.Id)) {
            hint = "GRABBED BY A LOOT BUG\nIt is taking the drone to its nest. Hit, stun or zap it to break free.";
        }
        if (plugin.HeldByDog(state.Id)) {
            hint = "IN AN EYELESS DOG'S JAWS\nIt will shake the drone and throw it. Stun it, or have someone hit it, to break free.";
        }
        // The self destruct takes over the hint box while it counts down.
        if (state.BombTimer > 0f) {
            // Rounded up, so 2.1 seconds left reads "3s".
            hint = string.Format("SELF DESTRUCT IN {0:0}s", Math.Ceiling(state.BombTimer));
        }
        if (HealthRules.ShowWrecked(state.Health)) {
            hint = "CRITICAL DAMAGE — RETURNING TO STATION";
        }
        // Flashes the module window for the module just reached.
        if (mode != shownMode) {
            shownMode = mode;
            moduleActive = Time.unscaledTime;
        }
        DroneHud.Draw(state, mode, hint, ModuleWindowRules.Alpha(Time.unscaledTime - moduleActive), hearingBody,
            KeyLabel("Listen"), Time.unscaledTime - listenSwapped);
        float diameter = 30f * HudTheme.UserScale;
        // The "+" reticle is drawn only for modules without their own aim markers, and never while
        // the drone is busy. The shared style's font size is put back to 20 afterwards.
        if (mode != ModuleRules.PaintMode && mode != ShotgunRules.Mode &&
            mode != ModuleRules.WeedMode && mode != ModuleRules.HealMode &&
            mode != ModuleRules.BoomboxMode && mode != BombRules.Mode && mode != NeedleRules.Mode &&
            mode != ModuleRules.GrenadeMode && mode != ModuleRules.GrappleMode && !state.Busy) {
            centreStyle.fontSize = Mathf.RoundToInt(20f * HudTheme.UserScale);
            GUI.Label(new Rect(Screen.width * 0.5f - diameter * 0.5f, Screen.height * 0.5f - diameter * 0.5f, diameter, diameter), "+", centreStyle);
            centreStyle.fontSize = 20;
        }
        // DrawControls returns the top of the control panel, which the toast and radar use to stay
        // above it.
        float above = DroneHud.DrawControls(Controls());
        DrawToast(above);
        DrawFlash();
        radar.Draw(above);
        // Hold to recall, or to self-destruct, reads as a charging bar.
        if (recallHeld > 0f && !recallSent) {
            DroneHud.DrawRecallHold(recallHeld / Rules.RecallHoldSeconds, null);
        } else if (kamikazeHeld > 0f && !kamikazeSent) {
            DroneHud.DrawRecallHold(kamikazeHeld / UpgradeRules.KamikazeHoldSeconds, "SELF-DESTRUCT");
        }
        if (typing) {
            DrawTyping();
        }
        if (camera) {
            PlayerMarkers.Draw(camera, player, state.Inside);
            targetIndicators.Draw(plugin, camera, state, mode, yaw, pitch);
            // Only one aim overlay is drawn, in the order bomb, lockpick, hack progress, then the
            // selected module's own indicator.
            if (state.BombTimer > 0f || state.BombArm > 0f) {
                DroneHud.DrawBombAim(state.BombArm, state.BombTimer);
            } else if (state.LockDoor != ulong.MaxValue) {
                DroneHud.DrawLockpickAim(state.LockRemaining);
            } else if (state.Hacking != ulong.MaxValue) {
                targetIndicators.DrawHackProgress(plugin, state);
            } else {
                if (mode == ShotgunRules.Mode) {
                    DrawShotgunAim(state);
                }
                if (mode == ModuleRules.PaintMode) {
                    targetIndicators.DrawPaint(camera, state, plugin.RenderPose(state), yaw, pitch);
                }
                if (mode == ModuleRules.WeedMode) {
                    targetIndicators.DrawWeed(camera, state, plugin.RenderPose(state), yaw, pitch);
                }
                if (mode == ModuleRules.HealMode) {
                    targetIndicators.DrawHeal(plugin, camera, state, plugin.RenderPose(state), yaw, pitch);
                }
                if (mode == ModuleRules.MagnetMode) {
                    targetIndicators.DrawMagnet(plugin, camera, state, plugin.RenderPose(state));
                }
                if (mode == ModuleRules.HackMode) {
                    targetIndicators.DrawHack(plugin, camera, state, plugin.RenderPose(state), yaw, pitch);
                }
                if (mode == ModuleRules.GrappleMode) {
                    targetIndicators.DrawGrapple(plugin, camera, state, plugin.RenderPose(state), yaw, pitch);
                }
                if (mode == NeedleRules.Mode) {
                    targetIndicators.DrawNeedle(plugin, camera, state, plugin.RenderPose(state), yaw, pitch);
                }
                if (mode == ModuleRules.GrenadeMode) {
                    targetIndicators.DrawGrenade(camera, state, plugin.RenderPose(state), yaw, pitch);
                }
            }
        }
        if (mode == DefibRules.Mode && state.Reviving != ulong.MaxValue) {
            DroneHud.DrawReviveProgress(state.ReviveProgress / Rules.ReviveSeconds);
        }
        // During the fade the camera image is drawn again over the HUD at 1 - alpha, with the
        // screen effect at the same strength, so the HUD appears as alpha rises.
        if (alpha < 1f) {
            // Fades the HUD in over the boot.
            Color previous = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, 1f - alpha);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), texture, ScaleMode.StretchToFill);
            GUI.color = previous;
            DroneScreen.Draw(screenEffect.Value, state.Charge, 1f - alpha, 0f);
        }
        // The boot text is drawn last, over everything else, for as long as bootStarted is set in
        // this session.
        if (bootStarted >= 0f) {
            BootText.Draw(Time.unscaledTime - bootStarted);
        }
    }

    internal void Link(ulong id) { linkDrone = id; linkAt = Time.unscaledTime; }
    /// <summary>
    /// Bumps to other drones, or with no session, are ignored. The yaw shake range is narrower than
    /// pitch and roll, and LateTick scales it down with time.
    /// </summary>
    internal void Bump(ulong id, float strength) {
        if (!Active || id != drone) {
            return;
        }
        bumped = Time.unscaledTime;
        bumpStrength = Mathf.Clamp01(strength);
        bumpShake = new Vector3(UnityEngine.Random.Range(-1f, 1f),
            UnityEngine.Random.Range(-0.6f, 0.6f),
            UnityEngine.Random.Range(-1f, 1f));
    }

    // The current level weather; -1 when there is no run to read it from.
    private static int Weather {
        // -1 in orbit, or when StartOfRound or TimeOfDay is missing, so the rain and fog effects
        // get no weather to show.
        get {
            return StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase ||
                TimeOfDay.Instance == null ? -1 : (int)TimeOfDay.Instance.currentLevelWeather;
        }
    }

    // True when the weather reaches the drone: outside, and not within the ship's inner room.
    private static bool Exposed(DroneState state) {
        // Inside the facility is never exposed; outside, only the ship's inner room bounds shelter
        // the drone, and missing bounds count as exposed.
        if (state.Inside) {
            return false;
        }
        StartOfRound start = StartOfRound.Instance;
        return start == null || start.shipInnerRoomBounds == null ||
            !start.shipInnerRoomBounds.bounds.Contains(state.Position);
    }

    // The HUD fades in after the boot animation; 1 when there was none.
    private float HudAlpha {
        get {
            // Sessions without a boot animation draw the HUD at full strength from the first
            // frame.
            return bootStarted >= 0f ? DockingRules.HudAlpha(Time.unscaledTime - bootStarted) : 1f;
        }
    }

    // The revive module's status line.
    private string DefibStatus(DroneState value) {
        // Checked in order: no revives left this moon, then too little battery, then the reviving
        // or aiming line. The moon count line is added only when DefibRules.UsesPerMoon is above
        // zero.
        int used = plugin.RevivesUsed;
        int cost = DefibRules.CostPoints;
        if (!DefibRules.HasUses(used)) {
            return "No revives left this moon";
        }
        string batch = DefibRules.UsesPerMoon > 0
            ? string.Format("\n{0} of {1} revives left this moon", DefibRules.Left(used), DefibRules.UsesPerMoon) : "";
        if (!DefibRules.Affordable(value.Charge, plugin.Appearance.Battery)) {
            return string.Format("Need {0} battery points to revive", cost) + batch;
        }
        return (value.Reviving != ulong.MaxValue ? string.Format("Reviving (costs {0} battery points)", cost)
            : string.Format("Hold LMB while aiming at a dead employee (costs {0} battery points)", cost)) + batch;
    }

    /// <summary>
    /// The shotgun's shells and reload around the reticle.
    /// </summary>
    private void DrawShotgunAim(DroneState state) {
        if (!camera) {
            return;
        }
        // The gun reads as ready only with shells, charge and no reload running; the no-ammo cue
        // needs an empty gun and a recent click recorded by Tick.
        float reloading = plugin.ShotgunReloadRemaining(state);
        DroneHud.DrawShotgunAim(camera, state.Shells > 0 && state.Charge > 0f && reloading <= 0f,
            state.Shells, reloading,
            state.Shells <= 0 && ShotgunRules.ShowNoAmmo(Time.unscaledTime - noAmmoClicked));
    }

    // A short red notice below the reticle.
    private void DrawFlash() {
        // Shown only while PingRules.ShowMiss allows for the time since the flash and there is
        // text.
        if (!PingRules.ShowMiss(Time.unscaledTime - flashed) || string.IsNullOrEmpty(flashText)) {
            return;
        }
        float scale = HudTheme.Scale;
        if (flashStyle == null) {
            flashStyle = new GUIStyle(GUI.skin.label) {
                alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false,
            };
        }
        // The style is built once, but its size is set on every call so a changed HUD scale takes
        // effect at once.
        flashStyle.fontSize = Mathf.RoundToInt(22f * scale);
        HudTheme.Apply(flashStyle, FontStyle.Bold, false);
        // The line sits 70 scaled pixels below the centre during a session and 120 otherwise.
        HudTheme.Label(new Rect(0f, Screen.height * 0.5f + (Active ? 70f : 120f) * scale,
            Screen.width, 32f * scale), flashText, flashStyle, new Color(1f, 0.22f, 0.18f), HudThemeRules.ShadowOffset);
    }

    // Drawn through HudTheme.ScaleAbout so the prompt follows the user's HUD scale.
    private GUIStyle toastStyle;

    /// <summary>
    /// Draws the toast above the control panel when one was drawn, otherwise 140 pixels from the
    /// bottom. Example: on a 1080-high screen with the panel top at 900, y = min(940, 835) = 835.
    /// </summary>
    private void DrawToast(float above = float.NaN) {
        // Kept above the control panel when one is drawn.
        float alpha = Rules.ToastAlpha(Time.unscaledTime - toastStarted);
        if (alpha > 0f && !string.IsNullOrEmpty(toast)) {
            Color previous = GUI.color;
            // The fade is applied by scaling GUI.color's alpha, which is put back after drawing.
            GUI.color = new Color(previous.r, previous.g, previous.b, previous.a * alpha);
            GUIStyle text = toastStyle ?? (toastStyle = HudTheme.Style(18, TextAnchor.MiddleCenter, true, FontStyle.Bold));
            float y = float.IsNaN(above) ? Screen.height - 140f : Mathf.Min(Screen.height - 140f, above - 55f - 10f);
            Matrix4x4 userScale = HudTheme.ScaleAbout(new Vector2(Screen.width * 0.5f, y + 55f),
                HudTheme.UserScale);
            try {
                HudTheme.Panel(new Rect(Screen.width * 0.5f - 300f, y, 600f, 55f), HudTheme.Accent, HudThemeRules.BackingAlpha);
                HudTheme.Label(new Rect(Screen.width * 0.5f - 285f, y + 5f, 570f, 45f), toast, text, HudTheme.Accent);
            } finally { GUI.matrix = userScale; }
            GUI.color = previous;
        }
    }
}
}

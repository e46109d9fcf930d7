/*
 * Runs the local client's first-person drone view, from opening it to tearing it down. Each frame,
 * Tick looks in the plugin's fleet for a drone whose pilot is this client. If it finds one, Start
 * takes over the terminal screen, hides the player's HUD canvases, and builds a camera that
 * renders to a texture and carries its own audio listener. While the view is active, Tick sends
 * throttled control commands and LateTick places the camera from the drone's render pose. Draw
 * paints the texture and the IMGUI overlay, and Stop undoes each takeover step. TerminalCommand
 * handles the terminal's drone list, recall and launch commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UtilityDrone
{
    /// <summary>
    /// State captured in Start is held until Stop's finally block clears it, and Active depends
    /// only on the drone field.
    /// </summary>
    sealed class PilotView
    {
        readonly Plugin plugin;
        readonly ConfigEntry<float> sensitivity;
        readonly ConfigEntry<int> useButton, scanButton;
        /// <summary>
        /// Filled in the constructor with nine named bindings; Down and Press index it directly, so
        /// any name they are passed must be one of those nine.
        /// </summary>
        readonly Dictionary<string, ConfigEntry<Key>> keys = new Dictionary<string, ConfigEntry<Key>>();
        /// <summary>
        /// Cleared in Stop and drawn each frame in Draw against the drone camera.
        /// </summary>
        readonly DroneTargetIndicators targetIndicators = new DroneTargetIndicators();
        Terminal terminal;
        PlayerControllerB player;
        GameObject mount;
        Camera camera;
        RenderTexture texture;
        GameObject promptCanvas;
        TextMeshProUGUI doorPrompt;
        DroneScanner scanner;
        /// <summary>
        /// Holds the listeners that Start disabled, so that Stop can turn exactly those back on.
        /// </summary>
        AudioListener[] listeners = Array.Empty<AudioListener>();
        (Canvas Canvas, bool Enabled)[] nativeHudCanvases = Array.Empty<(Canvas, bool)>();
        /// <summary>
        /// ulong.MaxValue is the "no drone" sentinel, and Active compares against it.
        /// </summary>
        ulong drone = ulong.MaxValue;
        /// <summary>
        /// The first three hold the terminal's UI state as it was before Start, for Stop to
        /// restore; lamp is the headlight toggle sent with every command.
        /// </summary>
        bool canvasEnabled, interactable, readOnly, lamp = true;
        string toast = "";
        /// <summary>
        /// Both start far in the past, so the first Feedback call is never blocked by the 8-second
        /// repeat window.
        /// </summary>
        float toastStarted = -100f, lastFeedback = -100f;
        GameObject selected;
        CursorLockMode cursorLock;
        bool cursorVisible;
        /// <summary>
        /// The token must match the fleet state's token or Tick closes the view; viewEpoch records
        /// the last state epoch whose look angles were adopted.
        /// </summary>
        uint token, viewEpoch;
        /// <summary>
        /// nextInput is the earliest unscaled time at which a plain movement command may be sent
        /// again.
        /// </summary>
        float nextInput, yaw, pitch;
        /// <summary>
        /// The selected module index; Draw treats a negative value as "no modules installed".
        /// </summary>
        int mode;
        /// <summary>
        /// Re-entrancy guard so a nested Stop call during teardown returns immediately.
        /// </summary>
        bool stopping;
        GUIStyle style, centreStyle, reviveStyle;
        internal bool Active => drone != ulong.MaxValue;
        internal bool ZapHeld => Active && mode == 0 && Use?.isPressed == true;
        /// <summary>
        /// Falls back to the local player's gameplay camera when no drone is being piloted, and to
        /// null when there is no local player.
        /// </summary>
        internal Camera RenderCamera => Active ? camera : plugin.Local ? plugin.Local.gameplayCamera : null;
        /// <summary>
        /// Setting value 1 selects the right button, 2 the middle, and anything else the left; the
        /// result is null when no mouse is present.
        /// </summary>
        ButtonControl Use => Mouse.current == null ? null : useButton.Value == 1 ? Mouse.current.rightButton : useButton.Value == 2 ? Mouse.current.middleButton : Mouse.current.leftButton;
        int ScanButton => Rules.ScanButton(useButton.Value, scanButton.Value);
        ButtonControl Scan => Mouse.current == null ? null : ScanButton == 1 ? Mouse.current.rightButton : ScanButton == 2 ? Mouse.current.middleButton : Mouse.current.leftButton;
        /// <summary>
        /// Ignores a repeat of the toast currently shown if it is still within 8 seconds of the
        /// last accepted call; otherwise restarts the display timer.
        /// </summary>
        internal void Feedback(string text)
        {
            if (text == toast && Time.unscaledTime - lastFeedback < 8f) return;
            toast = text;
            toastStarted = lastFeedback = Time.unscaledTime;
        }
        /// <summary>
        /// For the drone this client is piloting, replaces the render angles with the look angles
        /// read from the mouse here, not the synced ones.
        /// </summary>
        internal void LocalLook(ulong id, ref float renderYaw, ref float renderPitch)
        {
            if (Active && drone == id) { renderYaw = yaw; renderPitch = pitch; }
        }
        internal PilotView(Plugin owner, ConfigFile config)
        {
            plugin = owner;
            // Reads ConfigFile's non-public OrphanedEntries through reflection, so the three
            // removed keys also drop out of the orphaned values and are not written back by Save;
            // if the property is absent, this stays null and that step is skipped.
            var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config) as IDictionary<ConfigDefinition, string>;
            foreach (var removed in new[] { "CycleModule", "Unload", "OpenCargo" })
            {
                var definition = new ConfigDefinition("Controls", removed);
                config.Remove(definition);
                orphans?.Remove(definition);
            }
            // Binds the nine control keys under the Controls section, each with its default key
            // and a description built from its name.
            foreach (var item in new[] { ("Forward", Key.W), ("Backward", Key.S), ("Left", Key.A), ("Right", Key.D), ("Ascend", Key.Space), ("Descend", Key.LeftCtrl), ("Interact", Key.E), ("Headlight", Key.F), ("Exit", Key.Escape) })
                keys[item.Item1] = config.Bind("Controls", item.Item1, item.Item2, "Drone " + item.Item1 + " key.");
            sensitivity = config.Bind("Controls", "MouseSensitivity", 0.12f, new ConfigDescription("Drone camera sensitivity.", new AcceptableValueRange<float>(0.02f, 0.5f)));
            useButton = config.Bind("Controls", "UseMouseButton", 0, new ConfigDescription("0 = left, 1 = right, 2 = middle.", new AcceptableValueRange<int>(0, 2)));
            scanButton = config.Bind("Controls", "ScanMouseButton", 1, new ConfigDescription("Scan: 0 = left, 1 = right, 2 = middle. If this matches the module button, scan uses middle mouse (or right if the module uses middle).", new AcceptableValueRange<int>(0, 2)));
            // Persists the removals and any newly bound defaults to disk.
            config.Save();
        }
        /// <summary>
        /// Reports false when there is no keyboard or the key is bound to Key.None, so setting a
        /// key to None disables that control.
        /// </summary>
        bool Down(string name) => Keyboard.current != null && keys[name].Value != Key.None && Keyboard.current[keys[name].Value].isPressed;
        bool Press(string name) => Keyboard.current != null && keys[name].Value != Key.None && Keyboard.current[keys[name].Value].wasPressedThisFrame;
        internal void Tick()
        {
            // The extra MaxValue test keeps an unpiloted drone from matching if LocalId itself
            // holds the sentinel.
            var state = plugin.Fleet.Values.FirstOrDefault(s => s.Pilot == plugin.LocalId && s.Pilot != ulong.MaxValue);
            // Reached when the fleet says this client is pilot but the view is not open yet, for
            // example just after a launch request is accepted.
            if (!Active && state != null)
            {
                var candidate = plugin.Local;
                // Without a live local player who is still at the terminal, the view cannot open,
                // so an Op 6 command for that drone and token is submitted and the tick ends.
                if (!candidate || candidate.isPlayerDead || !candidate.inTerminalMenu) { plugin.Submit(new Command { Op = 6, Drone = state.Id, Token = state.Token }); return; }
                try { Start(state); }
                catch (Exception error) { plugin.Report("Drone camera failed", error); Stop(true); Plugin.Tip("Unable to open drone camera."); }
                // Start returns without setting drone when the terminal or its UI pieces are
                // missing, and the pilot slot is then released here as well.
                if (!Active) plugin.Submit(new Command { Op = 6, Drone = state.Id, Token = state.Token });
            }
            if (!Active) return;
            var current = state;
            // The view closes if the drone lost this pilot, a different drone or token is now
            // current, or the player died or left the terminal.
            if (current == null || current.Id != drone || current.Token != token || !player || player.isPlayerDead || !player.inTerminalMenu || !terminal) { Stop(true); return; }
            if (Press("Exit")) { Stop(true); return; }
            // Re-validates the module index against the installed modules every tick; selectedMode
            // keeps that value so a scroll change later in the tick can be detected.
            mode = ModuleRules.Select(plugin.Appearance.Modules, mode);
            int selectedMode = mode;
            // When the state's epoch changes, the local look angles are overwritten with the
            // state's yaw and pitch.
            if (current.Epoch != viewEpoch) { viewEpoch = current.Epoch; yaw = current.Yaw; pitch = current.Pitch; }
            if (Mouse.current != null)
            {
                var delta = Mouse.current.delta.ReadValue();
                yaw += delta.x * sensitivity.Value;
                // Moving the mouse up lowers pitch and tilts the view up, within ±70 degrees; for
                // example, delta.y 10 at sensitivity 0.12 subtracts 1.2 degrees.
                pitch = Mathf.Clamp(pitch - delta.y * sensitivity.Value, -70f, 70f);
                // Any scroll step larger than 1 in either direction advances to the next module.
                if (Mathf.Abs(Mouse.current.scroll.ReadValue().y) > 1f) mode = ModuleRules.Next(plugin.Appearance.Modules, mode);
            }
            if (Press("Headlight")) lamp = !lamp;
            var scan = Scan;
            // LateTick runs first so the camera is in its current pose when the scanner is created
            // or pinged.
            if (scan?.wasPressedThisFrame == true && camera)
            {
                try { LateTick(); if (scanner == null) scanner = new DroneScanner(plugin, camera); scanner.Ping(); }
                catch (Exception error) { plugin.Report("Drone scan failed", error); Plugin.Tip("Unable to start scanner."); }
            }
            // Later checks override earlier ones: a Use press beats an Interact press, which beats
            // plain input.
            var operation = Op.Input;
            if (Press("Interact")) operation = Op.Interact;
            var use = Use;
            if (use?.wasPressedThisFrame == true) operation = Op.Use;
            // Ends the local shock effect whenever zap mode is not active with the use button
            // held.
            if (!ZapHeld) plugin.EndLocalShock(drone);
            // Plain input is sent at most about 30 times a second, while Interact, Use, a use
            // release or a module change are sent at once.
            if (Time.unscaledTime < nextInput && operation == Op.Input && use?.wasReleasedThisFrame != true && mode == selectedMode) return;
            nextInput = Time.unscaledTime + .033333335f;
            // Each movement axis is -1, 0 or 1 from its pair of keys, and yaw is wrapped into 0 to
            // 360 (for example, 370 becomes 10); Fire needs the selected module installed and the
            // use button held.
            plugin.Submit(new Command { Op = (int)operation, Drone = drone, Token = token, Yaw = Mathf.Repeat(yaw, 360f), Pitch = pitch, X = (Down("Right") ? 1 : 0) - (Down("Left") ? 1 : 0), Z = (Down("Forward") ? 1 : 0) - (Down("Backward") ? 1 : 0), Y = (Down("Ascend") ? 1 : 0) - (Down("Descend") ? 1 : 0), Mode = mode, Fire = ModuleRules.Has(plugin.Appearance.Modules, mode) && use?.isPressed == true, Lamp = lamp, Boost = Keyboard.current?.leftShiftKey.isPressed ?? false });
        }
        void Start(DroneState s)
        {
            player = plugin.Local;
            terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            // Returns before drone is set, so Active stays false and nothing else has been changed
            // yet.
            if (!player || !terminal || !terminal.terminalUIScreen || !terminal.screenText) return;
            drone = s.Id; token = s.Token; viewEpoch = s.Epoch; yaw = s.Yaw; pitch = s.Pitch; mode = ModuleRules.Select(plugin.Appearance.Modules, s.Mode); lamp = s.Lamp;
            canvasEnabled = terminal.terminalUIScreen.enabled; interactable = terminal.screenText.interactable; readOnly = terminal.screenText.readOnly;
            // The terminal's own text field is not remembered as the selection, so Stop will not
            // refocus it.
            selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null; if (selected == terminal.screenText.gameObject) selected = null;
            // Turns off terminal typing and hides the terminal screen while the view is open.
            terminal.screenText.DeactivateInputField(false); terminal.screenText.interactable = false; terminal.screenText.readOnly = true; terminal.terminalUIScreen.enabled = false;
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null);
            CaptureNativeHud(player.playerHudUIContainer);
            HideNativeHud();
            cursorLock = Cursor.lockState; cursorVisible = Cursor.visible; Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            // Copies the gameplay camera's settings, then uses a near clip of 0.05 so close
            // geometry is not cut off.
            mount = new GameObject("Utility drone pilot camera"); camera = mount.AddComponent<Camera>(); camera.CopyFrom(player.gameplayCamera); camera.nearClipPlane = .05f;
            // Resolution is capped at 1920×1080, so a 2560×1440 screen renders at 1920×1080 and
            // Draw stretches it to fill the screen.
            texture = new RenderTexture(Mathf.Min(Screen.width, 1920), Mathf.Min(Screen.height, 1080), 24); texture.Create(); camera.targetTexture = texture; camera.enabled = true;
            if (player.cursorTip)
            {
                promptCanvas = new GameObject("Drone native interaction prompt", typeof(RectTransform), typeof(Canvas));
                int uiLayer = LayerMask.NameToLayer("UI");
                // Adds the UI layer to the camera's culling mask so the screen-space-camera prompt
                // canvas shows up in the drone render.
                if (uiLayer >= 0) { promptCanvas.layer = uiLayer; camera.cullingMask |= 1 << uiLayer; }
                var canvas = promptCanvas.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceCamera; canvas.worldCamera = camera; canvas.planeDistance = .15f; canvas.sortingOrder = 10000;
                // Clones the player's own cursor tip, so the door prompt uses the game's text
                // styling.
                doorPrompt = UnityEngine.Object.Instantiate(player.cursorTip, promptCanvas.transform, false);
                doorPrompt.gameObject.SetActive(true); doorPrompt.enabled = true; doorPrompt.raycastTarget = false;
                doorPrompt.alignment = TextAlignmentOptions.Center; doorPrompt.enableAutoSizing = false; doorPrompt.fontSize = 32f;
                var r = doorPrompt.rectTransform; r.pivot = r.anchorMax = r.anchorMin = new Vector2(.5f, .5f); r.localScale = Vector3.one; r.anchoredPosition = new Vector2(0f, -65f); r.sizeDelta = new Vector2(900f, 140f); doorPrompt.text = "";
            }
            // Passing true includes inactive objects; only listeners that were enabled are
            // disabled, leaving the drone's new listener as the one in use.
            listeners = UnityEngine.Object.FindObjectsOfType<AudioListener>(true).Where(l => l.enabled).ToArray();
            foreach (var l in listeners) l.enabled = false;
            mount.AddComponent<AudioListener>().enabled = true;
            LateTick();
        }
        internal void LateTick()
        {
            // Does nothing unless the view is active, the camera exists and the drone is still in
            // the fleet.
            if (!Active || !camera || !plugin.Fleet.TryGetValue(drone, out var s)) return;
            // Applied on every call, not just in Start, so captured canvases that become enabled
            // again between frames are hidden again.
            HideNativeHud();
            var pose = plugin.RenderPose(s);
            var body = new Vector3(pose.X, pose.Y, pose.Z);
            // The camera sits CameraHeight above the render pose and CameraForward along the
            // current look direction.
            camera.transform.position = body + Vector3.up * DroneModel.CameraHeight + Quaternion.Euler(pitch, yaw, 0) * Vector3.forward * DroneModel.CameraForward;
            camera.transform.rotation = Quaternion.Euler(pitch, yaw, 0);
            // Resets the matrices so the camera derives view and culling from the transform just
            // set.
            camera.ResetWorldToCameraMatrix(); camera.ResetCullingMatrix();
            if (doorPrompt)
            {
                var marker = plugin.Marker(drone);
                // Combines the rendered position with the local look angles so door tests use what
                // the pilot currently sees.
                var probe = new DroneState { Position = body, Yaw = yaw, Pitch = pitch, Inside = s.Inside };
                var door = marker ? World.DoorTarget(probe, marker.transform, 3.5f) : null;
                var trigger = door == null ? null : door.doorTrigger ? door.doorTrigger : door.doorTriggerB;
                // Lockpicking needs module 2 and the same door within 2.5 m, closer than the 3.5 m
                // range used for door prompts.
                bool lockpick = mode == 2 && marker && door && World.DoorTarget(probe, marker.transform, 2.5f) == door;
                // Prompt order: lockpick status for a locked door in range, then the trigger's
                // hover tip (its disabled tip if locked or not interactable), then an entrance
                // prompt, else empty.
                doorPrompt.text = lockpick && door.isLocked ? (s.LockDoor != ulong.MaxValue ? $"Lockpicking: {s.LockRemaining:F1}s" : "Use lockpicker : [LMB]") : trigger ? Rules.DoorPrompt(door.isLocked || !trigger.interactable ? trigger.disabledHoverTip : trigger.hoverTip) : marker && World.EntranceTarget(probe, marker.transform) ? Rules.EntrancePrompt(s.Inside) : "";
            }
            // A scanner failure disposes and drops the scanner but leaves the drone view running.
            if (scanner != null) { var marker = plugin.Marker(drone); if (marker) try { scanner.Tick(marker.transform); } catch (Exception e) { scanner.Dispose(); scanner = null; plugin.Report("Drone scan display failed", e); Plugin.Tip("Scanner interrupted. Drone control is still available."); } }
            // Deactivates the terminal input field on every call so it cannot take keyboard input
            // while piloting.
            if (terminal && terminal.screenText) terminal.screenText.DeactivateInputField(false);
        }

        void CaptureNativeHud(Transform container)
        {
            // Restores and clears any earlier capture first, so recapturing never saves
            // already-hidden canvases as their original state.
            RestoreNativeHud();
            if (!container) return;
            var canvases = container.GetComponentsInChildren<Canvas>(true).ToList();
            var owner = container.GetComponentsInParent<Canvas>(true).FirstOrDefault();
            // Adds the nearest ancestor canvas; the Contains check avoids a duplicate when that
            // canvas is on the container itself.
            if (owner && !canvases.Contains(owner)) canvases.Add(owner);
            nativeHudCanvases = canvases.Select(c => (c, c.enabled)).ToArray();
        }
        void HideNativeHud()
        {
            foreach (var entry in nativeHudCanvases)
                if (entry.Canvas && entry.Canvas.enabled) entry.Canvas.enabled = false;
        }
        void RestoreNativeHud()
        {
            // Null checks skip canvases destroyed since capture; clearing the array makes a second
            // call do nothing.
            foreach (var entry in nativeHudCanvases)
                if (entry.Canvas) entry.Canvas.enabled = entry.Enabled;
            nativeHudCanvases = Array.Empty<(Canvas, bool)>();
        }
        internal void Stop(bool notify)
        {
            if (!Active || stopping) return;
            stopping = true;
            try
            {
                // notify false skips the Op 6 release command and only tears down locally.
                if (notify) plugin.Submit(new Command { Op = 6, Drone = drone, Token = token });
                plugin.EndLocalShock(drone);
                targetIndicators.Reset();
                scanner?.Dispose();
                scanner = null;
                // Disabling before Destroy stops rendering at once, since Unity defers destruction
                // to the end of the frame.
                if (camera) camera.enabled = false; if (mount) { mount.SetActive(false); UnityEngine.Object.Destroy(mount); }
                if (promptCanvas) { promptCanvas.SetActive(false); UnityEngine.Object.Destroy(promptCanvas); }
                if (texture) { texture.Release(); UnityEngine.Object.Destroy(texture); }
                foreach (var l in listeners) if (l) l.enabled = true;
                RestoreNativeHud();
                if (terminal)
                {
                    if (terminal.terminalUIScreen) terminal.terminalUIScreen.enabled = canvasEnabled;
                    if (terminal.screenText) { terminal.screenText.interactable = interactable; terminal.screenText.readOnly = readOnly; }
                    if (EventSystem.current && selected) EventSystem.current.SetSelectedGameObject(selected);
                    // If QuitTerminal throws, the player is at least taken out of the terminal
                    // menu.
                    if (player && player.inTerminalMenu) { try { terminal.QuitTerminal(true); } catch { player.inTerminalMenu = false; } }
                }
                Cursor.lockState = cursorLock; Cursor.visible = cursorVisible;
            }
            finally
            {
                // Runs even if a teardown step threw, so Active becomes false and the cursor of
                // shared state is reset either way.
                RestoreNativeHud();
                drone = ulong.MaxValue;
                token = 0;
                mount = null; camera = null; texture = null; promptCanvas = null; doorPrompt = null; terminal = null; player = null; selected = null;
                listeners = Array.Empty<AudioListener>(); stopping = false;
            }
        }
        internal string TerminalCommand(Terminal source, string command)
        {
            // Every command is refused until the plugin reports fleet state as synchronized.
            if (!plugin.StateSynchronized) return "Drone state has not synchronized with the host. Check that everyone has the same build.\n\n";
            // Drone numbers shown to the player are 1-based positions in this list of deployed or
            // docked drones, sorted by id.
            var active = plugin.Fleet.Values.Where(s => s.Deployed || s.Docked).OrderBy(s => s.Id).ToArray();
            var words = command.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 2 && words[1].Equals("list", StringComparison.OrdinalIgnoreCase))
                return active.Length == 0 ? "Purchase DRONE STATION from the ship upgrades store.\n\n" : string.Join("\n", active.Select((s, i) => $"DRONE {i + 1}: {s.Charge:P0} battery, {(s.Returning ? "returning to station" : s.Docked ? (s.Charge >= 1f ? "docked / ready" : "docked / charging") : s.Pilot == ulong.MaxValue ? "available" : "in use")}")) + "\n\n";
            if (words.Length == 2 && (words[1].Equals("recall", StringComparison.OrdinalIgnoreCase) || words[1].Equals("dock", StringComparison.OrdinalIgnoreCase)))
            {
                if (active.Length == 0) return "No drone available.\n\n";
                // Recall targets the lowest-id active drone that is not docked, else the lowest-id one.
                var recall = active.FirstOrDefault(s => !s.Docked) ?? active[0];
                plugin.Submit(new Command { Op = (int)Op.Recall, Drone = recall.Id }); return "Drone return requested.\n\n";
            }
            // "drone" alone selects index 0 and "drone 2" selects index 1, while "drone 0" or a
            // non-number gets the usage text.
            int index = 0; if (words.Length > 1 && (!int.TryParse(words[1], out int parsed) || (index = parsed - 1) < 0)) return "Use DRONE, DRONE LIST, or DRONE RECALL.\n\n";
            if (index >= active.Length) return "No drone available. Purchase DRONE STATION from the store.\n\n";
            if (!plugin.Local || !plugin.Local.isInHangarShipRoom) return "Use the drone from the ship.\n\n";
            if (!StartOfRound.Instance || !StartOfRound.Instance.shipHasLanded || StartOfRound.Instance.shipIsLeaving) return "Land the ship first.\n\n";
            if (active[index].Returning) return "Drone is returning to its charging station.\n\n";
            if (active[index].Docked && !DockingRules.CanLaunch(true, false, active[index].Charge)) return $"Drone charging: {Rules.BatteryPercent(active[index].Charge)}% ({DockingRules.ChargeSecondsLeft(active[index].Charge)}s remaining).\n\n";
            if (active[index].Pilot != ulong.MaxValue) return "This drone is already in use.\n\n";
            // Only requests control; the view itself opens in Tick once the fleet state lists this
            // client as pilot.
            plugin.Submit(new Command { Op = (int)Op.Drive, Drone = active[index].Id }); return "Connecting to drone...\n\n";
        }
        internal void Draw()
        {
            // With no active view, only a fading toast can be shown.
            if (!Active) { DrawToast(); return; }
            if (!texture || !plugin.Fleet.TryGetValue(drone, out var s)) return;
            GUI.depth = -100;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), texture, ScaleMode.StretchToFill);
            // Styles are built lazily here because GUI.skin is only usable during IMGUI calls.
            if (style == null) style = new GUIStyle(GUI.skin.label) { fontSize = 20, wordWrap = true, normal = { textColor = new Color(.55f, 1, .65f) } };
            if (centreStyle == null) centreStyle = new GUIStyle(style) { alignment = TextAnchor.MiddleCenter };
            // Status order: empty battery, lockpicking, revive module, lockpick module, active
            // zapping, then the default zap hint.
            string action = s.Charge <= 0 ? "BATTERY EMPTY — RETURNING TO STATION" : s.LockDoor != ulong.MaxValue ? $"LOCKPICKING — MOVEMENT LOCKED\n{s.LockRemaining:F1}s remaining\nCosts 5% of max battery on completion" : mode == 1 ? (s.Charge < .25f ? "Need 25% battery to revive" : s.Reviving != ulong.MaxValue ? "Reviving (costs 25% of max battery)" : "Hold LMB while aiming at a dead employee (costs 25% of max battery)") : mode == 2 ? "Press LMB at a locked door (10 seconds; costs 5% of max battery on completion)" : s.Zapping ? "STUNNING" : "Hold LMB to continually zap an enemy (10m range, costs 1% of max battery per second)";
            // Paint mode overrides the hint unless the battery is empty or a lockpick is running.
            if (mode == 3 && s.Charge > 0 && s.LockDoor == ulong.MaxValue) action = "Hold LMB to spray paint (unlimited supply)";
            // A negative mode overrides every other hint.
            if (mode < 0) action = "Install modules at the charging station.";
            DroneHud.Draw(s, mode, action);
            // The centre crosshair is hidden in paint mode.
            if (mode != 3) GUI.Label(new Rect(Screen.width * .5f - 15, Screen.height * .5f - 15, 30, 30), "+", centreStyle);
            DrawToast();
            GUI.Box(new Rect(15, Screen.height - 72, Screen.width - 30, 57), "");
            GUI.Label(new Rect(30, Screen.height - 65, Screen.width - 60, 50), "E: Interact | Mouse Wheel: Swap module | RMB: Scan | F: Light | Esc/Tab: Exit drone view\nW/A/S/D: Movement | Space/LeftCtrl: Up/Down | Left Shift: 2X Speed (2x battery cost)", style);
            if (camera)
            {
                PlayerMarkers.Draw(camera, player);
                targetIndicators.Draw(plugin, camera, s, mode, yaw, pitch);
                if (mode == 3) targetIndicators.DrawPaint(camera, s, plugin.RenderPose(s), yaw, pitch);
            }
            if (mode == 1 && s.Reviving != ulong.MaxValue && s.Charge >= .25f)
            {
                if (reviveStyle == null) reviveStyle = new GUIStyle(centreStyle) { fontSize = 32, fontStyle = FontStyle.Bold };
                // The countdown assumes a 5-second revive, so progress 3.2 shows 1.8s and values
                // past 5 show 0.0s.
                var remaining = Mathf.Max(0f, 5f - s.ReviveProgress);
                var rect = new Rect(Screen.width * .5f - 200, Screen.height * .5f + 25, 400, 100);
                var normal = GUI.color;
                GUI.color = new Color(0, 0, 0, .8f);
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
                GUI.color = normal;
                GUI.Label(rect, $"REVIVING\n{remaining:F1}s remaining", reviveStyle);
            }
        }
        void DrawToast()
        {
            // Opacity comes from the time since toastStarted.
            float alpha = Rules.ToastAlpha(Time.unscaledTime - toastStarted);
            if (alpha <= 0 || string.IsNullOrEmpty(toast)) return;
            var normal = GUI.color;
            GUI.color = new Color(normal.r, normal.g, normal.b, normal.a * alpha);
            // A new style is built on each call that draws a toast.
            var toastStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true, fontSize = 18 };
            GUI.Box(new Rect(Screen.width * .5f - 300, Screen.height - 140, 600, 55), "");
            GUI.Label(new Rect(Screen.width * .5f - 285, Screen.height - 135, 570, 45), toast, toastStyle);
            GUI.color = normal;
        }
        /// <summary>
        /// Uses the same pilot test as the fleet search at the top of Tick.
        /// </summary>
        bool IsLocalPilot(DroneState s) => s.Pilot == plugin.LocalId && s.Pilot != ulong.MaxValue;
    }
}

/*
 * Lets the local player open a drone's cargo UI by pressing Interact or E while aiming at an
 * object whose network id is in the fleet. It also keeps the game's own grab and cursor hint off
 * drone objects. Tick opens the view, saving the cursor state and the player's move and look
 * disable flags, and Close restores them. While the view is open, a door-open message is resent
 * every half second. UI callbacks become throttled StoreCargo and RemoveCargo submissions, and
 * TerminalPatch sends pilot commands typed at the terminal to the drone view.
 */
namespace UtilityDrone;

using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

internal sealed class StorageView(Plugin plugin)
{
    internal bool Active => opened != ulong.MaxValue;
    private InputAction? Interact => IngamePlayerSettings.Instance ? IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact", false) : null;
    private readonly Plugin plugin = plugin;
    /// <summary>
    /// ulong.MaxValue means none; Active is true exactly while opened names a drone.
    /// </summary>
    private ulong opened = ulong.MaxValue, aimed = ulong.MaxValue;
    private bool allowNativeGrab;
    private CursorLockMode previousLock;
    private bool previousCursor;
    private readonly Dictionary<string, bool> previousFlags = [];
    private PlayerControllerB player = null!;
    private float nextClick, nextDoorHeartbeat;
    private DroneCargoUI? cargoUI;
    /// <summary>
    /// Raycasts from the gameplay camera, using the player's private interact mask and grab
    /// distance read by reflection. Returns the GrabbableObject above the hit collider, or null on
    /// a miss; distance is written only when something is hit.
    /// </summary>
    internal GrabbableObject? NativeTarget(PlayerControllerB local, out float distance)
    {
        distance = float.PositiveInfinity;
        var camera = local.gameplayCamera.transform;
        var mask = (int) AccessTools.Field(typeof(PlayerControllerB), "interactableObjectsMask").GetValue(local);
        var grab = (float) AccessTools.Field(typeof(PlayerControllerB), "grabDistance").GetValue(local);
        return !Physics.Raycast(camera.position, camera.forward, out var hit, grab, mask)
            ? null : (distance = hit.distance, hit.collider.GetComponentInParent<GrabbableObject>()).Item2;
    }
    private const string NativeHint = "Open cargo : [E]";
    private bool ownsHint;
    /// <summary>
    /// Returns a drone only when the player is free to interact and aims at an unheld object whose
    /// network id is a fleet key.
    /// </summary>
    private DroneState? LookingDrone(PlayerControllerB? local)
    {
        if (!local || local.isPlayerDead || local.inTerminalMenu || local.isTypingChat || local.quickMenuManager.isMenuOpen || plugin.View.Active || plugin.DockUI.Active)
            return null;
        var target = NativeTarget(local, out _);
        return target && !target!.isHeld && plugin.Fleet.TryGetValue(target.NetworkObjectId, out var drone)
            ? drone : null;
    }
    internal bool CanReachItem(PlayerControllerB local, GrabbableObject item)
    {
        var eye = local == plugin.Local ? local.gameplayCamera.transform.position : local.transform.position + Vector3.up * 1.5f;
        var col = item.GetComponent<Collider>();
        var target = col ? col.ClosestPoint(eye) : item.transform.position;
        var grab = (float) AccessTools.Field(typeof(PlayerControllerB), "grabDistance").GetValue(local);
        var to = target - eye;
        var distance = to.magnitude;
        if (distance > grab) return false;
        var mask = (int) AccessTools.Field(typeof(PlayerControllerB), "interactableObjectsMask").GetValue(local);
        // The item is reachable if it is within 1 mm of the eye, if nothing blocks the ray, or if
        // the first hit belongs to the item. The ray runs 0.01 past the target, e.g. 2.51 for a
        // point 2.5 away, so the item's own surface can be the hit.
        return distance <= 0.001f || !Physics.Raycast(eye, to, out var hit, distance + 0.01f, mask, QueryTriggerInteraction.UseGlobal)
            || hit.collider.transform.IsChildOf(item.transform);
    }
    internal bool OwnsCargoInput(PlayerControllerB? local)
    {
        if (!local || local != plugin.Local || plugin.View.Active) return false;
        if (Active) return true;
        var item = NativeTarget(local, out _);
        return item && item!.GetComponent<DroneMarker>() && !item.isHeld;
    }
    internal void CancelCargoHold(PlayerControllerB local)
    {
        if (local.isHoldingInteract)
            AccessTools.Method(typeof(PlayerControllerB), "StopHoldInteractionOnTrigger").Invoke(local, null);
    }
    /// <summary>
    /// The checks run in order. For the local player, an open dock UI or aiming at any DroneMarker
    /// object blocks the grab outright. Remote players and grabs made inside NativePickup pass, and
    /// so does aiming at an ordinary item with the view closed. Any other case is left to
    /// Rules.BlockImmediateGrab.
    /// </summary>
    internal bool BlockNativeGrab(PlayerControllerB local)
    {
        if (local == plugin.Local && plugin.DockUI.Active) return true;
        if (local == plugin.Local)
        {
            var pilotTarget = NativeTarget(local, out _);
            if (pilotTarget && pilotTarget!.GetComponent<DroneMarker>())
                return true;
        }
        if (allowNativeGrab || local != plugin.Local) return false;
        var item = NativeTarget(local, out _);
        var marked = item && item!.GetComponent<DroneMarker>() && !item.isHeld;
        if (item && !marked && !Active) return false;
        if (!Rules.BlockImmediateGrab(marked ? item : null, false, Active, allowNativeGrab)) return false;
        if (nativePress == ulong.MaxValue)
            nativePress = marked ? item!.NetworkObjectId : ulong.MaxValue;
        return true;
    }
    private ulong nativePress = ulong.MaxValue;
    internal void Tick()
    {
        var local = plugin.Local;
        var press = Interact?.WasPressedThisFrame() == true || Keyboard.current?.eKey.wasPressedThisFrame == true;
        var collapsed = press;
        if (plugin.DockUI.Active)
            return;
        if (Active)
        {
            nativePress = ulong.MaxValue;
            DroneState? viewed = null;
            // Closes when the player has changed, the drone is gone or access is lost, or on a
            // repeat press (the same key toggles the view), Escape, or a drone view taking over.
            if ((!local || local != player || !plugin.Fleet.TryGetValue(opened, out viewed) || !plugin.CanAccessStorage(viewed, local)) || collapsed || Keyboard.current?.escapeKey.wasPressedThisFrame == true || plugin.View.Active)
            {
                Close();
                return;
            }
            // The saved flags are set true again on every frame while the view stays open.
            foreach (var flag in previousFlags)
                AccessTools.Field(typeof(PlayerControllerB), flag.Key)?.SetValue(local, true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            if (Time.unscaledTime >= nextDoorHeartbeat)
                NotifyDoors(true);
            cargoUI?.Tick(viewed);
        }
        else
        {
            aimed = ulong.MaxValue;
            if (!local) { nativePress = ulong.MaxValue; return; }
            var drone = LookingDrone(local);
            if (drone is null || !plugin.CanAccessStorage(drone, local))
            {
                if (drone is not null && press) Plugin.Tip("Move closer to the drone to open cargo.");
                nativePress = ulong.MaxValue; return;
            }
            aimed = drone.Id;
            nativePress = ulong.MaxValue;
            if (!press)
                return;
            // Save the cursor state and the original flag values before overriding them, so Close
            // can restore what was there.
            opened = aimed;
            player = local;
            previousLock = Cursor.lockState;
            previousCursor = Cursor.visible;
            foreach (var name in new[] { "disableMoveInput", "disableLookInput" })
            {
                var field = AccessTools.Field(typeof(PlayerControllerB), name);
                if (field is null) continue;
                previousFlags[name] = (bool) field.GetValue(player);
                field.SetValue(player, true);
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // If the UI cannot be built, Close undoes the input and cursor changes already made.
            try { cargoUI = new DroneCargoUI(plugin, StoreHeld, TakeItem, Close); NotifyDoors(true); }
            catch (Exception exception) { plugin.Report("Unable to open native drone cargo UI", exception); Close(); Plugin.Tip("Unable to open cargo UI. Check the log."); }
        }
    }
    /// <summary>
    /// Calls the game's BeginGrabObject by reflection. allowNativeGrab lets this grab past
    /// BlockNativeGrab, and the interact ray is rebuilt from the camera, which can first be turned
    /// toward the item's box-collider center. The finally block restores the flag, the camera
    /// rotation and the saved ray even if the call throws.
    /// </summary>
    private void NativePickup(GrabbableObject item, PlayerControllerB local, bool focusCargoItem = false)
    {
        if (item.GetComponent<DroneMarker>()) return;
        var rayField = AccessTools.Field(typeof(PlayerControllerB), "interactRay");
        var savedRay = rayField.GetValue(local);
        var camera = local.gameplayCamera.transform;
        var savedRotation = camera.rotation;
        try
        {
            allowNativeGrab = true;
            Physics.SyncTransforms();
            var box = item.GetComponent<BoxCollider>();
            var target = box ? item.transform.TransformPoint(box.center) : item.transform.position;
            if (focusCargoItem)
                camera.rotation = Quaternion.LookRotation(target - camera.position);
            rayField.SetValue(local, new Ray(camera.position, camera.forward));
            AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject").Invoke(local, null);
        }
        finally
        {
            allowNativeGrab = false;
            camera.rotation = savedRotation;
            rayField.SetValue(local, savedRay);
        }
    }
    private void NotifyDoors(bool open)
    {
        // Sends nothing when no cargo is open, since the message names the opened drone.
        if (!Active) return;
        nextDoorHeartbeat = Time.unscaledTime + 0.5f;
        plugin.Submit(new() { Op = (int) Op.StorageDoors, Drone = opened, Fire = open });
    }

    /// <summary>
    /// Disposes the UI even when nothing is open. The door-closed message goes out before opened is
    /// cleared, because NotifyDoors requires Active.
    /// </summary>
    internal void Close()
    {
        nativePress = ulong.MaxValue;
        cargoUI?.Dispose();
        cargoUI = null;
        if (!Active) return;
        NotifyDoors(false);
        foreach (var flag in previousFlags)
            if (player) AccessTools.Field(typeof(PlayerControllerB), flag.Key)?.SetValue(player, flag.Value);
        previousFlags.Clear();
        player = null!;
        opened = aimed = ulong.MaxValue;
        Cursor.lockState = previousLock;
        Cursor.visible = previousCursor;
    }
    /// <summary>
    /// Shows the open-cargo hint while the player aims at an accessible drone. Otherwise it clears
    /// the tip only when aiming at a drone object or when the text shown is still this view's hint,
    /// so other game tips are left alone.
    /// </summary>
    internal void LateTick()
    {
        var local = plugin.Local;
        _ = HUDManager.Instance;
        if (!local || !local.cursorTip) return;
        var drone = Active ? null : LookingDrone(local);
        if (drone is not null && plugin.CanAccessStorage(drone, local))
        {
            local.cursorTip.text = NativeHint;
            if (local.cursorIcon) { local.cursorIcon.sprite = local.grabItemIcon; local.cursorIcon.enabled = true; }
            ownsHint = true;
            return;
        }
        var item = NativeTarget(local, out _);
        if (item && item!.GetComponent<DroneMarker>() || ownsHint && local.cursorTip.text == NativeHint)
        {
            local.cursorTip.text = "";
            if (local.cursorIcon)
                local.cursorIcon.enabled = false;
        }
        ownsHint = false;
    }
    private void StoreHeld() { var held = plugin.Local ? plugin.Local.currentlyHeldObjectServer : null; if (held) Send(Op.StoreCargo, held!.NetworkObjectId); }
    private void TakeItem(ulong item) => Send(Op.RemoveCargo, item);

    /// <summary>
    /// Waits two frames, then grabs the item through the game's own path only if the local player
    /// is alive, the item is unheld and CanReachItem allows it.
    /// </summary>
    internal IEnumerator TakeReleasedItem(ulong id)
    {
        yield return null;
        yield return null;
        var local = plugin.Local;
        var prefab = plugin.Item(id);
        if (local && !local.isPlayerDead && prefab && !prefab.isHeld && CanReachItem(local, prefab))
            NativePickup(prefab, local, true);
    }
    /// <summary>
    /// Allows one click per half second: a click at 10.0 s sets nextClick to 10.5 s, so a click at
    /// 10.3 s is dropped.
    /// </summary>
    private void Send(Op op, ulong item)
    {
        if (Time.unscaledTime < nextClick) return;
        nextClick = Time.unscaledTime + 0.5f;
        plugin.Submit(new() { Op = (int) op, Drone = opened, Item = item });
    }

    internal void Draw() { }
}

[HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
internal static class TerminalPatch
{
    private static TerminalNode node = null!;
    /// <summary>
    /// Takes the last textAdded characters of the screen text, clamped to its length, as the typed
    /// sentence. Other sentences return true so the game's parser runs. Pilot commands get one
    /// lazily created shared node holding the view's reply, and return false to skip the parser.
    /// </summary>
    [HarmonyPrefix] private static bool Prefix(Terminal __instance, ref TerminalNode __result)
    {
        var text = __instance.screenText.text;
        var added = Mathf.Clamp(__instance.textAdded, 0, text.Length);
        var sentence = text[^added..].Trim();
        if (!Rules.IsPilotCommand(sentence)) return true;
        if (!node)
        {
            node = ScriptableObject.CreateInstance<TerminalNode>();
            node.clearPreviousText = true;
        }
        node.displayText = Plugin.Instance.View.TerminalCommand(__instance, sentence);
        __result = node;
        return false;
    }
}

/*
 * Registers one purchasable, placeable ship station and keeps its game data in sync. Register
 * builds the network prefab once, with placement, sound and a hold-to-interact trigger, and hands
 * it to LethalLib through reflection. Later calls find the station by looking up its unlockable
 * index by name. ResolveItem is the shared step: it refreshes Item from the round's unlockables
 * list. Configure, ApplyPrice, BindReplica and Find all stop early when ResolveItem returns -1.
 * Configure fills the prefab's unlockable IDs and default ship offset after the terminal wakes,
 * and BindReplica ties each spawned copy to that same index.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UtilityDrone;

internal static class DroneStation
{
    /// <summary>
    /// Serves both as the registered item's name and as the ordinal lookup key in ResolveItem, so
    /// the two uses must stay identical.
    /// </summary>
    internal const string UnlockableName = "Drone station";
    /// <summary>
    /// ResolveItem replaces this with the list's own entry whenever the index is found, so unlock
    /// and storage flags are read from the round's copy.
    /// </summary>
    internal static UnlockableItem Item;
    internal static GameObject Prefab;
    internal static uint PrefabHash;
    /// <summary>
    /// Holds the last unclamped price pushed to LethalLib and the terminal it was pushed for; the
    /// value -1 makes the first ApplyPrice call run.
    /// </summary>
    private static int appliedPrice = -1;
    private static Terminal pricedTerminal;

    internal static void Register()
    {
        var lethalLib = Chainloader.PluginInfos["evaisa.lethallib"].Instance.GetType().Assembly;
        Prefab = (GameObject)lethalLib.GetType("LethalLib.Modules.NetworkPrefabs")
            .GetMethod("CreateNetworkPrefab", new[] { typeof(string) })
            .Invoke(null, new object[] { "fenvalio.utilitydrone.DroneStation.v2" });
        PrefabHash = StablePrefabHash("fenvalio.utilitydrone.DroneStation.v2");
        // Overwrites the prefab's network hash with one built from a fixed string, so host and
        // clients match spawn messages to this prefab by the same value.
        typeof(NetworkObject)
            .GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .SetValue(Prefab.GetComponent<NetworkObject>(), PrefabHash);
        int placeableLayer = LayerMask.NameToLayer("PlaceableShipObjects");
        // Placement depends on the native layer, so registration stops here if it is missing
        // rather than producing an object that cannot be placed.
        if (placeableLayer < 0) throw new InvalidOperationException("Missing native PlaceableShipObjects layer.");
        Prefab.layer = placeableLayer;
        Prefab.tag = "PlaceableObject";
        // 3D sound at full volume within 1 unit that fades linearly to silence at 12.
        var source = Prefab.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1f;
        source.maxDistance = 12f;
        AutoParentToShip parent = Prefab.AddComponent<AutoParentToShip>();
        PlaceableShipObject placeable = Prefab.AddComponent<PlaceableShipObject>();
        BoxCollider hitbox = Prefab.AddComponent<BoxCollider>();
        var marker = Prefab.AddComponent<DroneStationMarker>();
        StationModel.Build(Prefab.transform, marker);
        hitbox.center = StationModel.BodyCenter;
        hitbox.size = StationModel.BodySize;
        // The placement mesh copies the primitive cube, whose vertices span -0.5 to 0.5, then
        // scales them by FullSize and shifts them by FullCenter. For example, a size of 2 on one
        // axis turns -0.5..0.5 into -1..1 around the center. The mesh is copied so the built-in
        // cube stays unchanged.
        GameObject prototype = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Mesh mesh = UnityEngine.Object.Instantiate(prototype.GetComponent<MeshFilter>().sharedMesh);
        Vector3[] vertices = mesh.vertices;
        for (int index = 0; index < vertices.Length; index++) vertices[index] = Vector3.Scale(vertices[index], StationModel.FullSize) + StationModel.FullCenter;
        mesh.vertices = vertices;
        mesh.RecalculateBounds();
        var filter = Prefab.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        var renderer = Prefab.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = prototype.GetComponent<MeshRenderer>().sharedMaterial;
        // Only the material reference is kept, so the temporary cube can go. The renderer stays
        // hidden because the visible body comes from StationModel.Build.
        UnityEngine.Object.Destroy(prototype);
        renderer.enabled = false;
        placeable.parentObject = parent;
        placeable.mainMesh = filter;
        placeable.mainTransform = Prefab.transform;
        placeable.placeObjectCollider = hitbox;
        placeable.yOffset = StationModel.FloorOffset;
        placeable.AllowPlacementOnCounters = false;
        placeable.AllowPlacementOnWalls = false;
        placeable.overrideWallOffset = false;
        placeable.wallOffset = .18f;
        GameObject interactObject = new GameObject("Drone management interaction");
        interactObject.transform.SetParent(Prefab.transform, false);
        interactObject.layer = LayerMask.NameToLayer("InteractableObject");
        interactObject.tag = "InteractTrigger";
        var trigger = interactObject.AddComponent<BoxCollider>();
        trigger.center = StationModel.BodyCenter;
        // The trigger extends 0.01 past the solid hitbox on each side.
        trigger.size = StationModel.BodySize + Vector3.one * .02f;
        trigger.isTrigger = true;
        var interaction = interactObject.AddComponent<InteractTrigger>();
        marker.ConsoleTrigger = interaction;
        interaction.hoverTip = "Manage drone : [E]";
        interaction.holdTip = "Opening drone management...";
        interaction.holdInteraction = true;
        interaction.timeToHold = .5f;
        interaction.timeToHoldSpeedMultiplier = 1f;
        // Starts disabled; DroneStationMarker.UpdateConsole enables it when the management UI can
        // open.
        interaction.interactable = false;
        interaction.oneHandedItemAllowed = true;
        interaction.twoHandedItemAllowed = true;
        interaction.interactCooldown = false;
        interaction.triggerOnce = false;
        interaction.specialCharacterAnimation = false;
        // Each event gets its own instance; UpdateConsole later adds its listener to onInteract.
        interaction.onInteract = new InteractEvent();
        interaction.onInteractEarly = new InteractEvent();
        interaction.onInteractEarlyOtherClients = new InteractEvent();
        interaction.onStopInteract = new InteractEvent();
        interaction.onCancelAnimation = new InteractEvent();
        interaction.holdingInteractEvent = new InteractEventFloat();
        // At most one copy, not storable, and offered in the store from the start through
        // alwaysInStock.
        Item = new UnlockableItem
        {
            unlockableName = UnlockableName, prefabObject = Prefab, unlockableType = 1,
            IsPlaceable = true, canBeStored = false, maxNumber = 1, alreadyUnlocked = false,
            spawnPrefab = true, alwaysInStock = true
        };
        // The overload is chosen by shape (UnlockableItem, int, third parameter) because the third
        // parameter's enum type is reachable only by reflection. Single throws if no overload, or
        // more than one, fits.
        MethodInfo lethalRegister = lethalLib.GetType("LethalLib.Modules.Unlockables").GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Single(m => m.Name == "RegisterUnlockable" && m.GetParameters().Length == 3
                && m.GetParameters()[0].ParameterType == typeof(UnlockableItem) && m.GetParameters()[1].ParameterType == typeof(int));
        Type unlockableTypeValue = lethalRegister.GetParameters()[2].ParameterType;
        // The price passed here is the configured value without the 100–1000 clamp that ApplyPrice
        // applies.
        lethalRegister.Invoke(null, new[] { Item, Plugin.Instance.StorePrice, Enum.Parse(unlockableTypeValue, "ShipUpgrade") });
    }

    /// <summary>
    /// ResolveItem runs first, so the flags are read from the list entry rather than an older Item.
    /// </summary>
    internal static bool IsOwned => ResolveItem() >= 0 && (Item.hasBeenUnlockedByPlayer || Item.alreadyUnlocked);

    internal static void ApplyPrice(int price)
    {
        // Skips the work when no terminal exists yet, or when this exact price was already applied
        // to this terminal; a new terminal instance gets the price again.
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (!terminal || (appliedPrice == price && pricedTerminal == terminal)) return;
        int id = ResolveItem();
        if (id < 0) return;
        int updated = 0;
        // Every loaded terminal node selling this unlockable gets the clamped price: 50 becomes
        // 100, and 1500 becomes 1000.
        foreach (var node in Resources.FindObjectsOfTypeAll<TerminalNode>())
        {
            if (!node || node.shipUnlockableID != id) continue;
            node.itemCost = Mathf.Clamp(price, 100, 1000);
            updated++;
        }
        // With no matching node nothing is recorded, so the next call tries again.
        if (updated <= 0) return;
        var lethalLib = Chainloader.PluginInfos["evaisa.lethallib"].Instance.GetType().Assembly;
        lethalLib.GetType("LethalLib.Modules.Unlockables")
            .GetMethod("UpdateUnlockablePrice", new[] { typeof(UnlockableItem), typeof(int) })
            .Invoke(null, new object[] { Item, Mathf.Clamp(price, 100, 1000) });
        // Records the requested price, not the clamped one, so the skip test compares against the
        // caller's value.
        appliedPrice = price;
        pricedTerminal = terminal;
    }

    internal static void Configure()
    {
        StartOfRound round = StartOfRound.Instance;
        if (!round || !Prefab) return;
        int id = ResolveItem();
        if (id < 0) return;
        var placeable = Prefab.GetComponent<PlaceableShipObject>();
        var parent = Prefab.GetComponent<AutoParentToShip>();
        // Both components must carry the same index that ResolveItem found.
        placeable.unlockableID = parent.unlockableID = id;
        // Borrows the placement sound from the first other placeable that has one; the station's
        // own copies are skipped through their marker.
        var existingPlaceables = UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>();
        for (int index = 0; index < existingPlaceables.Length; index++)
        {
            var source = existingPlaceables[index];
            if (!source || !source.placeObjectSFX || source.GetComponent<DroneStationMarker>()) continue;
            placeable.placeObjectSFX = source.placeObjectSFX;
            break;
        }
        parent.overrideOffset = true;
        // The offset is stored in the elevator's local space, converted from the world position
        // that DefaultPosition computes.
        parent.positionOffset = round.elevatorTransform.InverseTransformPoint(DefaultPosition());
        parent.rotationOffset = round.elevatorTransform.eulerAngles;
    }

    internal static Vector3 DefaultPosition()
    {
        // Casts down from the centre of the inner room bounds for the room's height plus 5. On a
        // hit the station sits FloorOffset above the surface; otherwise it sits FloorOffset above
        // the bottom of the bounds, e.g. bounds min y 0 and an offset of .1 give y .1.
        Bounds bounds = StartOfRound.Instance.shipInnerRoomBounds.bounds;
        Vector3 center = bounds.center;
        if (Physics.Raycast(center, Vector3.down, out RaycastHit hit, bounds.size.y + 5f,
            LayerMask.GetMask("Room", "Colliders"), QueryTriggerInteraction.Ignore))
            return hit.point + Vector3.up * StationModel.FloorOffset;
        return new Vector3(center.x, bounds.min.y + StationModel.FloorOffset, center.z);
    }

    // Stable across clients and play sessions, independent of Unity object identifiers.
    internal static uint StablePrefabHash(string name)
    {
        // XORs each UTF-16 character into the hash and then multiplies, wrapping in 32 bits, so
        // the result depends on every character and on their order.
        const uint offset = 2166136261; const uint prime = 16777619;
        uint hash = offset;
        foreach (char character in name) hash = unchecked((hash ^ character) * prime);
        return hash;
    }

    internal static int ResolveItem()
    {
        StartOfRound round = StartOfRound.Instance;
        // Returns -1 until a round exists and its unlockables list is set.
        if (!round || !round.unlockablesList) return -1;
        int id = round.unlockablesList.unlockables.FindIndex(item => item != null
            && string.Equals(item.unlockableName, UnlockableName, StringComparison.Ordinal));
        // If names repeat, the first exact match wins.
        if (id >= 0) Item = round.unlockablesList.unlockables[id];
        return id;
    }

    internal static bool IsBeingMoved(PlaceableShipObject placeable)
    {
        var build = ShipBuildModeManager.Instance;
        // Reads the build manager's private placingObject field by reflection. The station counts
        // as moving if it is in use or is the object being placed right now.
        return placeable.inUse || (build && build.InBuildMode && AccessTools.Field(typeof(ShipBuildModeManager), "placingObject").GetValue(build) == (object)placeable);
    }

    internal static void RestoreVisibleReplica(DroneStationMarker marker)
    {
        // Nothing is restored while the station is stored or being moved, so a placement in
        // progress keeps its state.
        if (!marker || Item.inStorage || IsBeingMoved(marker.GetComponent<PlaceableShipObject>())) return;
        var build = ShipBuildModeManager.Instance;
        marker.GetComponent<AutoParentToShip>().disableObject = false;
        if (!marker.gameObject.activeSelf) marker.gameObject.SetActive(true);
        // The solid collider stays off while build mode is active.
        if (!build || !build.InBuildMode) marker.GetComponent<BoxCollider>().enabled = true;
    }

    internal static bool BindReplica(DroneStationMarker marker, bool register = true)
    {
        int id = ResolveItem();
        if (id < 0) return false;
        var placeable = marker.GetComponent<PlaceableShipObject>();
        var parent = marker.GetComponent<AutoParentToShip>();
        placeable.unlockableID = parent.unlockableID = id;
        placeable.parentObject = parent;
        StartOfRound round = StartOfRound.Instance;
        // With register false, as AutoParentToShip.Awake calls it, only the IDs are set. Otherwise
        // the replica is also recorded as the spawned object for this unlockable.
        if (register && round.SpawnedShipUnlockables != null) round.SpawnedShipUnlockables[id] = marker.gameObject;
        return true;
    }

    internal static DroneStationMarker Find(ulong? networkId = null)
    {
        var manager = NetworkManager.Singleton;
        if (!manager || manager.SpawnManager == null || ResolveItem() < 0) return null;
        // With an id, only that spawned object is checked; without one, the first spawned object
        // carrying a marker is returned. Either way the result is bound and registered before it
        // is returned.
        if (networkId.HasValue)
            return manager.SpawnManager.SpawnedObjects.TryGetValue(networkId.Value, out var requested)
                && requested.GetComponent<DroneStationMarker>() is { } replica && BindReplica(replica) ? replica : null;
        foreach (var spawned in manager.SpawnManager.SpawnedObjects.Values)
            if (spawned && spawned.IsSpawned && spawned.GetComponent<DroneStationMarker>() is { } replica && BindReplica(replica)) return replica;
        return null;
    }

}

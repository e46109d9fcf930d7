/*
 * Builds and registers a placeable ship unlockable whose prefab carries a network identity, a
 * hidden placement mesh, three hold or press interaction triggers and solid colliders. The static
 * DroneStation class locates the matching entry in the round's unlockables list, keeps store
 * prices and placement defaults in step, and finds or rebinds spawned copies. DroneStationMarker
 * runs on each spawned copy: it plays a one-off start-up sound, animates the hatch, shows or hides
 * the docked tablet and refreshes trigger state when UpdateConsole is called. The Harmony patches
 * hook parenting and terminal start-up so the IDs are bound before the game uses them.
 */
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UtilityDrone;

internal static class DroneStation
{
    internal const string UnlockableName = "Utility Drone station";
    /// <summary>
    /// Replaced by the round's own list entry whenever ResolveItem finds it, so after that the
    /// flags read here are the live ones.
    /// </summary>
    internal static UnlockableItem Item = null!;
    internal static GameObject Prefab = null!;
    internal static uint PrefabHash;

    /// <summary>
    /// The terminal that the current price was last written for; paired with appliedPrice so
    /// repeated calls with the same price return at once.
    /// </summary>
    private static Terminal? pricedTerminal;
    private static Terminal? knownTerminal;
    /// <summary>
    /// Holds the raw requested price, not the clamped one, so -1 means no price has been applied
    /// yet.
    /// </summary>
    private static int appliedPrice = -1;
    /// <summary>
    /// Unscaled time before which a missing terminal is not searched for again, limiting
    /// FindObjectOfType to once a second.
    /// </summary>
    private static float nextTerminalSearch;

    internal static void Register()
    {
        // Reaches LethalLib through its loaded plugin instance and reflection rather than direct
        // calls, so a missing plugin key throws here.
        Assembly lethalLib = Chainloader.PluginInfos["evaisa.lethallib"].Instance.GetType().Assembly;

        Prefab = (GameObject)lethalLib.GetType("LethalLib.Modules.NetworkPrefabs")
            .GetMethod("CreateNetworkPrefab", new[] { typeof(string) })
            .Invoke(null, new object[] { "fenvalio.utilitydrone.DroneStation.v2" })!;
        // Overrides the prefab hash with one computed from the fixed name, so every peer that runs
        // this code gives the prefab the same ID; this must come after CreateNetworkPrefab, which
        // would otherwise leave its own value.
        PrefabHash = StablePrefabHash("fenvalio.utilitydrone.DroneStation.v2");
        typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .SetValue(Prefab.GetComponent<NetworkObject>(), PrefabHash);

        // NameToLayer returns -1 for an unknown layer; continuing would put the prefab on no
        // usable layer, so registration stops here instead.
        int placeableLayer = LayerMask.NameToLayer("PlaceableShipObjects");
        if (placeableLayer < 0)
        {
            throw new InvalidOperationException("Missing native PlaceableShipObjects layer.");
        }

        Prefab.layer = placeableLayer;
        Prefab.tag = "PlaceableObject";
        var audio = Prefab.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 1f;
        audio.rolloffMode = AudioRolloffMode.Linear;
        audio.minDistance = 1f;
        audio.maxDistance = 12f;
        var parent = Prefab.AddComponent<AutoParentToShip>();
        var placeable = Prefab.AddComponent<PlaceableShipObject>();
        var collider = Prefab.AddComponent<BoxCollider>();
        var station = Prefab.AddComponent<DroneStationMarker>();
        // The model is built before the main collider is sized, because the collider reads its
        // bounds from StationModel.
        StationModel.Build(Prefab.transform, station);
        collider.center = StationModel.BodyCenter;
        collider.size = StationModel.BodySize;

        // Copies the unit cube mesh and stretches each vertex by FullSize and shifts it by
        // FullCenter, so the placement mesh covers the whole model; the cube is only a source and
        // is destroyed afterwards.
        var templateCube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        var mesh = Object.Instantiate(templateCube.GetComponent<MeshFilter>().sharedMesh);
        var vertices = mesh.vertices;
        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] = Vector3.Scale(vertices[i], StationModel.FullSize) + StationModel.FullCenter;
        }
        mesh.vertices = vertices;
        mesh.RecalculateBounds();
        var filter = Prefab.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        var renderer = Prefab.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = templateCube.GetComponent<MeshRenderer>().sharedMaterial;
        Object.Destroy(templateCube);
        // The renderer stays off: the mesh is only there as the placeable's mainMesh, not as
        // something drawn.
        renderer.enabled = false;
        placeable.parentObject = parent;
        placeable.mainMesh = filter;
        placeable.mainTransform = Prefab.transform;
        placeable.placeObjectCollider = collider;
        placeable.yOffset = StationModel.FloorOffset;
        placeable.AllowPlacementOnCounters = false;
        placeable.AllowPlacementOnWalls = false;
        placeable.overrideWallOffset = false;
        placeable.wallOffset = 0.18f;

        var interactObject = new GameObject("Drone management interaction");
        interactObject.transform.SetParent(Prefab.transform, false);
        interactObject.layer = LayerMask.NameToLayer("InteractableObject");
        interactObject.tag = "InteractTrigger";
        var interactCollider = interactObject.AddComponent<BoxCollider>();
        interactCollider.center = StationModel.ScreenCenter;
        // Componentwise maximum of the padded screen size and a floor size; for a screen of (0.5,
        // 0.3, 0.02) this gives (0.54, 0.34, 0.08).
        interactCollider.size = Vector3.Max(
            StationModel.ScreenSize + new Vector3(0.04f, 0.04f, 0.06f),
            new Vector3(0.1f, 0.1f, 0.08f));
        interactCollider.isTrigger = true;
        var interactTrigger = interactObject.AddComponent<InteractTrigger>();
        station.ConsoleTrigger = interactTrigger;
        interactTrigger.hoverTip = "Manage drone : [E]";
        interactTrigger.holdTip = "Opening drone management...";
        interactTrigger.holdInteraction = true;
        interactTrigger.timeToHold = 0.5f;
        interactTrigger.timeToHoldSpeedMultiplier = 1f;
        // All three triggers start non-interactable; UpdateConsole turns them on once the local
        // player and plugin state allow it.
        interactTrigger.interactable = false;
        interactTrigger.oneHandedItemAllowed = true;
        interactTrigger.twoHandedItemAllowed = true;
        interactTrigger.interactCooldown = false;
        interactTrigger.triggerOnce = false;
        interactTrigger.specialCharacterAnimation = false;
        // Each event gets a fresh instance so that AddListener in the marker, and any invoke by
        // the trigger, has a non-null target.
        interactTrigger.onInteract = new InteractEvent();
        interactTrigger.onInteractEarly = new InteractEvent();
        interactTrigger.onInteractEarlyOtherClients = new InteractEvent();
        interactTrigger.onStopInteract = new InteractEvent();
        interactTrigger.onCancelAnimation = new InteractEvent();
        interactTrigger.holdingInteractEvent = new InteractEventFloat();

        var hatchObject = new GameObject("Maintenance hatch interaction");
        hatchObject.transform.SetParent(Prefab.transform, false);
        hatchObject.layer = LayerMask.NameToLayer("InteractableObject");
        hatchObject.tag = "InteractTrigger";
        var hatchCollider = hatchObject.AddComponent<BoxCollider>();
        hatchCollider.center = new Vector3(0f, HatchRules.CentreY, HatchRules.TriggerZ) - StationModel.ModelOrigin;
        hatchCollider.size = new Vector3(HatchRules.Width, HatchRules.Height, HatchRules.TriggerDepth);
        hatchCollider.isTrigger = true;
        var hatchTrigger = hatchObject.AddComponent<InteractTrigger>();
        station.HatchTrigger = hatchTrigger;
        hatchTrigger.hoverTip = "Empty storage hatch : [E]";
        hatchTrigger.disabledHoverTip = "Storage hatch is empty";
        hatchTrigger.holdTip = "Opening hatch...";
        hatchTrigger.holdInteraction = true;
        hatchTrigger.timeToHold = 0.5f;
        hatchTrigger.timeToHoldSpeedMultiplier = 1f;
        hatchTrigger.interactable = false;
        hatchTrigger.oneHandedItemAllowed = true;
        hatchTrigger.twoHandedItemAllowed = true;
        hatchTrigger.interactCooldown = false;
        hatchTrigger.triggerOnce = false;
        hatchTrigger.specialCharacterAnimation = false;
        hatchTrigger.onInteract = new InteractEvent();
        hatchTrigger.onInteractEarly = new InteractEvent();
        hatchTrigger.onInteractEarlyOtherClients = new InteractEvent();
        hatchTrigger.onStopInteract = new InteractEvent();
        hatchTrigger.onCancelAnimation = new InteractEvent();
        hatchTrigger.holdingInteractEvent = new InteractEventFloat();

        var tabletObject = new GameObject("Pilot tablet dock interaction");
        tabletObject.transform.SetParent(Prefab.transform, false);
        tabletObject.layer = LayerMask.NameToLayer("InteractableObject");
        tabletObject.tag = "InteractTrigger";
        var tabletCollider = tabletObject.AddComponent<BoxCollider>();
        tabletCollider.center = new Vector3(-TabletRules.DockOut, TabletRules.DockY, TabletRules.DockZ) - StationModel.ModelOrigin;
        // The dock collider is the tablet's base size plus the margin on every axis, making the
        // trigger easier to hit than the tablet itself.
        tabletCollider.size = new Vector3(0.028f, 0.34f, 0.48f) + (Vector3.one * TabletRules.DockTriggerMargin);
        tabletCollider.isTrigger = true;
        var tabletTrigger = tabletObject.AddComponent<InteractTrigger>();
        station.TabletTrigger = tabletTrigger;
        tabletTrigger.hoverTip = "Take pilot tablet : [E]";
        tabletTrigger.holdInteraction = false;
        tabletTrigger.interactable = false;
        tabletTrigger.oneHandedItemAllowed = true;
        tabletTrigger.twoHandedItemAllowed = true;
        tabletTrigger.interactCooldown = false;
        tabletTrigger.triggerOnce = false;
        tabletTrigger.specialCharacterAnimation = false;
        tabletTrigger.onInteract = new InteractEvent();
        tabletTrigger.onInteractEarly = new InteractEvent();
        tabletTrigger.onInteractEarlyOtherClients = new InteractEvent();
        tabletTrigger.onStopInteract = new InteractEvent();
        tabletTrigger.onCancelAnimation = new InteractEvent();
        tabletTrigger.holdingInteractEvent = new InteractEventFloat();

        int collisionLayer = LayerMask.NameToLayer("Colliders");
        // Solid collision boxes need the native Colliders layer; without it registration stops
        // here.
        if (collisionLayer < 0) throw new InvalidOperationException("Missing native Colliders layer.");
        var collision = new GameObject("Drone station collision");
        collision.transform.SetParent(Prefab.transform, false);
        collision.layer = collisionLayer;
        var solid = collision.AddComponent<BoxCollider>();
        solid.center = StationModel.SolidCenter;
        solid.size = StationModel.SolidSize;
        var rear = collision.AddComponent<BoxCollider>();
        rear.center = StationModel.RearUnitCenter;
        rear.size = StationModel.RearUnitSize;
        // Kept on the marker so RestoreVisibleReplica can turn both boxes back on.
        station.SolidColliders = new[] { solid, rear };

        Item = new UnlockableItem
        {
            unlockableName = UnlockableName,
            prefabObject = Prefab,
            unlockableType = 1,
            IsPlaceable = true,
            canBeStored = false,
            maxNumber = 1,
            alreadyUnlocked = false,
            spawnPrefab = true,
            alwaysInStock = true
        };
        // Picks the one public static RegisterUnlockable taking (UnlockableItem, int, store type);
        // Single throws if none or more than one overload fits, and the store enum value is parsed
        // by name from that third parameter's type.
        var overload = lethalLib.GetType("LethalLib.Modules.Unlockables").GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Single(m => m.Name == "RegisterUnlockable" && m.GetParameters().Length == 3
                && m.GetParameters()[0].ParameterType == typeof(UnlockableItem)
                && m.GetParameters()[1].ParameterType == typeof(int));
        var shopType = overload.GetParameters()[2].ParameterType;
        overload.Invoke(null, new object[] { Item, Plugin.Instance!.StorePrice, Enum.Parse(shopType, "ShipUpgrade") });
    }

    /// <summary>
    /// ResolveItem runs first so Item points at the live list entry before its unlocked flags are
    /// read; it is false whenever the round or list is not yet available.
    /// </summary>
    internal static bool IsOwned => ResolveItem() >= 0
        && (Item.hasBeenUnlockedByPlayer || Item.alreadyUnlocked);

    /// <summary>
    /// Writes the clamped price into every terminal node that sells this unlockable, then tells
    /// LethalLib the same price. It can be called often: it returns early when the price is already
    /// applied to the current terminal, and searches for a terminal at most once a second while
    /// none is known.
    /// </summary>
    internal static void ApplyPrice(int price)
    {
        if (pricedTerminal && appliedPrice == price)
        {
            return;
        }
        // Unity's null check is also false for a destroyed terminal, so a terminal lost on a scene
        // change is searched for again.
        if (!knownTerminal)
        {
            if (Time.unscaledTime < nextTerminalSearch)
            {
                return;
            }
            nextTerminalSearch = Time.unscaledTime + 1f;
            knownTerminal = Object.FindObjectOfType<Terminal>();
        }
        Terminal terminal = knownTerminal!;
        if (!terminal || (appliedPrice == price && pricedTerminal == terminal))
        {
            return;
        }

        int itemIndex = ResolveItem();
        if (itemIndex < 0)
        {
            return;
        }
        // FindObjectsOfTypeAll also returns inactive and asset nodes; each node whose
        // shipUnlockableID matches gets the price, which is clamped to 100–1000, so 50 becomes 100
        // and 1500 becomes 1000.
        int available = 0;
        foreach (var node in Resources.FindObjectsOfTypeAll<TerminalNode>())
        {
            if (node && node.shipUnlockableID == itemIndex)
            {
                node.itemCost = Mathf.Clamp(price, 100, 1000);
                available++;
            }
        }
        // Only when at least one node matched is the price recorded as applied; otherwise the next
        // call tries again.
        if (available > 0)
        {
            Chainloader.PluginInfos["evaisa.lethallib"].Instance.GetType().Assembly.GetType("LethalLib.Modules.Unlockables")
                .GetMethod("UpdateUnlockablePrice", new[] { typeof(UnlockableItem), typeof(int) })
                .Invoke(null, new object[] { Item, Mathf.Clamp(price, 100, 1000) });
            appliedPrice = price;
            pricedTerminal = terminal;
        }
    }

    /// <summary>
    /// Runs after Terminal.Awake, once the unlockables list can be resolved. It stamps the resolved
    /// index onto the prefab's placeable and parent components, copies the placement sound from the
    /// first other placeable that has one, and sets the default spot as an offset in elevator
    /// space.
    /// </summary>
    internal static void Configure()
    {
        var start = StartOfRound.Instance;
        if (!start || !Prefab)
        {
            return;
        }
        int unlockableId = ResolveItem();
        if (unlockableId < 0)
        {
            return;
        }

        var placeable = Prefab.GetComponent<PlaceableShipObject>();
        var parent = Prefab.GetComponent<AutoParentToShip>();
        placeable.unlockableID = parent.unlockableID = unlockableId;

        foreach (var existing in Object.FindObjectsOfType<PlaceableShipObject>())
        {
            // The marker check skips the station's own instances, so the sound comes from some
            // other ship object.
            if (existing && existing.placeObjectSFX && !existing.GetComponent<DroneStationMarker>())
            {
                placeable.placeObjectSFX = existing.placeObjectSFX;
                break;
            }
        }

        parent.overrideOffset = true;
        parent.positionOffset = start.elevatorTransform.InverseTransformPoint(DefaultPosition());
        parent.rotationOffset = start.elevatorTransform.eulerAngles;
    }

    /// <summary>
    /// Casts down from the centre of the inner ship room over the room height plus 5 units,
    /// ignoring triggers, and lifts the hit point by FloorOffset; if nothing is hit it uses the
    /// room's bottom edge at the centre instead.
    /// </summary>
    internal static Vector3 DefaultPosition()
    {
        var room = StartOfRound.Instance.shipInnerRoomBounds.bounds;
        var center = room.center;
        if (Physics.Raycast(center, Vector3.down, out var floorHit,
            room.size.y + 5f, LayerMask.GetMask("Room", "Colliders"),
            QueryTriggerInteraction.Ignore))
        {
            return floorHit.point + (Vector3.up * StationModel.FloorOffset);
        }
        return new Vector3(center.x, room.min.y + StationModel.FloorOffset, center.z);
    }

    /// <summary>
    /// 32-bit FNV-1a over the UTF-16 characters of the name; the uint multiply wraps, so the result
    /// depends only on the string and is equal on every machine.
    /// </summary>
    internal static uint StablePrefabHash(string name)
    {
        uint hash = 2166136261;
        foreach (char value in name)
        {
            hash = (hash ^ value) * 16777619;
        }
        return hash;
    }

    /// <summary>
    /// Returns the index of the entry whose name matches UnlockableName by ordinal comparison, or
    /// -1 when there is no round, no list or no match; on a match Item is also replaced by that
    /// entry.
    /// </summary>
    internal static int ResolveItem()
    {
        var start = StartOfRound.Instance;
        if (!start || !start.unlockablesList)
        {
            return -1;
        }
        int found = start.unlockablesList.unlockables.FindIndex(item =>
            item is not null
            && string.Equals(item.unlockableName, UnlockableName, StringComparison.Ordinal));
        if (found >= 0)
        {
            Item = start.unlockablesList.unlockables[found];
        }
        return found;
    }

    /// <summary>
    /// True while the object is in use or is the object the build mode manager is placing;
    /// placingObject is a non-public field, read through AccessTools.
    /// </summary>
    internal static bool IsBeingMoved(PlaceableShipObject placeable)
    {
        var builder = ShipBuildModeManager.Instance;
        return placeable.inUse || (builder && builder.InBuildMode
                && AccessTools.Field(typeof(ShipBuildModeManager), "placingObject")
                    .GetValue(builder) == placeable);
    }

    /// <summary>
    /// Turns a spawned station back on unless it is missing, stored or being moved. It clears
    /// disableObject and reactivates the object, but in build mode leaves colliders alone so
    /// placement handling keeps control of them.
    /// </summary>
    internal static void RestoreVisibleReplica(DroneStationMarker? marker)
    {
        if (!marker || Item.inStorage
            || IsBeingMoved(marker!.GetComponent<PlaceableShipObject>()))
        {
            return;
        }
        var builder = ShipBuildModeManager.Instance;
        var parent = marker.GetComponent<AutoParentToShip>();
        parent.disableObject = false;
        if (!marker.gameObject.activeSelf)
        {
            marker.gameObject.SetActive(true);
        }
        if (builder && builder.InBuildMode)
        {
            return;
        }
        marker.GetComponent<BoxCollider>().enabled = true;
        foreach (var solid in marker.SolidColliders)
        {
            if (solid)
            {
                solid.enabled = true;
            }
        }
    }

    /// <summary>
    /// Writes the resolved unlockable index onto a spawned copy's components and, when register is
    /// true, stores the object in SpawnedShipUnlockables under that index. Returns false without
    /// changing anything if the index cannot be resolved.
    /// </summary>
    internal static bool BindReplica(DroneStationMarker marker, bool register = true)
    {
        int itemIndex = ResolveItem();
        if (itemIndex < 0)
        {
            return false;
        }
        var placeable = marker.GetComponent<PlaceableShipObject>();
        var parent = marker.GetComponent<AutoParentToShip>();
        placeable.unlockableID = parent.unlockableID = itemIndex;
        placeable.parentObject = parent;
        var start = StartOfRound.Instance;
        if (register && start.SpawnedShipUnlockables is not null)
        {
            start.SpawnedShipUnlockables[itemIndex] = marker.gameObject;
        }
        return true;
    }

    /// <summary>
    /// With an ID, returns the spawned object with that ID only if it carries a marker and binds;
    /// without one, returns the first spawned object with a marker that binds. Every returned
    /// marker has been bound and registered.
    /// </summary>
    internal static DroneStationMarker? Find(ulong? networkId = null)
    {
        var manager = NetworkManager.Singleton;
        if (!manager || manager.SpawnManager is null || ResolveItem() < 0)
        {
            return null;
        }
        if (networkId is ulong target)
        {
            return manager.SpawnManager.SpawnedObjects.TryGetValue(target, out var booked)
                && booked.GetComponent<DroneStationMarker>() is { } station
                && station
                && BindReplica(station) ? station : null;
        }
        foreach (var item in manager.SpawnManager.SpawnedObjects.Values)
        {
            var marker = item ? item.GetComponent<DroneStationMarker>() : null;
            if (marker && item.IsSpawned && BindReplica(marker!))
            {
                return marker;
            }
        }
        return null;
    }
}

public sealed class DroneStationMarker : MonoBehaviour
{
    /// <summary>
    /// Fields marked SerializeField keep the references set on the prefab when Unity instantiates
    /// it, so each spawned copy gets its own triggers and parts.
    /// </summary>
    [SerializeField] internal InteractTrigger? ConsoleTrigger;
    [SerializeField] internal InteractTrigger? HatchTrigger;
    [SerializeField] internal Transform? Hatch;
    [SerializeField] internal Renderer? HatchLight;
    [SerializeField] internal Light? HatchGlow;
    [SerializeField] internal GameObject? Tablet;
    [SerializeField] internal InteractTrigger? TabletTrigger;
    /// <summary>
    /// Starts far in the past so the hatch age is large and Update leaves the hatch alone until
    /// OpenHatch is called.
    /// </summary>
    private float hatchOpened = -100f;
    private bool tabletOut;
    [SerializeField] internal BoxCollider[] SolidColliders = System.Array.Empty<BoxCollider>();
    /// <summary>
    /// These three flags make each trigger's listener get added once per instance, although
    /// UpdateConsole is called repeatedly.
    /// </summary>
    private bool consoleBound;
    private bool hatchBound;
    private bool tabletBound;

    internal StationWelders? Welders;
    internal const float OnlineDelay = 0.75f;
    internal const float OnlineVolume = 0.9f;
    internal const float OnlineWaitSeconds = 30f;
    internal const float OnlineRepeatSeconds = 5f;
    /// <summary>
    /// Static, so all stations share one cooldown and two that start together play the sound once.
    /// </summary>
    private static float lastOnline = -100f;

    internal void OpenHatch() => hatchOpened = Time.time;

    private void Start() => StartCoroutine(SayOnline());

    /// <summary>
    /// Waits, a frame at a time, until a local player is under control and at least 30 seconds of
    /// real time have passed since this started; then waits 0.75 s more and plays the online sound
    /// unless another station played it within the last 5 seconds.
    /// </summary>
    private System.Collections.IEnumerator SayOnline()
    {
        float due = Time.realtimeSinceStartup + OnlineWaitSeconds;
        for (;;)
        {
            var man = GameNetworkManager.Instance;
            var local = man ? man.localPlayerController : null;
            if (local && local!.isPlayerControlled
                && Time.realtimeSinceStartup >= due)
            {
                break;
            }
            yield return null;
        }
        yield return new WaitForSeconds(OnlineDelay);
        if (Time.realtimeSinceStartup - lastOnline < OnlineRepeatSeconds)
        {
            yield break;
        }
        var audio = GetComponent<AudioSource>();
        if (audio == null || !audio)
        {
            yield break;
        }
        lastOnline = Time.realtimeSinceStartup;
        // A failure to build or play the sound is reported instead of ending the coroutine with an
        // exception.
        try
        {
            audio.PlayOneShot(DroneAudio.Online(), OnlineVolume);
        }
        catch (Exception error)
        {
            Plugin.Instance?.Report("Drone online sound failed", error);
        }
    }

    private void Update()
    {
        UpdateTablet();
        // The hatch is animated only for the first 1.9 seconds after opening; after that its
        // rotation stays where the last frame left it.
        float age = Time.time - hatchOpened;
        if (!Hatch || age > 1.9f)
        {
            return;
        }
        Hatch!.localRotation = Quaternion.Euler(HatchRules.Angle(age), 0f, 0f);
    }

    /// <summary>
    /// The docked tablet is shown or hidden from whether a tablet is carried anywhere; tabletOut
    /// keeps last frame's state so PlayReturn can compare it with the current one before it is
    /// overwritten.
    /// </summary>
    private void UpdateTablet()
    {
        bool show = PilotTabletItem.Carried != null;
        if (Tablet && Tablet!.activeSelf != TabletRules.ShowOnDock(show))
        {
            Tablet.SetActive(TabletRules.ShowOnDock(show));
        }
        if (TabletRules.PlayReturn(tabletOut, show))
        {
            var audio = GetComponent<AudioSource>();
            if (audio is not null && audio)
            {
                audio.PlayOneShot(DroneAudio.Teleport(), OnlineVolume);
            }
        }
        tabletOut = show;
    }

    /// <summary>
    /// Called repeatedly from outside with the plugin; binds listeners on first use, then refreshes
    /// icons, interactability, the hatch tip and the hatch light. Without a console trigger it
    /// returns before touching the tablet dock or the hatch.
    /// </summary>
    internal void UpdateConsole(Plugin plugin)
    {
        if (!ConsoleTrigger)
        {
            return;
        }
        if (!consoleBound)
        {
            ConsoleTrigger!.onInteract.AddListener(local => plugin.DockUI.Open(this, local));
            consoleBound = true;
        }
        var player = plugin.Local;
        if (player)
        {
            ConsoleTrigger!.hoverIcon = player!.grabItemIcon;
        }
        ConsoleTrigger!.interactable = plugin.DockUI.CanOpen(this, player);
        UpdateTabletDock(plugin, player);
        if (!HatchTrigger)
        {
            return;
        }
        if (!hatchBound)
        {
            HatchTrigger!.onInteract.AddListener(_ => plugin.RequestEmptyHatch());
            hatchBound = true;
        }
        if (player)
        {
            HatchTrigger!.hoverIcon = player!.grabItemIcon;
        }
        // The tip counts items, with singular wording for one: 1 gives "(1 item)" and 3 gives "(3
        // items)"; at 0 the trigger is off, so its disabled tip shows instead.
        int count = plugin.HatchItems.Length;
        HatchTrigger!.interactable = count > 0;
        HatchTrigger.hoverTip = count == 1
            ? "Empty storage hatch (1 item) : [E]"
            : $"Empty storage hatch ({count} items) : [E]";
        bool lit = HatchRules.LightOn(count, Time.time);
        if (HatchLight)
        {
            HatchLight!.enabled = lit;
        }
        if (HatchGlow)
        {
            HatchGlow!.enabled = lit;
        }
    }

    private void UpdateTabletDock(Plugin plugin,
        PlayerControllerB? localPlayer)
    {
        if (!TabletTrigger)
        {
            return;
        }
        if (!tabletBound)
        {
            // A player already holding the tablet returns it, anyone else requests it; a non-null
            // result is shown as a HUD tip.
            TabletTrigger!.onInteract.AddListener(player =>
            {
                if (!player)
                {
                    return;
                }
                string? result = PilotTabletItem.HeldBy(player!)
                    ? PilotTabletItem.Return(player!)
                    : PilotTabletItem.Request(plugin, player!);
                if (result is not null && HUDManager.Instance)
                {
                    HUDManager.Instance.DisplayTip(
                        "Pilot tablet", result, false, false, "LC_Tip1");
                }
            });
            tabletBound = true;
        }
        if (localPlayer)
        {
            TabletTrigger!.hoverIcon = localPlayer!.grabItemIcon;
        }
        bool held = localPlayer && PilotTabletItem.HeldBy(localPlayer!);
        // null means the trigger may be used: always for the holder, and for others when Refusal
        // gives null. With no local player the empty string keeps the trigger off and shows an
        // empty disabled tip.
        string? misuse = localPlayer
            ? (held ? null : PilotTabletItem.Refusal(plugin, localPlayer!))
            : "";
        TabletTrigger!.interactable = misuse is null;
        TabletTrigger.hoverTip = held
            ? "Return pilot tablet : [E]"
            : "Take pilot tablet : [E]";
        TabletTrigger.disabledHoverTip = misuse ?? "";
    }

    [SerializeField] internal Renderer? ChargeMeter;
    [SerializeField] internal Vector3 MeterPosition;
    [SerializeField] internal float MeterRight;
    private float nextMeterUpdate;

    /// <summary>
    /// Refreshes at most once a second of unscaled time. The bar is scaled on X by the fraction and
    /// shifted right by the missing part times MeterRight, so a fraction of 0.25 with MeterRight
    /// 0.2 moves it 0.15 right; at 0 the renderer is hidden.
    /// </summary>
    internal void UpdateBatteryMeter(float charge)
    {
        if (!ChargeMeter || Time.unscaledTime < nextMeterUpdate)
        {
            return;
        }
        nextMeterUpdate = Time.unscaledTime + 1f;
        float fraction = Rules.MeterFraction(charge);
        ChargeMeter!.enabled = fraction > 0f;
        ChargeMeter.transform.localScale = new Vector3(fraction, 1f, 1f);
        ChargeMeter.transform.localPosition = MeterPosition
            + (Vector3.right * ((1f - fraction) * MeterRight));
    }
}

[HarmonyPatch(typeof(AutoParentToShip), "Awake")]
internal static class DroneStationAwakePatch
{
    /// <summary>
    /// Binds the station's unlockable IDs before AutoParentToShip.Awake runs, without writing into
    /// the spawned unlockables list.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(AutoParentToShip __instance)
    {
        var marker = __instance.GetComponent<DroneStationMarker>();
        if (marker)
        {
            DroneStation.BindReplica(marker, register: false);
        }
    }
}

[HarmonyPatch(typeof(Terminal), "Awake")]
internal static class DroneStationConfigurePatch
{
    /// <summary>
    /// Set to run last among Terminal.Awake postfixes.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix()
    {
        DroneStation.Configure();
    }
}

[HarmonyPatch(typeof(AutoParentToShip), "LateUpdate")]
internal static class DroneStationFollowPatch
{
    /// <summary>
    /// Returning false skips the original LateUpdate, which here happens only for a station while
    /// the round or its elevator transform is missing; other objects always run it.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(AutoParentToShip __instance)
    {
        var start = StartOfRound.Instance;
        return (start && start.elevatorTransform)
            || !__instance.GetComponent<DroneStationMarker>();
    }

    /// <summary>
    /// Runs after the station has followed the ship, so docked drones are seated at its updated
    /// position; exceptions are reported instead of being passed on into LateUpdate.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(AutoParentToShip __instance)
    {
        try
        {
            var plugin = Plugin.Instance;
            if (plugin is not null && plugin.Docking.IsStation(__instance))
            {
                plugin.SeatDockedDrones();
            }
        }
        catch (Exception error)
        {
            Plugin.Instance?.Report("Seating the docked drone", error);
        }
    }
}

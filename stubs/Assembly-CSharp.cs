// Stand-in for the game's Assembly-CSharp (player, round, ship, store, items, traps), written from the plug-in's calls; not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace GameNetcodeStuff {
    public partial class PlayerControllerB : NetworkBehaviour, IHittable, IShockableWithGun {
        public ulong playerClientId, actualClientId, playerSteamId;
        public string playerUsername = "Player";
        public bool isPlayerDead, isPlayerControlled, isInsideFactory, isInElevator, isInHangarShipRoom;
        public bool isTypingChat, inTerminalMenu, isClimbingLadder, isCrouching, isSprinting;
        public bool isGrabbingObjectAnimation, isHoldingObject, twoHanded, twoHandedAnimation, activatingItem;
        public bool inSpecialInteractAnimation, disableLookInput, disableMoveInput, disableInteract, disableSyncInAnimation;
        public bool clampLooking, inVehicleAnimation, overridePoisonValue, criticallyInjured, hasBeenCriticallyInjured, bleedingHeavily;
        public bool inShockingMinigame, freeRotationInInteractAnimation, voiceMuffledByEnemy, holdingWalkieTalkie, speakingToWalkieTalkie;
        public bool isSinking, isUnderwater, jetpackControls, setPositionOfDeadPlayer, parentedToElevatorLastFrame, hasBegunSpectating;
        public bool teleportedLastFrame, isWalking;
        public int health = 100, currentItemSlot, isMovementHindered, sourcesCausingSinking;
        public float carryWeight = 1f, sprintMeter = 1f, hinderedMultiplier = 1f;
        public float sinkingValue, fallValue, fallValueUncapped, averageVelocity, grabDistance = 3f, movementSpeed = 4.6f;
        public int interactableObjectsMask = 832;
        public Vector3 externalForces, externalForceAutoFade, serverPlayerPosition;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject currentlyHeldObjectServer, currentlyHeldObject;
        public GrabbableObject currentlyGrabbingObject;
        public Camera gameplayCamera;
        public Transform localItemHolder, playerGlobalHead;
        public Transform physicsParent, overridePhysicsParent, overrideGameOverSpectatePivot;
        public Collider underwaterCollider;
        public CharacterController thisController;
        public Animator playerBodyAnimator;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelArms;
        public DeadBodyInfo deadBody;
        public EnemyAI enemyWaitingForBodyRagdoll, inAnimationWithEnemy;
        public PlayerControllerB spectatedPlayerScript;
        public AudioSource itemAudio, statusEffectAudio;
        public PlayerVoiceIngameSettings currentVoiceChatIngameSettings;
        public InteractTrigger hoveringOverTrigger, currentTriggerInAnimationWith;
        public Light nightVision, helmetLight;
        public Image cursorIcon;
        public TextMeshProUGUI cursorTip;
        public RaycastHit hit;
        private Ray interactRay;
        private bool grabInvalidated;
        private float grabObjectAnimationTime;
        private Coroutine grabObjectCoroutine;
        public bool isHoldingInteract;

        public float timeSinceTakingDamage;
        public bool disconnectedMidGame;
        public GrabbableObject ItemOnlySlot;
        public Animator mapRadarDotAnimator;
        public Light nightVisionRadar;
        public SkinnedMeshRenderer thisPlayerModelLOD1, thisPlayerModelLOD2;
        public Transform localVisor, playerHudUIContainer;
        public QuickMenuManager quickMenuManager;
        public Sprite grabItemIcon;
        public Dissonance.VoicePlayerState voicePlayerState;
        public ReverbPreset reverbPreset;

        public void ResetZAndXRotation() { var e = transform.eulerAngles; transform.eulerAngles = new Vector3(0f, e.y, 0f); }
        public void Crouch(bool crouch) { isCrouching = crouch; }
        public void DisableJetpackControlsLocally() { jetpackControls = false; }
        public void DisablePlayerModel(GameObject playerObject, bool enable = false, bool disableLocalArms = false) {
            foreach (var r in playerObject.GetComponentsInChildren<SkinnedMeshRenderer>()) r.enabled = enable;
        }
        // Destroys the held item and empties its slot.
        public void DespawnHeldObject() {
            var item = currentlyHeldObjectServer;
            if (!item) return;
            for (int i = 0; i < ItemSlots.Length; i++) if (ItemSlots[i] == item) ItemSlots[i] = null;
            if (ItemOnlySlot == item) ItemOnlySlot = null;
            carryWeight = Mathf.Clamp(carryWeight - (item.itemProperties ? item.itemProperties.weight - 1f : 0f), 1f, 10f);
            currentlyHeldObject = currentlyHeldObjectServer = null;
            isHoldingObject = twoHanded = false;
            item.DestroyObjectInHand(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default) {
            // In the game this returns at once unless this client owns the player, and callRPC
            // sends the damage to the other clients. This stub does neither, so any client's call
            // changes the health of its own copy.
            if (isPlayerDead) return;
            if (health - damageNumber <= 0 && !criticallyInjured && damageNumber < 50) health = 5;
            else health = Mathf.Clamp(health - damageNumber, 0, 100);
            timeSinceTakingDamage = 0f;
            if (HUDManager.Instance && this == GameNetworkManager.Instance?.localPlayerController) HUDManager.Instance.UpdateHealthUI(health, true);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
            else if (health < 10) MakeCriticallyInjured(true);
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default) {
            if (isPlayerDead) return;
            DropAllHeldItems();
            isPlayerDead = true;
            isPlayerControlled = false;
            if (thisController) thisController.enabled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            // This stub builds a bare body: an empty object with kinematic rigidbodies at the
            // RagdollParts offsets, and it ignores bodyVelocity. In the game the player's ragdoll
            // prefab is spawned and thrown with that velocity.
            if (spawnBody && gameObject) {
                var body = new GameObject(playerUsername + " body");
                body.transform.position = transform.position + positionOffset;
                deadBody = body.AddComponent<DeadBodyInfo>();
                deadBody.playerScript = this;
                deadBody.playerObjectId = StartOfRound.Instance ? Array.IndexOf(StartOfRound.Instance.allPlayerScripts, this) : 0;
                deadBody.causeOfDeath = causeOfDeath;
                deadBody.bodyParts = RagdollParts.Select(p => {
                    var limb = new GameObject(p.name);
                    limb.transform.SetParent(body.transform, false);
                    limb.transform.localPosition = p.at;
                    var part = limb.AddComponent<Rigidbody>();
                    part.isKinematic = true;
                    return part;
                }).ToArray();
                // The server spawns the body's grab object, which finds its ragdoll by the player's id.
                if (NetworkManager.Singleton && NetworkManager.Singleton.IsServer) {
                    var grab = new GameObject("RagdollGrabbableObject");
                    grab.transform.position = deadBody.bodyParts[5].position;
                    var net = grab.AddComponent<NetworkObject>();
                    var item = grab.AddComponent<RagdollGrabbableObject>();
                    item.itemProperties = ScriptableObject.CreateInstance<Item>();
                    item.itemProperties.itemName = "Body";
                    item.bodyID = (int)playerClientId;
                    item.ragdoll = deadBody;
                    deadBody.grabBodyObject = item;
                    net.Spawn();
                }
            }
            if (StartOfRound.Instance) StartOfRound.Instance.livingPlayers = Math.Max(0, StartOfRound.Instance.livingPlayers - 1);
        }
        public CauseOfDeath causeOfDeath;
        // The ragdoll's limbs, each with its place on the body; part 0 is the hips, part 5 the chest.
        static readonly (string name, Vector3 at)[] RagdollParts = {
            ("spine.002", Vector3.up * 0.5f), ("thigh.L", new Vector3(-0.15f, 0.4f, 0f)), ("thigh.R", new Vector3(0.15f, 0.4f, 0f)),
            ("arm.L", new Vector3(-0.35f, 1.2f, 0f)), ("arm.R", new Vector3(0.35f, 1.2f, 0f)), ("spine.004", Vector3.up * 1.2f),
            ("spine.005", Vector3.up * 1.6f) };

        public void MakeCriticallyInjured(bool enable) { criticallyInjured = enable; bleedingHeavily = enable; }
        public void ResetPlayerBloodObjects(bool resetBodyBlood = true) { }
        public void ResetFallGravity() => fallValue = fallValueUncapped = 0f;
        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject) {
            if (!gObject) return;
            gObject.isInElevator = droppedInElevator;
            gObject.isInShipRoom = droppedInShipRoom;
        }
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true) {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
            teleportedLastFrame = true;
        }
        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false) {
            for (int i = 0; i < ItemSlots.Length; i++) {
                var item = ItemSlots[i];
                if (!item) continue;
                item.parentObject = null;
                item.playerHeldBy = null;
                item.isHeld = item.isPocketed = item.heldByPlayerOnServer = false;
                item.transform.SetParent(null, true);
                if (itemsFall) item.FallToGround(true);
                ItemSlots[i] = null;
            }
            currentlyHeldObject = currentlyHeldObjectServer = null;
            isHoldingObject = twoHanded = false;
            carryWeight = 1f;
        }
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true) {
            var item = currentlyHeldObjectServer;
            if (!item) return;
            item.parentObject = null;
            item.DiscardItemOnClient();
            ItemSlots[currentItemSlot] = null;
            if (placeObject) { item.transform.SetParent(parentObjectTo ? parentObjectTo.transform : null, true); item.transform.localPosition = placePosition; }
            else item.FallToGround(true);
            carryWeight = Mathf.Clamp(carryWeight - (item.itemProperties ? item.itemProperties.weight - 1f : 0f), 1f, 10f);
            currentlyHeldObject = currentlyHeldObjectServer = null;
            isHoldingObject = twoHanded = false;
        }
        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null) {
            currentItemSlot = slot;
            if (fillSlotWithItem) ItemSlots[slot] = fillSlotWithItem;
            currentlyHeldObjectServer = currentlyHeldObject = ItemSlots[slot];
            isHoldingObject = currentlyHeldObjectServer;
        }
        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f) {
            if (!gameplayCamera) return false;
            Vector3 to = pos - gameplayCamera.transform.position;
            // This stub makes no raycast, so walls never block the view, and proximityAwareness is
            // ignored; in the game a linecast against the level's colliders must also be clear.
            return to.magnitude <= range && Vector3.Angle(gameplayCamera.transform.forward, to) <= width;
        }

        // Grabbing: the interact ray from the camera finds a GrabbableObject within grabDistance on the interactable layers.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGrabObject() {
            if (gameplayCamera) interactRay = new Ray(gameplayCamera.transform.position, gameplayCamera.transform.forward);
            if (isPlayerDead || inSpecialInteractAnimation || twoHanded || isGrabbingObjectAnimation) return;
            if (!Physics.Raycast(interactRay, out hit, grabDistance, interactableObjectsMask) || !hit.collider) return;
            var item = hit.collider.GetComponentInParent<GrabbableObject>();
            if (!item || !item.grabbable || item.isHeld || FirstEmptyItemSlot() < 0) return;
            currentlyGrabbingObject = item;
            grabInvalidated = false;
            item.InteractItem();
            isGrabbingObjectAnimation = true;
            twoHanded = item.itemProperties && item.itemProperties.twoHanded;
            carryWeight = Mathf.Clamp(carryWeight + (item.itemProperties ? item.itemProperties.weight - 1f : 0f), 1f, 10f);
            grabObjectAnimationTime = item.itemProperties && item.itemProperties.grabAnimationTime > 0f ? item.itemProperties.grabAnimationTime : 0.4f;
            GrabObjectServerRpc(item.NetworkObject && item.NetworkObject.IsSpawned ? new NetworkObjectReference(item.NetworkObject) : default);
            if (grabObjectCoroutine != null) StopCoroutine(grabObjectCoroutine);
            grabObjectCoroutine = StartCoroutine(GrabObject());
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GrabObjectServerRpc(NetworkObjectReference grabbedObject) {
            if (!grabbedObject.TryGet(out NetworkObject net)) return;
            var item = net.GetComponent<GrabbableObject>();
            if (item) { item.heldByPlayerOnServer = true; item.isHeld = true; }
        }
        private IEnumerator GrabObject() {
            var item = currentlyGrabbingObject;
            if (!item) { isGrabbingObjectAnimation = false; yield break; }
            int slot = FirstEmptyItemSlot();
            if (slot < 0) { isGrabbingObjectAnimation = false; yield break; }
            SwitchToItemSlot(slot, item);
            item.parentObject = localItemHolder;
            item.playerHeldBy = this;
            item.isHeld = true;
            item.hasBeenHeld = true;
            item.GrabItemOnClient();
            yield return new WaitForSeconds(grabObjectAnimationTime);
            isGrabbingObjectAnimation = false;
        }
        private int FirstEmptyItemSlot(GrabbableObject item = null) {
            if (ItemSlots[currentItemSlot] == null) return currentItemSlot;
            for (int i = 0; i < ItemSlots.Length; i++) if (ItemSlots[i] == null) return i;
            return -1;
        }
        private void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem = null) { }
        private void StopHoldInteractionOnTrigger() { isHoldingInteract = false; if (hoveringOverTrigger) hoveringOverTrigger.StopInteraction(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interact_performed(InputAction.CallbackContext context) {
            // The game ignores the interact key while the player is in a terminal.
            if (inTerminalMenu) return;
            if (hoveringOverTrigger && hoveringOverTrigger.holdInteraction) ClickHoldInteraction();
            else if (hoveringOverTrigger && hoveringOverTrigger.interactable) hoveringOverTrigger.Interact(transform);
            else BeginGrabObject();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClickHoldInteraction() { isHoldingInteract = true; }

        // Each frame the local player looks along the camera for an interact trigger, as the game's
        // cursor does; holding the interact key on a hold trigger fills it and then interacts.
        private float holdFill;
        private void Update() {
            if (!gameplayCamera || isPlayerDead) return;
            var cam = gameplayCamera.transform;
            hoveringOverTrigger = Physics.Raycast(cam.position, cam.forward, out var look, grabDistance, interactableObjectsMask, QueryTriggerInteraction.Collide)
                ? look.collider.GetComponentInParent<InteractTrigger>() : null;
            if (cursorTip) cursorTip.text = hoveringOverTrigger ? hoveringOverTrigger.hoverTip : "";
            // Letting go of the interact key before the hold fills cancels it.
            var interact = IngamePlayerSettings.Instance ? IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact") : null;
            if (isHoldingInteract && interact != null && !interact.IsPressed()) StopHoldInteractionOnTrigger();
            var trigger = hoveringOverTrigger;
            if (!trigger || !trigger.holdInteraction || !isHoldingInteract) { holdFill = 0f; return; }
            holdFill += Time.deltaTime * trigger.timeToHoldSpeedMultiplier;
            trigger.holdingInteractEvent.Invoke(holdFill / trigger.timeToHold);
            if (holdFill >= trigger.timeToHold) { holdFill = 0f; isHoldingInteract = false; trigger.Interact(transform); }
        }

        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) {
            DamagePlayer(force * 20, true, true, CauseOfDeath.Bludgeoning, 0, false, hitDirection);
            return true;
        }
        public bool CanBeShocked() => !isPlayerDead;
        public NetworkObject GetNetworkObject() => NetworkObject;
        public Vector3 GetShockablePosition() => gameplayCamera ? gameplayCamera.transform.position : transform.position + Vector3.up * 1.5f;
        public void ShockWithGun(PlayerControllerB shockedByPlayer) { }
        public void StopShockingWithGun() { }
    }
}

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipped, Scratching }

public interface IHittable {
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public interface IShockableWithGun {
    bool CanBeShocked();
    NetworkObject GetNetworkObject();
    Vector3 GetShockablePosition();
    void ShockWithGun(PlayerControllerB shockedByPlayer);
    void StopShockingWithGun();
}

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public partial class StartOfRound : NetworkBehaviour {
    public static StartOfRound Instance { get; set; }
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public GameObject[] allPlayerObjects = new GameObject[0];
    public PlayerControllerB localPlayerController;
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public Dictionary<int, GameObject> SpawnedShipUnlockables = new Dictionary<int, GameObject>();
    public Collider shipBounds, shipInnerRoomBounds;
    public Transform elevatorTransform, shipDoorNode, propsContainer;
    public UnlockablesList unlockablesList;
    public AllItemsList allItemsList;
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, allPlayersDead, hangarDoorsClosed;
    public int livingPlayers;
    // Layer masks over Room, Colliders, Default, Foliage and Players.
    public int collidersAndRoomMask = 2304, collidersAndRoomMaskAndDefault = 2305, collidersRoomDefaultAndFoliage = 3329;
    public GameObject explosionPrefab;
    public AudioListener audioListener;
    public Camera activeCamera;
    public AudioClip magnetOnAudio, magnetOffAudio;
    public AnimatedObjectTrigger closetLeftDoor, closetRightDoor;
    public ManualCameraRenderer mapScreen;
    public TextMeshProUGUI mapScreenPlayerName;
    public ReverbPreset shipReverb;
    public Dissonance.DissonanceComms voiceChatModule;

    private void Awake() { Instance = this; AddRegisteredContent(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() {
        AddRegisteredContent();
        livingPlayers = allPlayerScripts.Count(p => p && p.isPlayerControlled && !p.isPlayerDead);
        if (IsServer) LoadShipGrabbableItems();
    }

    // Adds what was registered through LethalLib: unlockables to the ship's list, items to the item list.
    public void AddRegisteredContent() {
        if (!unlockablesList) unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        if (!allItemsList) allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        foreach (var r in LethalLib.Modules.Unlockables.registeredUnlockables)
            if (r.unlockable != null && !unlockablesList.unlockables.Contains(r.unlockable)) unlockablesList.unlockables.Add(r.unlockable);
        foreach (var item in LethalLib.Modules.Items.plainItems.Select(p => p.item).Concat(LethalLib.Modules.Items.shopItems.Select(p => p.item)))
            if (item && !allItemsList.itemsList.Contains(item)) allItemsList.itemsList.Add(item);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
    // The game keeps the facility's room culler at the local player's camera.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateOcclusionCuller() {
        if (occlusionCuller && localPlayerController && localPlayerController.gameplayCamera) SetOcclusionCullerToPosition(localPlayerController.gameplayCamera.transform.position);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadShipGrabbableItems() {
        string file = GameNetworkManager.Instance ? GameNetworkManager.Instance.currentSaveFileName : "LCSaveFile1";
        if (!allItemsList || !ES3.KeyExists("shipGrabbableItemIDs", file)) return;
        int[] ids = ES3.Load("shipGrabbableItemIDs", file, new int[0]);
        float[] positions = ES3.Load("shipGrabbableItemPos", file, new float[0]);
        int[] values = ES3.Load("shipScrapValues", file, new int[0]);
        int[] data = ES3.Load("shipItemSaveData", file, new int[0]);
        for (int i = 0; i < ids.Length; i++) {
            if (ids[i] < 0 || ids[i] >= allItemsList.itemsList.Count || !allItemsList.itemsList[ids[i]] || !allItemsList.itemsList[ids[i]].spawnPrefab) continue;
            var props = allItemsList.itemsList[ids[i]];
            Vector3 at = positions.Length >= i * 3 + 3 ? new Vector3(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2]) : Vector3.zero;
            var spawned = Instantiate(props.spawnPrefab, at, Quaternion.identity, elevatorTransform);
            var item = spawned.GetComponent<GrabbableObject>();
            if (!item) continue;
            item.fallTime = 1f;
            item.hasHitGround = item.reachedFloorTarget = true;
            item.isInElevator = item.isInShipRoom = item.scrapPersistedThroughRounds = true;
            var net = spawned.GetComponent<NetworkObject>();
            if (net && !net.IsSpawned && NetworkManager.Singleton && NetworkManager.Singleton.IsServer) net.Spawn();
            if (props.isScrap && i < values.Length) item.SetScrapValue(values[i]);
            if (props.saveItemVariable && i < data.Length) item.LoadItemSaveData(data[i]);
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave() { shipIsLeaving = true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip() { }

    // Spawns the unlockable's prefab at the ship (or its stored position) and records it under its index.
    private void SpawnUnlockable(int unlockableIndex, bool spawnFromStorage = false) {
        if (unlockablesList == null || unlockableIndex < 0 || unlockableIndex >= unlockablesList.unlockables.Count) return;
        if (SpawnedShipUnlockables.TryGetValue(unlockableIndex, out var existing) && existing) return;
        var unlockable = unlockablesList.unlockables[unlockableIndex];
        if (!unlockable.prefabObject) return;
        var spawned = Instantiate(unlockable.prefabObject, elevatorTransform ? elevatorTransform.position : Vector3.zero, Quaternion.identity);
        if (unlockable.hasBeenMoved && !unlockable.inStorage) { spawned.transform.position = unlockable.placedPosition; spawned.transform.eulerAngles = unlockable.placedRotation; }
        if (elevatorTransform) spawned.transform.SetParent(elevatorTransform, true);
        var placeable = spawned.GetComponentInChildren<PlaceableShipObject>();
        if (placeable) placeable.unlockableID = unlockableIndex;
        var net = spawned.GetComponent<NetworkObject>();
        if (net && !net.IsSpawned && NetworkManager.Singleton && NetworkManager.Singleton.IsServer) net.Spawn();
        unlockable.hasBeenUnlockedByPlayer = true;
        SpawnedShipUnlockables[unlockableIndex] = spawned;
    }
    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount) {
        var terminal = FindObjectOfType<Terminal>();
        if (terminal) terminal.groupCredits = newGroupCreditsAmount;
        SpawnUnlockable(unlockableID);
    }
    public AdjacentRoomCullingModified occlusionCuller;
    public void SetOcclusionCullerToPosition(Vector3 position) { if (occlusionCuller) occlusionCuller.SetPosition(position); }
    public void SwitchCamera(Camera newCamera) { activeCamera = newCamera; }
    public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB localPlayer = null) { }
    public void SetPlayerObjectExtrapolate(bool enable) { }
    public void UpdatePlayerVoiceEffects() { }
    public void RefreshPlayerVoicePlaybackObjects() { }
    public void SendChangedWeightEvent() { }
}

public partial class AllItemsList : ScriptableObject {
    public List<Item> itemsList = new List<Item>();
}

public partial class UnlockablesList : ScriptableObject {
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

[Serializable]
public partial class UnlockableItem {
    public string unlockableName = "";
    public GameObject prefabObject;
    public int unlockableType = 1;
    public TerminalNode shopSelectionNode;
    public bool alwaysInStock, IsPlaceable, hasBeenMoved, inStorage, canBeStored = true, hasBeenUnlockedByPlayer, alreadyUnlocked, spawnPrefab = true;
    public int maxNumber = 1;
    public Vector3 placedPosition, placedRotation;
}

public partial class Item : ScriptableObject {
    public string itemName = "";
    public int itemId, creditsWorth;
    public float weight = 1f, verticalOffset, grabAnimationTime, batteryUsage = 600f;
    public int highestSalePercentage = 80;
    public bool twoHanded, twoHandedAnimation, isScrap, requiresBattery, automaticallySetUsingPower = true, saveItemVariable;
    public bool syncGrabFunction, syncUseFunction, syncDiscardFunction, holdButtonUse;
    public bool canBeGrabbedBeforeGameStart, disallowUtilitySlot, allowDroppingAheadOfPlayer;
    public string grabAnim = "", useAnim = "", pocketAnim = "", throwAnim = "";
    public string[] toolTips = new string[0];
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public AudioClip grabSFX, dropSFX, pocketSFX;
    public AudioClip[] clinkAudios = new AudioClip[0];
    public Vector3 rotationOffset, positionOffset, restingRotation;
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
    public Mesh[] meshVariants = new Mesh[0];
    public Material[] materialVariants = new Material[0];
}

public partial class ItemGroup : ScriptableObject {
}

public partial class Battery {
    public bool empty;
    public float charge;
    public Battery(bool isEmpty, float newCharge) { empty = isEmpty; charge = newCharge; }
}

public partial class GrabbableObject : NetworkBehaviour {
    public bool grabbable = true, isHeld, isHeldByEnemy, isPocketed, deactivated, hasHitGround, reachedFloorTarget, isBeingUsed;
    public bool heldByPlayerOnServer, grabbableToEnemies = true, hasBeenHeld, isInElevator, isInShipRoom, isInFactory = true;
    public bool scrapPersistedThroughRounds;
    public Transform parentObject;
    public Vector3 targetFloorPosition, startFallingPosition, originalScale = Vector3.one;
    public int scrapValue;
    public float fallTime = 1f, useCooldown, currentUseCooldown;
    public PlayerControllerB playerHeldBy;
    public Item itemProperties;
    public Battery insertedBattery;
    public string customGrabTooltip;
    public Collider[] propColliders = new Collider[0];
    public MeshRenderer mainObjectRenderer;
    public Rigidbody propBody;

    // Reads the prefab's item properties, colliders and starting floor position, and gives a battery-powered item a full battery.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start() {
        if (propColliders == null || propColliders.Length == 0) propColliders = GetComponentsInChildren<Collider>();
        if (!mainObjectRenderer) mainObjectRenderer = GetComponent<MeshRenderer>();
        originalScale = transform.localScale;
        if (itemProperties && itemProperties.requiresBattery && insertedBattery == null) insertedBattery = new Battery(false, 1f);
        if (!isHeld && parentObject == null) { startFallingPosition = targetFloorPosition = transform.localPosition; fallTime = 1f; hasHitGround = reachedFloorTarget = true; }
    }

    // Lowers the item towards its floor target while it falls; drains the battery while in use.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update() {
        if (currentUseCooldown > 0f) currentUseCooldown -= Time.deltaTime;
        if (isBeingUsed && itemProperties && itemProperties.requiresBattery && insertedBattery != null && itemProperties.batteryUsage > 0f) {
            insertedBattery.charge = Mathf.Max(0f, insertedBattery.charge - Time.deltaTime / itemProperties.batteryUsage);
            if (insertedBattery.charge <= 0f && !insertedBattery.empty) { insertedBattery.empty = true; isBeingUsed = false; UseUpBatteries(); }
        }
        if (!isHeld && parentObject == null && fallTime < 1f) {
            fallTime = Mathf.Min(1f, fallTime + Mathf.Abs(Time.deltaTime * 12f / Mathf.Max(0.1f, Vector3.Distance(startFallingPosition, targetFloorPosition))));
            transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
            if (fallTime >= 1f) { reachedFloorTarget = true; if (!hasHitGround) { hasHitGround = true; OnHitGround(); } }
        }
    }

    // A held item follows the object it is parented to (the player's hand or an enemy's grip).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LateUpdate() {
        if (parentObject == null) return;
        var props = itemProperties;
        transform.rotation = parentObject.rotation * Quaternion.Euler(props ? props.rotationOffset : Vector3.zero);
        transform.position = parentObject.position + parentObject.rotation * (props ? props.positionOffset : Vector3.zero);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual int GetItemDataToSave() => 0;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LoadItemSaveData(int saveData) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItemOnClient(bool buttonDown = true) {
        if (itemProperties && itemProperties.requiresBattery && (insertedBattery == null || insertedBattery.empty)) return;
        if (currentUseCooldown > 0f) return;
        currentUseCooldown = useCooldown;
        if (itemProperties && !itemProperties.holdButtonUse) isBeingUsed = !isBeingUsed; else isBeingUsed = buttonDown;
        ItemActivate(isBeingUsed, buttonDown);
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void UseUpBatteries() { isBeingUsed = false; }
    public virtual void ChargeBatteries() { }
    public virtual void EquipItem() { EnableItemMeshes(true); isPocketed = false; }
    public virtual void DiscardItem() { isHeld = isPocketed = false; playerHeldBy = null; parentObject = null; }
    public virtual void GrabItem() { }
    public virtual void InteractItem() { }
    public virtual void OnHitGround() { }
    public virtual void GrabItemFromEnemy(EnemyAI enemy) { isHeldByEnemy = true; }
    public virtual void DiscardItemFromEnemy() { isHeldByEnemy = false; }
    public virtual void DestroyObjectInHand(PlayerControllerB playerHolding) { deactivated = true; Destroy(gameObject); }

    public void GrabItemOnClient() { EquipItem(); GrabItem(); }
    public void DiscardItemOnClient() { DiscardItem(); }
    public void EnableItemMeshes(bool enable) { foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = enable; }
    public void SetScrapValue(int setValueTo) {
        scrapValue = setValueTo;
        var node = GetComponentInChildren<ScanNodeProperties>();
        if (node) { node.scrapValue = setValueTo; node.subText = "Value: $" + setValueTo; }
    }
    public void SyncBatteryServerRpc(int charge) {
        if (insertedBattery == null) insertedBattery = new Battery(charge <= 0, charge / 100f);
        else { insertedBattery.charge = charge / 100f; insertedBattery.empty = charge <= 0; }
    }

    // Sends the item from where it is to the floor below it, found by a raycast down.
    public void FallToGround(bool randomizePosition = false, bool fromPhysics = false, Vector3 startPosition = default) {
        fallTime = 0f;
        hasHitGround = reachedFloorTarget = false;
        startFallingPosition = transform.localPosition;
        Vector3 floor = GetItemFloorPosition(startPosition);
        targetFloorPosition = transform.parent ? transform.parent.InverseTransformPoint(floor) : floor;
    }
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default) {
        if (startPosition == Vector3.zero) startPosition = transform.position + Vector3.up * 0.15f;
        float offset = itemProperties ? itemProperties.verticalOffset : 0f;
        if (Physics.Raycast(startPosition, Vector3.down, out RaycastHit floorHit, 80f, 268437760, QueryTriggerInteraction.Ignore))
            return floorHit.point + Vector3.up * 0.04f + Vector3.up * offset;
        return startPosition;
    }
}

public partial class PhysicsProp : GrabbableObject { }

public partial class LungProp : GrabbableObject {
    public bool isLungDocked = true;
}

public partial class RagdollGrabbableObject : GrabbableObject {
    public DeadBodyInfo ragdoll;
    public int bodyID;
}

public partial class GunAmmo : GrabbableObject {
    public int ammoType;
}

public partial class Shovel : GrabbableObject {
    public int shovelHitForce = 1;
    public PlayerControllerB previousPlayerHeldBy;
    public AudioClip swing;
    public AudioClip[] hitSFX = new AudioClip[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitShovel(bool cancel = false) {
        if (cancel || !playerHeldBy) return;
        HitAlong(playerHeldBy, 1.5f, 0.8f, shovelHitForce);
    }

    // Hits everything hittable in a short sphere cast in front of the holder's camera.
    internal static bool HitAlong(PlayerControllerB holder, float reach, float radius, int force) {
        var cam = holder.gameplayCamera ? holder.gameplayCamera.transform : holder.transform;
        bool any = false;
        foreach (var h in Physics.SphereCastAll(cam.position + cam.right * -0.35f, radius, cam.forward, reach, 1084754248, QueryTriggerInteraction.Collide)) {
            if (!h.collider || h.collider.transform.IsChildOf(holder.transform)) continue;
            var target = h.collider.GetComponentInParent<IHittable>();
            if (target != null && target.Hit(force, cam.forward, holder, true)) any = true;
        }
        return any;
    }
}

public partial class KnifeItem : GrabbableObject {
    public int knifeHitForce = 1;
    public PlayerControllerB previousPlayerHeldBy;
    public AudioClip[] hitSFX = new AudioClip[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitKnife(bool cancel = false) {
        if (cancel || !playerHeldBy) return;
        Shovel.HitAlong(playerHeldBy, 0.75f, 0.3f, knifeHitForce);
    }
}

public partial class ShotgunItem : GrabbableObject {
    public int shellsLoaded = 2, gunCompatibleAmmoID = 1410;
    public Transform shotgunRayPoint;
    public AudioClip[] gunShootSFX = new AudioClip[0];
    public EnemyAI heldByEnemy;

    // Fires one shot: spends a shell and damages the local player if they are in the cone in front of the barrel.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward) {
        if (shellsLoaded <= 0) return;
        shellsLoaded--;
        var local = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
        if (!local || local == playerHeldBy || local.isPlayerDead) return;
        Vector3 to = local.transform.position + Vector3.up - shotgunPosition;
        float distance = to.magnitude;
        if (distance > 30f || Vector3.Angle(shotgunForward, to) > 30f) return;
        int damage = distance < 3.7f ? 100 : distance < 6f ? 40 : distance < 15f ? 20 : 10;
        local.DamagePlayer(damage, true, true, CauseOfDeath.Gunshots, 0, false, shotgunForward * 30f);
    }
}

public partial class BoomboxItem : GrabbableObject {
    public AudioSource boomboxAudio;
    public AudioClip[] musicAudios = new AudioClip[0];
    public bool isPlayingMusic;
}

public partial class SprayPaintItem : GrabbableObject {
    public static List<GameObject> sprayPaintDecals = new List<GameObject>();
    public static int sprayPaintDecalsIndex;
    public int maxSprayPaintDecals = 1000;
    public AudioClip sprayStart, sprayStop;
    public static Matrix4x4 ResizeMatrix(Matrix4x4 matrix, float shrinkAmount, bool shrink = true) {
        Vector3 scale = ExtractScaleFromMatrix(matrix);
        Vector3 next = shrink ? scale - Vector3.one * shrinkAmount : scale + Vector3.one * shrinkAmount;
        next = Vector3.Max(next, Vector3.zero);
        return Matrix4x4.TRS(matrix.GetPosition(), matrix.rotation, next);
    }
    public static Vector3 ExtractScaleFromMatrix(Matrix4x4 matrix) => matrix.lossyScale;
    public int sprayPaintMask = 605030721;
    private int sprayCanMatsIndex;
    private Vector3 previousSprayPosition;
    private float sprayCanTank = 1f, sprayCanShakeMeter = 1f;
    private bool isSpraying;
    public bool isWeedKillerSprayBottle;
    public float sprayIntervalSpeed = 0.01f;
    public AudioSource sprayAudio;
    public AudioClip spraySFX;
    public ParticleSystem sprayParticle;

    // Paints one decal where a ray from the given point hits the paintable layers.
    private bool AddSprayPaintLocal(Vector3 sprayPos, Vector3 sprayRot) {
        if (!Physics.Raycast(new Ray(sprayPos, sprayRot), out RaycastHit paintHit, 4f, sprayPaintMask, QueryTriggerInteraction.Collide)) return false;
        if (Vector3.Distance(paintHit.point, previousSprayPosition) < 0.175f) return false;
        previousSprayPosition = paintHit.point;
        var decal = new GameObject("SprayPaintDecal");
        decal.transform.position = paintHit.point + paintHit.normal * 0.01f;
        decal.transform.forward = -paintHit.normal;
        sprayPaintDecals.Add(decal);
        return true;
    }
}

public partial class PatcherTool : GrabbableObject {
    public AudioSource mainAudio, shockAudio;
    public GameObject lightningObject;
    public AudioClip[] beginShockClips = new AudioClip[0], finishShockClips = new AudioClip[0];
}

public partial class StunGrenadeItem : GrabbableObject {
    public bool hasExploded, explodeOnCollision, dontRequirePullingPin;
    public float TimeToExplode = 2.25f;
    public AudioClip explodeSFX;
    public AudioSource itemAudio;
    public bool spawnDamagingShockwave;
    public GameObject stunGrenadeExplosion;
    public static void StunExplosion(Vector3 explosionPosition, bool affectAudio, float flashSeverityMultiplier, float enemyStunTime, float flashSeverityDistanceRolloff = 1f, bool isHeldItem = false, PlayerControllerB playerHeldBy = null, PlayerControllerB playerThrownBy = null, float addToFlashSeverity = 0f) {
        // This stub only stuns enemies, and its overlap sphere is a fixed 12 units. affectAudio
        // and every flash argument are ignored, though in the game players near the blast are also
        // flashed and deafened.
        foreach (var c in Physics.OverlapSphere(explosionPosition, 12f, 524288, QueryTriggerInteraction.Collide)) {
            var detect = c.GetComponent<EnemyAICollisionDetect>();
            if (detect && detect.mainScript && enemyStunTime > 0f) detect.mainScript.SetEnemyStunned(true, enemyStunTime, playerThrownBy);
        }
    }
}

public partial class DeadBodyInfo : MonoBehaviour {
    public PlayerControllerB playerScript;
    public int playerObjectId;
    public Rigidbody[] bodyParts = new Rigidbody[0];
    public Rigidbody attachedLimb;
    public Transform attachedTo;
    public bool matchPositionExactly = true, lerpBeforeMatchingPosition, deactivated;
    public GrabbableObject grabBodyObject;
    public CauseOfDeath causeOfDeath;

    // An attached body is carried: the whole ragdoll moves so that the attached limb sits on its anchor.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() {
        if (attachedTo && attachedLimb && matchPositionExactly) transform.position += attachedTo.position - attachedLimb.position;
    }
}

public enum ScreenShakeType { Small, Big, Long, VeryStrong }

public partial class HUDManager : NetworkBehaviour {
    public static HUDManager Instance { get; set; }
    public AudioSource UIAudio;
    public AudioClip scanSFX;
    public float flashFilter, cadaverFilter;
    public TextMeshProUGUI signalTranslatorText, totalValueText;
    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];
    public Animator scanEffectAnimator, gasHelmetAnimator, gameOverAnimator;
    public AudioLowPassFilter audioListenerLowPass;
    public RectTransform[] scanElements = new RectTransform[0];
    public Image[] itemSlotIcons = new Image[0];
    public Image itemOnlySlotIcon;
    public string lastTipHeader = "", lastTipBody = "";
    public int lastHealthShown = 100;
    private int boxesAdded;
    private bool hudHidden;

    private void Awake() { Instance = this; }
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") {
        lastTipHeader = headerText; lastTipBody = bodyText;
    }
    /// <summary>
    /// This stub only records the number; in the game the health display on the HUD is redrawn.
    /// </summary>
    public void UpdateHealthUI(int health, bool hurtPlayer = true) { lastHealthShown = health; }
    public void SetCracksOnVisor(float playerHealth) { }
    /// <summary>
    /// This does nothing in this stub; in the game it shakes the local player's camera.
    /// </summary>
    public void ShakeCamera(ScreenShakeType shakeType) { }
    public void UpdateBoxesSpectateUI() { boxesAdded = StartOfRound.Instance ? StartOfRound.Instance.allPlayerScripts.Count(p => p && p.isPlayerDead) : 0; }
    private void RemoveSpectateUI() { boxesAdded = 0; }
    private void HideHUD(bool hide) { hudHidden = hide; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null) {
        for (int i = 0; i < controlTipLines.Length; i++) if (controlTipLines[i]) controlTipLines[i].text = allLines != null && i < allLines.Length ? allLines[i] : "";
    }
}

public partial class RoundManager : NetworkBehaviour {
    public static RoundManager Instance { get; set; }
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public GameObject[] outsideAINodes = new GameObject[0], insideAINodes = new GameObject[0];
    public GameObject mapPropsContainer;
    public Transform VehiclesContainer;
    public Collider startRoomSpecialBounds;
    public SelectableLevel currentLevel;
    public System.Random LevelRandom = new System.Random(0), AnomalyRandom = new System.Random(0);

    private void Awake() { Instance = this; }

    // Samples the navigation mesh near a point; without a baked mesh the point itself is the answer.
    public Vector3 GetNavMeshPosition(Vector3 pos, UnityEngine.AI.NavMeshHit navHit = default, float sampleRadius = 5f, int areaMask = -1) {
        if (UnityEngine.AI.NavMesh.SamplePosition(pos, out navHit, sampleRadius, areaMask)) return navHit.position;
        return pos;
    }
    // Tells every enemy within range that it heard a noise there.
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0) {
        if (noiseIsInsideClosedShip) noiseRange /= 2f;
        foreach (var c in Physics.OverlapSphere(noisePosition, noiseRange, 8912896, QueryTriggerInteraction.Collide)) {
            var listener = c.GetComponentInParent<INoiseListener>();
            if (listener != null) listener.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowStaticElectricityWarningServerRpc(NetworkObjectReference warningObject, float timeLeft) { }
}

public interface INoiseListener {
    void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0);
}

public partial class GameNetworkManager : MonoBehaviour {
    public static GameNetworkManager Instance { get; set; }
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";

    private void Awake() { Instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveItemsInShip() {
        var round = StartOfRound.Instance;
        if (!round || !round.allItemsList) return;
        var ids = new List<int>(); var positions = new List<float>(); var values = new List<int>(); var data = new List<int>();
        foreach (var item in FindObjectsOfType<GrabbableObject>()) {
            if (!item || item.deactivated || !item.itemProperties || !(item.isInShipRoom || item.isInElevator) || item is RagdollGrabbableObject) continue;
            int id = round.allItemsList.itemsList.IndexOf(item.itemProperties);
            if (id < 0) continue;
            ids.Add(id);
            var at = item.transform.position;
            positions.Add(at.x); positions.Add(at.y); positions.Add(at.z);
            values.Add(item.scrapValue);
            data.Add(item.itemProperties.saveItemVariable ? item.GetItemDataToSave() : 0);
        }
        ES3.Save("shipGrabbableItemIDs", ids.ToArray(), currentSaveFileName);
        ES3.Save("shipGrabbableItemPos", positions.ToArray(), currentSaveFileName);
        ES3.Save("shipScrapValues", values.ToArray(), currentSaveFileName);
        ES3.Save("shipItemSaveData", data.ToArray(), currentSaveFileName);
    }
}

public partial class QuickMenuManager : MonoBehaviour {
    public bool isMenuOpen;
    public GameObject menuContainer;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenQuickMenu() { isMenuOpen = true; if (menuContainer) menuContainer.SetActive(true); }
}

public partial class MenuManager : MonoBehaviour {
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public partial class TerminalNode : ScriptableObject {
    public string displayText = "";
    public bool clearPreviousText;
    public int buyItemIndex = -1, shipUnlockableID = -1, itemCost;
    public bool buyUnlockable;
}

[Serializable]
public partial class CompatibleNoun {
    public TerminalKeyword noun;
    public TerminalNode result;
}

public partial class TerminalKeyword : ScriptableObject {
    public string word = "";
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalNode specialKeywordResult;
}

[Serializable]
public partial class TerminalNodesList {
    public List<TerminalNode> specialNodes = new List<TerminalNode>();
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public partial class Terminal : NetworkBehaviour {
    public int groupCredits = 60, numberOfItemsInDropship, textAdded;
    public int[] itemSalesPercentages = new int[0];
    public Item[] buyableItemsList = new Item[0];
    public List<int> orderedItemsFromTerminal = new List<int>();
    public TMP_InputField screenText;
    public Canvas terminalUIScreen;
    public TerminalNodesList terminalNodes = new TerminalNodesList();
    public TerminalNode currentNode;
    public string currentText = "";
    public bool terminalInUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { AddRegisteredStock(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { AddRegisteredStock(); }

    // Puts LethalLib's shop items in the store list and gives each store unlockable a purchase node and keyword.
    public void AddRegisteredStock() {
        var shop = LethalLib.Modules.Items.shopItems.Select(s => s.item).Where(i => i && !buyableItemsList.Contains(i)).ToArray();
        if (shop.Length > 0) buyableItemsList = buyableItemsList.Concat(shop).ToArray();
        if (itemSalesPercentages.Length != buyableItemsList.Length)
            itemSalesPercentages = itemSalesPercentages.Concat(Enumerable.Repeat(100, Math.Max(0, buyableItemsList.Length - itemSalesPercentages.Length))).Take(buyableItemsList.Length).ToArray();
        var round = StartOfRound.Instance;
        if (!round) return;
        round.AddRegisteredContent();
        foreach (var r in LethalLib.Modules.Unlockables.registeredUnlockables) {
            if (r.unlockable == null || r.StoreType == LethalLib.Modules.StoreType.None) continue;
            int index = round.unlockablesList.unlockables.IndexOf(r.unlockable);
            if (index < 0 || terminalNodes.allKeywords.Any(k => k && k.specialKeywordResult && k.specialKeywordResult.shipUnlockableID == index)) continue;
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.name = r.unlockable.unlockableName + "BuyNode";
            node.shipUnlockableID = index;
            node.buyUnlockable = true;
            node.itemCost = r.price;
            node.clearPreviousText = true;
            node.displayText = "Ordered the " + r.unlockable.unlockableName + ".";
            r.unlockable.shopSelectionNode = node;
            var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            keyword.word = r.unlockable.unlockableName.ToLowerInvariant();
            keyword.specialKeywordResult = node;
            terminalNodes.allKeywords = terminalNodes.allKeywords.Append(keyword).ToArray();
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PressESC(InputAction.CallbackContext context) { QuitTerminal(); }
    // Entering the terminal (its trigger's E) puts the local player in its menu and shows its screen; quitting undoes it.
    public void BeginUsingTerminal() {
        terminalInUse = true;
        var local = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
        if (local) local.inTerminalMenu = true;
        if (terminalUIScreen) terminalUIScreen.enabled = true;
    }
    public void QuitTerminal(bool syncTerminalInUse = true) {
        terminalInUse = false;
        var local = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
        if (local) local.inTerminalMenu = false;
        if (terminalUIScreen) terminalUIScreen.enabled = false;
    }

    // Reads the words typed since the last node and finds the keyword they name; a store item name makes a purchase node.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private TerminalNode ParsePlayerSentence() {
        string text = screenText ? screenText.text : currentText;
        int added = Mathf.Clamp(textAdded, 0, text.Length);
        string typed = text.Substring(text.Length - added).Trim().ToLowerInvariant();
        if (typed.Length == 0) return null;
        string[] words = typed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = string.Join(" ", words.Skip(1));
        string query = words[0] == "buy" && words.Length > 1 ? rest : typed;
        bool Names(string word, string said) => word == said || (said.Length >= 3 && word.StartsWith(said));
        foreach (var keyword in terminalNodes.allKeywords) {
            if (!keyword || string.IsNullOrEmpty(keyword.word)) continue;
            if (keyword.isVerb && keyword.word == words[0] && words.Length > 1) {
                foreach (var option in keyword.compatibleNouns)
                    if (option?.noun && Names(option.noun.word, rest)) return option.result;
            }
            else if (keyword.specialKeywordResult && (Names(keyword.word, query) || Names(keyword.word, typed))) return keyword.specialKeywordResult;
        }
        for (int i = 0; i < buyableItemsList.Length; i++) {
            var item = buyableItemsList[i];
            if (!item || !Names(item.itemName.ToLowerInvariant(), query)) continue;
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.buyItemIndex = i;
            node.itemCost = item.creditsWorth;
            node.displayText = "Ordered " + item.itemName + ".";
            return node;
        }
        return null;
    }
    public void LoadNewNode(TerminalNode node) {
        currentNode = node;
        if (!node) return;
        // A purchase the credits don't cover buys nothing and is refused.
        bool refused = (node.buyItemIndex >= 0 || node.shipUnlockableID >= 0 && node.buyUnlockable) && node.itemCost > groupCredits;
        if (node.buyItemIndex >= 0 && !refused) { groupCredits -= node.itemCost; orderedItemsFromTerminal.Add(node.buyItemIndex); numberOfItemsInDropship++; }
        var round = StartOfRound.Instance;
        if (node.shipUnlockableID >= 0 && node.buyUnlockable && !refused && round && round.unlockablesList
            && node.shipUnlockableID < round.unlockablesList.unlockables.Count) {
            var unlockable = round.unlockablesList.unlockables[node.shipUnlockableID];
            if (!unlockable.hasBeenUnlockedByPlayer && !unlockable.alreadyUnlocked) round.BuyShipUnlockableServerRpc(node.shipUnlockableID, groupCredits - node.itemCost);
        }
        string shown = refused ? "Not enough credits to buy that.\n" : node.displayText;
        currentText = node.clearPreviousText ? shown : currentText + shown;
        if (screenText) screenText.text = currentText;
        textAdded = 0;
    }
    public void OnSubmit() {
        var node = ParsePlayerSentence();
        if (node) LoadNewNode(node);
    }
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip) { groupCredits = newGroupCredits; numberOfItemsInDropship = numItemsInShip; }
}

public partial class InteractTrigger : NetworkBehaviour {
    public string hoverTip = "", disabledHoverTip = "", holdTip = "";
    public Sprite hoverIcon;
    public bool interactable = true, oneHandedItemAllowed = true, twoHandedItemAllowed, holdInteraction, isBeingHeldByPlayer;
    public bool isLadder, specialCharacterAnimation, isPlayingSpecialAnimation, interactCooldown = true;
    public float timeToHold = 0.5f, timeToHoldSpeedMultiplier = 1f;
    public bool triggerOnce;
    public InteractEvent onInteractEarlyOtherClients = new InteractEvent();
    public InteractEvent onInteract = new InteractEvent(), onInteractEarly = new InteractEvent(), onStopInteract = new InteractEvent(), onCancelAnimation = new InteractEvent();
    public InteractEventFloat holdingInteractEvent = new InteractEventFloat();
    public PlayerControllerB lockedPlayer;

    public void Interact(Transform playerTransform) {
        if (!interactable) return;
        var player = playerTransform ? playerTransform.GetComponent<PlayerControllerB>() : null;
        onInteract.Invoke(player);
    }
    public void StopInteraction() { isBeingHeldByPlayer = false; if (lockedPlayer) onStopInteract.Invoke(lockedPlayer); }
}

[Serializable]
public partial class InteractEvent : UnityEngine.Events.UnityEvent<PlayerControllerB> { }
[Serializable]
public partial class InteractEventFloat : UnityEngine.Events.UnityEvent<float> { }

public partial class DoorLock : NetworkBehaviour {
    public bool isLocked, isPickingLock;
    public float maxTimeLeft = 60f, lockPickTimeLeft = 60f;
    public InteractTrigger doorTrigger, doorTriggerB;
    public DoorLock twinDoor;
    public AudioSource doorLockSFX;
    public AudioClip pickingLockSFX;
    public void UnlockDoor() { isLocked = false; isPickingLock = false; if (doorTrigger) doorTrigger.interactable = true; }
    public void UnlockDoorSyncWithServer() { UnlockDoor(); if (twinDoor && twinDoor.isLocked) twinDoor.UnlockDoor(); }
    public void LockDoor(float timeToLockPick = 30f) { isLocked = true; lockPickTimeLeft = maxTimeLeft = timeToLockPick; }
}

public partial class EntranceTeleport : NetworkBehaviour {
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
    public Transform exitPoint;
    public InteractTrigger triggerScript;
    public bool FindExitPoint() {
        foreach (var e in FindObjectsOfType<EntranceTeleport>())
            if (e != this && e.entranceId == entranceId && e.isEntranceToBuilding != isEntranceToBuilding) { exitPoint = e.entrancePoint; return true; }
        return false;
    }
    public void TeleportPlayer() {
        var local = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
        if (!local || (!exitPoint && !FindExitPoint())) return;
        local.TeleportPlayer(exitPoint.position);
        local.isInsideFactory = isEntranceToBuilding;
    }
}

public partial class AnimatedObjectTrigger : NetworkBehaviour {
    public Animator triggerAnimator;
    public bool boolValue, isBool = true;
    public string animationString = "";
    public void TriggerAnimation(PlayerControllerB playerWhoTriggered) { boolValue = !boolValue; if (triggerAnimator) triggerAnimator.SetBool(animationString, boolValue); }
}

public partial class Turret : NetworkBehaviour, IHittable {
    public TurretMode turretMode;
    public bool turretActive = true;
    private bool hasLineOfSight, enteringBerserkMode;
    private float turretInterval, berserkTimer;
    public float rotationRange = 45f;
    public Transform aimPoint, centerPoint, forwardFacingPos;
    public Transform turnTowardsObjectCompass;
    public PlayerControllerB targetPlayerWithRotation;
    public AudioSource mainAudio;

    // Sweeps its arc for players four times a second; charges 1.5 s on one in sight, then fires
    // at it every 0.21 s while hasLineOfSight holds (kept up to date only for a targeted player).
    // Each beat is taken once the interval has reached it; otherwise the interval grows.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() {
        if (!turretActive) { turretMode = TurretMode.Detection; return; }
        if (targetPlayerWithRotation) hasLineOfSight = CheckForPlayersInSight(3f) == targetPlayerWithRotation;
        float beat = turretMode == TurretMode.Detection ? 0.25f : turretMode == TurretMode.Charging ? 1.5f : 0.21f;
        if (turretMode != TurretMode.Berserk && turretInterval < beat) { turretInterval += Time.deltaTime; return; }
        if (turretMode == TurretMode.Detection) {
            turretInterval = 0f;
            targetPlayerWithRotation = CheckForPlayersInSight(3f);
            if (targetPlayerWithRotation) { hasLineOfSight = true; turretMode = TurretMode.Charging; }
        }
        else if (turretMode == TurretMode.Charging) { turretMode = hasLineOfSight ? TurretMode.Firing : TurretMode.Detection; turretInterval = 0f; }
        else if (turretMode == TurretMode.Firing) {
            turretInterval = 0f;
            if (!hasLineOfSight) { turretMode = TurretMode.Detection; targetPlayerWithRotation = null; return; }
            var local = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
            if (local && targetPlayerWithRotation == local) local.DamagePlayer(50, true, true, CauseOfDeath.Gunshots, 0, false, (aimPoint ? aimPoint.forward : transform.forward) * 40f);
        }
        else if (turretMode == TurretMode.Berserk) { berserkTimer -= Time.deltaTime; if (berserkTimer <= 0f) { turretMode = TurretMode.Detection; enteringBerserkMode = false; } }
    }
    public PlayerControllerB CheckForPlayersInSight(float radius = 2f, bool angleRangeCheck = false) {
        Transform from = centerPoint ? centerPoint : transform;
        Vector3 forward = forwardFacingPos ? forwardFacingPos.forward : transform.forward;
        if (!StartOfRound.Instance) return null;
        foreach (var p in StartOfRound.Instance.allPlayerScripts) {
            if (!p || p.isPlayerDead || !p.isPlayerControlled) continue;
            Vector3 to = p.transform.position + Vector3.up - from.position;
            if (to.magnitude > 30f || Vector3.Angle(forward, to) > rotationRange) continue;
            if (Physics.Raycast(from.position, to.normalized, out RaycastHit h, to.magnitude, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore)) continue;
            return p;
        }
        return null;
    }
    public void SwitchTurretMode(int mode) { turretMode = (TurretMode)mode; }
    public void SetToModeClientRpc(int mode) { SwitchTurretMode(mode); }
    public void EnterBerserkModeServerRpc(int playerWhoTriggered) { turretMode = TurretMode.Berserk; enteringBerserkMode = true; berserkTimer = 9f; }
    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) {
        if (turretMode == TurretMode.Berserk) return false;
        EnterBerserkModeServerRpc(playerWhoHit ? (int)playerWhoHit.playerClientId : -1);
        return true;
    }
}

public enum TurretMode { Detection, Charging, Firing, Berserk }

public partial class Landmine : NetworkBehaviour, IHittable {
    public bool hasExploded, localPlayerOnMine;
    private bool mineActivated = true;
    public Animator mineAnimator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOffMineAnimation() { hasExploded = true; if (mineAnimator) mineAnimator.SetTrigger("detonate"); Detonate(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Detonate() {
        hasExploded = true;
        SpawnExplosion(transform.position + Vector3.up, true, 5.7f, 6f);
    }
    public void PressMineServerRpc() { localPlayerOnMine = true; }
    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) {
        if (hasExploded || !mineActivated) return false;
        SetOffMineAnimation();
        return true;
    }

    // Kills players inside killRange and hurts those inside damageRange; hits everything hittable nearby.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f,
        int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false) {
        // No explosion effect is spawned in this stub whatever spawnExplosionEffect says, and
        // physicsForce, overridePrefab and goThroughCar are ignored. In the game the effect is
        // spawned, and bodies and players in range are pushed by the force.
        var local = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
        if (local && !local.isPlayerDead) {
            float d = Vector3.Distance(local.transform.position + Vector3.up, explosionPosition);
            if (d < killRange) local.KillPlayer((local.transform.position - explosionPosition).normalized * 40f, true, CauseOfDeath.Blast);
            else if (d < damageRange) local.DamagePlayer(nonLethalDamage, true, true, CauseOfDeath.Blast);
        }
        foreach (var c in Physics.OverlapSphere(explosionPosition, damageRange, 2621448, QueryTriggerInteraction.Collide)) {
            if (!c) continue;
            var detect = c.GetComponent<EnemyAICollisionDetect>();
            if (detect && detect.mainScript && Vector3.Distance(c.transform.position, explosionPosition) < killRange * 1.5f) detect.mainScript.HitEnemyOnLocalClient(6);
            var mine = c.GetComponentInParent<Landmine>();
            if (mine && !mine.hasExploded && Vector3.Distance(c.transform.position, explosionPosition) < 6f) mine.SetOffMineAnimation();
        }
    }
}

public partial class SpikeRoofTrap : NetworkBehaviour {
    public bool trapActive = true;
    public Transform laserEye;
}

public partial class AutoParentToShip : MonoBehaviour {
    public bool disableObject, overrideOffset;
    public int unlockableID = -1;
    public Vector3 positionOffset, rotationOffset;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() {
        if (!StartOfRound.Instance || !StartOfRound.Instance.elevatorTransform) return;
        if (!overrideOffset) {
            positionOffset = StartOfRound.Instance.elevatorTransform.InverseTransformPoint(transform.position);
            rotationOffset = (Quaternion.Inverse(StartOfRound.Instance.elevatorTransform.rotation) * transform.rotation).eulerAngles;
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() {
        if (!StartOfRound.Instance || !StartOfRound.Instance.elevatorTransform) return;
        var ship = StartOfRound.Instance.elevatorTransform;
        transform.rotation = ship.rotation * Quaternion.Euler(rotationOffset);
        transform.position = ship.TransformPoint(positionOffset);
    }
    public void MoveToOffset() => LateUpdate();
}

public partial class PlaceableShipObject : MonoBehaviour {
    public int unlockableID;
    public bool inUse, AllowPlacementOnWalls, AllowPlacementOnCounters, overrideWallOffset;
    public float yOffset, wallOffset;
    public Transform mainTransform;
    public MeshFilter mainMesh;
    public Collider placeObjectCollider;
    public AutoParentToShip parentObject;
    public AudioClip placeObjectSFX;
}

public partial class ShipBuildModeManager : NetworkBehaviour {
    public static ShipBuildModeManager Instance { get; set; }
    public bool InBuildMode;
    private PlaceableShipObject placingObject;
    private void Awake() { Instance = this; }
    public void PlaceShipObjectServerRpc(Vector3 newPosition, Vector3 newRotation, NetworkObjectReference objectRef, int playerWhoMoved) {
        if (objectRef.TryGet(out NetworkObject net)) PlaceShipObject(newPosition, newRotation, net.GetComponentInChildren<PlaceableShipObject>(), false);
    }
    public void PlaceShipObject(Vector3 placementPosition, Vector3 placementRotation, PlaceableShipObject placeableObject, bool placementSFX = true) {
        if (!placeableObject) return;
        var main = placeableObject.parentObject ? placeableObject.parentObject.transform : placeableObject.mainTransform;
        if (main) { main.position = placementPosition; main.eulerAngles = placementRotation; }
        if (placeableObject.parentObject && StartOfRound.Instance && StartOfRound.Instance.elevatorTransform) {
            placeableObject.parentObject.positionOffset = StartOfRound.Instance.elevatorTransform.InverseTransformPoint(placementPosition);
            placeableObject.parentObject.rotationOffset = (Quaternion.Inverse(StartOfRound.Instance.elevatorTransform.rotation) * Quaternion.Euler(placementRotation)).eulerAngles;
        }
        if (StartOfRound.Instance && StartOfRound.Instance.unlockablesList != null && placeableObject.unlockableID >= 0 && placeableObject.unlockableID < StartOfRound.Instance.unlockablesList.unlockables.Count) {
            var u = StartOfRound.Instance.unlockablesList.unlockables[placeableObject.unlockableID];
            u.placedPosition = placementPosition; u.placedRotation = placementRotation; u.hasBeenMoved = true;
        }
    }
}

public partial class ManualCameraRenderer : NetworkBehaviour {
    public Camera cam, mapCamera;
    public int targetTransformIndex;
    public List<TransformAndName> radarTargets = new List<TransformAndName>();
    public MeshRenderer mesh;
    public bool renderAtLowerFramerate, enableHeadMountedCam;
    public float fps = 60f;
    public Camera headMountedCam;
    public Material onScreenMat;
    // The next target is shown, and its name on the ship's monitor label.
    public void SwitchRadarTargetForward(bool callRPC) {
        if (radarTargets.Count == 0) return;
        targetTransformIndex = (targetTransformIndex + 1) % radarTargets.Count;
        var label = StartOfRound.Instance ? StartOfRound.Instance.mapScreenPlayerName : null;
        if (label) label.text = "MONITORING: " + radarTargets[targetTransformIndex].name;
    }
    private bool isScreenOn = true;
}

[Serializable]
public partial class TransformAndName {
    public Transform transform;
    public string name;
    public bool isNonPlayer;
    public TransformAndName(Transform newTransform, string newName, bool isNonPlayer = false) { transform = newTransform; name = newName; this.isNonPlayer = isNonPlayer; }
}

public partial class VehicleController : NetworkBehaviour {
    public Rigidbody mainRigidbody, ragdollPhysicsBody, windwiperPhysicsBody1, windwiperPhysicsBody2;
    public BoxCollider boundsCollider;
    public InteractTrigger driverSeatTrigger, passengerSeatTrigger;
    public PlayerControllerB currentDriver, currentPassenger;
    public bool magnetedToShip, inDropshipAnimation, hasBeenSpawned, carDestroyed;
    public Vector3 syncedPosition;
    public Quaternion syncedRotation;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate() {
        if (mainRigidbody && !mainRigidbody.isKinematic && IsOwner) { syncedPosition = mainRigidbody.position; syncedRotation = mainRigidbody.rotation; }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SyncCarPhysicsToOtherClients() { syncedPosition = transform.position; syncedRotation = transform.rotation; }
}

public partial class StormyWeather : MonoBehaviour {
    public Vector3 lastStrikePosition;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LightningStrike(Vector3 strikePosition, bool useTargetedObject) {
        lastStrikePosition = strikePosition;
        Landmine.SpawnExplosion(strikePosition + Vector3.up * 0.25f, false, 2.4f, 5f);
    }
}

public partial class ScanNodeProperties : MonoBehaviour {
    public string headerText = "", subText = "";
    public int nodeType, scrapValue, maxRange = 80, minRange = 5;
    public bool requiresLineOfSight = true;
}

public partial class MoldSpreadManager : NetworkBehaviour {
    public List<GameObject> generatedMold = new List<GameObject>();
    public BatchAllMeshChildren grassInstancer;
    public void DestroyMoldAtPosition(Vector3 pos, bool playEffect = false) {
        foreach (var m in generatedMold.ToArray()) if (m && Vector3.Distance(m.transform.position, pos) < 0.5f) { m.SetActive(false); generatedMold.Remove(m); }
        if (grassInstancer) grassInstancer.RemovePlant(pos, 0.5f);
    }
}

public partial class BatchAllMeshChildren : MonoBehaviour {
    public List<Vector3> batchedPositions = new List<Vector3>();
    public List<List<Matrix4x4>> Batches = new List<List<Matrix4x4>>();
    public int batchSize = 1023;
    // Each plant's matrix lives in Batches[i / batchSize][i % batchSize], in the order of batchedPositions.
    public (int, int) GetWeedPositionInMatrixList(int index) => (index / batchSize, index % batchSize);
    // A destroyed plant leaves both lists: the nearest within reach goes, and the plants after it move up a slot.
    public void RemovePlant(Vector3 position, float within) {
        int i = batchedPositions.FindIndex(p => Vector3.Distance(p, position) < within);
        for (int j = i + 1; i >= 0 && j < batchedPositions.Count; j++)
            if (Vector3.Distance(batchedPositions[j], position) < Vector3.Distance(batchedPositions[i], position)) i = j;
        if (i < 0) return;
        batchedPositions.RemoveAt(i);
        var matrices = Batches.SelectMany(b => b).ToList();
        if (i < matrices.Count) matrices.RemoveAt(i);
        Batches.Clear();
        for (int at = 0; at < matrices.Count; at += batchSize) Batches.Add(matrices.GetRange(at, Math.Min(batchSize, matrices.Count - at)));
    }
}

public partial class PlayerVoiceIngameSettings : MonoBehaviour {
    public void InitializeComponents() { if (!voiceAudio) voiceAudio = GetComponent<AudioSource>(); }
    public AudioSource voiceAudio;
    public bool set;
}

public partial class SoundManager : NetworkBehaviour {
    public static SoundManager Instance { get; set; }
    public float earsRingingTimer;
    public float[] playerVoicePitchTargets = new float[4], playerVoicePitches = new float[4];
    private void Awake() { Instance = this; }
    public void SetPlayerPitch(float pitch, int playerObjNum) {
        if (playerObjNum < 0) return;
        if (playerObjNum >= playerVoicePitches.Length) { Array.Resize(ref playerVoicePitches, playerObjNum + 1); Array.Resize(ref playerVoicePitchTargets, playerObjNum + 1); }
        playerVoicePitches[playerObjNum] = playerVoicePitchTargets[playerObjNum] = pitch;
    }
}

public partial class TimeOfDay : NetworkBehaviour {
    public static TimeOfDay Instance { get; set; }
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    private void Awake() { Instance = this; }
}

public partial class SelectableLevel : ScriptableObject {
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>(), OutsideEnemies = new List<SpawnableEnemyWithRarity>(), DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
}

[Serializable]
public partial class SpawnableEnemyWithRarity {
    public EnemyType enemyType;
}

public partial class EnemyType : ScriptableObject {
    public bool canDie = true, destroyOnDeath = true, canBeStunned = true;
    public float stunTimeMultiplier = 1f;
    public AudioClip[] audioClips = new AudioClip[0];
}

public partial class ReverbPreset : ScriptableObject {
    public float room;
}

public partial class AudioReverbTrigger : NetworkBehaviour {
    public ReverbPreset reverbPreset;
}

public partial class OccludeAudio : MonoBehaviour {
    public bool overridingLowPass;
}

public partial class BreakerBox : NetworkBehaviour {
    public bool isPowerOn = true;
}

public partial class ItemCharger : NetworkBehaviour {
    public InteractTrigger triggerScript;
    public AudioSource zapAudio;
}

// The game's room occlusion culler, a change of DunGen's adjacent-room culling; only its current tile is read here.
public partial class AdjacentRoomCullingModified : MonoBehaviour {
    private DunGen.Tile currentTile;
    public Transform targetCamera;
    public Vector3 cullPosition;
    public void SetToStartTile() { currentTile = FindObjectOfType<DunGen.Tile>(); }
    public void SetPosition(Vector3 position) { cullPosition = position; }
}

namespace DunGen {
    public partial class Tile : MonoBehaviour {
        public Bounds Bounds;
    }
}

public partial class BeltBagItem : GrabbableObject {
    public List<GrabbableObject> objectsInBag = new List<GrabbableObject>();
}

public partial class BeltBagInventoryUI : MonoBehaviour {
    public GameObject panel;
    public GameObject[] inventorySlots = new GameObject[0];
    public Image[] inventorySlotIcons = new Image[0];
    public Image cursorGrabbingObjectImage;
}

public partial class IngamePlayerSettings : MonoBehaviour {
    public static IngamePlayerSettings Instance { get; set; }
    public UnityEngine.InputSystem.PlayerInput playerInput;
    private void Awake() { Instance = this; }
}

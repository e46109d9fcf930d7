// Stand-in for the game's ship scene: builds the objects the game's scene holds for a host session
// (network manager, round, HUD, terminal, one local player on the landed ship); not the game's code.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public static class GameScene {
    // Starts a host session the way the game does once its ship scene has loaded; returns the local player.
    public static PlayerControllerB StartHost(string playerName = "Host") {
        var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        var ship = new GameObject("HangarShip");
        var bounds = new GameObject("ShipBounds").AddComponent<BoxCollider>();
        bounds.transform.SetParent(ship.transform, false);
        bounds.isTrigger = true; bounds.size = new Vector3(20f, 8f, 12f);
        var round = Spawned<StartOfRound>("StartOfRound");
        round.elevatorTransform = round.propsContainer = ship.transform;
        round.shipBounds = round.shipInnerRoomBounds = bounds;
        Spawned<RoundManager>("RoundManager");
        Spawned<HUDManager>("HUDManager");
        var terminal = Spawned<Terminal>("Terminal");
        terminal.screenText = new GameObject("TerminalInput").AddComponent<TMPro.TMP_InputField>();
        var player = Spawned<PlayerControllerB>(playerName);
        player.playerUsername = playerName;
        player.transform.SetParent(ship.transform, false);
        player.gameplayCamera = new GameObject("PlayerCamera").AddComponent<Camera>();
        player.gameplayCamera.transform.SetParent(player.transform, false);
        player.gameplayCamera.transform.localPosition = Vector3.up * 1.6f;
        player.gameplayCamera.gameObject.AddComponent<AudioListener>();
        player.isPlayerControlled = player.isInHangarShipRoom = player.isInElevator = true;
        player.quickMenuManager = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
        // The game's input: interact (E), use (left button) and drop (G) reach the local player's
        // handlers, which ignore them while the player is in a terminal.
        var settings = new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
        var actions = ScriptableObject.CreateInstance<InputActionAsset>();
        var movement = actions.AddActionMap("Movement");
        movement.AddAction("Interact", InputActionType.Button, "<Keyboard>/e").performed += player.Interact_performed;
        var use = movement.AddAction("ActivateItem", InputActionType.Button, "<Mouse>/leftButton");
        use.performed += _ => { if (player.currentlyHeldObjectServer && !player.inTerminalMenu) player.currentlyHeldObjectServer.UseItemOnClient(true); };
        use.canceled += _ => { if (player.currentlyHeldObjectServer && !player.inTerminalMenu) player.currentlyHeldObjectServer.UseItemOnClient(false); };
        movement.AddAction("Discard", InputActionType.Button, "<Keyboard>/g").performed += _ => { if (!player.inTerminalMenu) player.DiscardHeldObject(); };
        settings.playerInput = settings.gameObject.AddComponent<PlayerInput>();
        settings.playerInput.actions = actions;
        round.allPlayerScripts = new[] { player };
        round.allPlayerObjects = new[] { player.gameObject };
        round.localPlayerController = GameNetworkManager.Instance.localPlayerController = player;
        round.ClientPlayerList[0] = 0;
        network.StartHost();
        foreach (var net in Object.FindObjectsOfType<NetworkObject>()) if (!net.IsSpawned) net.Spawn();
        round.shipHasLanded = true; round.inShipPhase = false;
        Interface(player);
        Consoles(ship.transform, terminal, round, player);
        Effects(round, player);
        Voice(round, player);
        Items(round);
        return player;
    }

    // The game's item list holds its boombox, with a song, from the start: the drone's boombox
    // takes the songs and the speaker from it once, whenever its model is first built.
    static void Items(StartOfRound round) {
        if (!round.allItemsList) round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        var item = ScriptableObject.CreateInstance<Item>(); item.itemName = "Boombox";
        item.spawnPrefab = new GameObject("Boombox"); item.spawnPrefab.SetActive(false);
        var boombox = item.spawnPrefab.AddComponent<BoomboxItem>();
        boombox.boomboxAudio = item.spawnPrefab.AddComponent<AudioSource>();
        boombox.musicAudios = new[] { AudioClip.Create("Boombox song", 24000 * 60, 1, 24000, false) };
        round.allItemsList.itemsList.Add(item);
    }

    // The voice chat session the game holds (Dissonance's comms on its own object), the local
    // player known to it as a speaker, and the broadcast trigger's open channel to the global room
    // (voice activation: open while in the session).
    static void Voice(StartOfRound round, PlayerControllerB player) {
        var comms = round.voiceChatModule = new GameObject("DissonanceSetup").AddComponent<Dissonance.DissonanceComms>();
        comms.LocalPlayerName = player.playerUsername;
        player.voicePlayerState = comms.StandInAddPlayer(player.playerUsername, true);
        comms.RoomChannels.Open("Global", false, Dissonance.ChannelPriority.Default, 1f);
    }

    // What the game's scene holds for blasts and the HUD: the explosion prefab (a smoke particle
    // system with its material), the HUD's own audio source and the local player's camera as the
    // active one.
    static void Effects(StartOfRound round, PlayerControllerB player) {
        round.explosionPrefab = new GameObject("Explosion");
        round.explosionPrefab.SetActive(false);
        var smoke = new GameObject("Smoke").AddComponent<ParticleSystem>();
        smoke.transform.SetParent(round.explosionPrefab.transform, false);
        smoke.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Unlit"));
        HUDManager.Instance.UIAudio = HUDManager.Instance.gameObject.AddComponent<AudioSource>();
        round.activeCamera = player.gameplayCamera;
    }

    // The ship's terminal (entered with E on its trigger, its screen hidden until then), the ship
    // monitor following the crew with its name label, and the HUD's scan markers and total.
    static void Consoles(Transform ship, Terminal terminal, StartOfRound round, PlayerControllerB player) {
        terminal.transform.SetParent(ship, false);
        terminal.transform.localPosition = new Vector3(6f, -3f, 4f);
        terminal.terminalUIScreen = new GameObject("TerminalScreen", typeof(RectTransform)).AddComponent<Canvas>();
        terminal.terminalUIScreen.enabled = false;
        var trigger = new GameObject("TerminalTrigger") { layer = LayerMask.NameToLayer("InteractableObject") };
        trigger.transform.SetParent(terminal.transform, false);
        var box = trigger.AddComponent<BoxCollider>(); box.isTrigger = true; box.size = new Vector3(1f, 1f, 0.5f);
        var use = trigger.AddComponent<InteractTrigger>();
        use.hoverTip = "Use terminal : [E]";
        use.onInteract.AddListener(_ => terminal.BeginUsingTerminal());
        var monitor = new GameObject("ShipMonitor").AddComponent<ManualCameraRenderer>();
        monitor.transform.SetParent(ship, false);
        monitor.mapCamera = new GameObject("MapCamera").AddComponent<Camera>();
        monitor.mapCamera.targetTexture = new RenderTexture(480, 360, 16);
        monitor.radarTargets.Add(new TransformAndName(player.transform, player.playerUsername));
        round.mapScreen = monitor;
        round.mapScreenPlayerName = new GameObject("MapScreenPlayerName", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
        round.mapScreenPlayerName.text = "MONITORING: " + player.playerUsername;
        var hud = HUDManager.Instance;
        hud.scanElements = new RectTransform[3];
        for (int i = 0; i < hud.scanElements.Length; i++) {
            var element = hud.scanElements[i] = new GameObject("ScanObject " + i, typeof(RectTransform)).GetComponent<RectTransform>();
            element.SetParent(hud.transform, false);
            foreach (var line in new[] { "Header", "Sub" })
                new GameObject(line, typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>().transform.SetParent(element, false);
            element.gameObject.SetActive(false);
        }
        hud.totalValueText = new GameObject("TotalValue", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
    }

    // The HUD canvas with the cursor's tip and icon, the belt bag's inventory screen (hidden until
    // a bag is opened) and the event system that turns the mouse into UI clicks.
    static void Interface(PlayerControllerB player) {
        var canvas = new GameObject("Canvas", typeof(RectTransform)).AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();
        player.cursorTip = new GameObject("CursorTip", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
        player.cursorTip.transform.SetParent(canvas.transform, false);
        player.cursorIcon = new GameObject("CursorIcon", typeof(RectTransform)).AddComponent<UnityEngine.UI.Image>();
        player.cursorIcon.transform.SetParent(canvas.transform, false);
        player.cursorTip.raycastTarget = player.cursorIcon.raycastTarget = false;
        var bag = new GameObject("BeltBagUI", typeof(RectTransform)).AddComponent<BeltBagInventoryUI>();
        bag.transform.SetParent(canvas.transform, false);
        var panel = bag.panel = new GameObject("Panel", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        panel.transform.SetParent(bag.transform, false);
        ((RectTransform)panel.transform).sizeDelta = new Vector2(640f, 360f);
        var header = new GameObject("Header", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
        header.transform.SetParent(panel.transform, false);
        header.text = "Belt bag";
        var closeButton = new GameObject("Close", typeof(RectTransform), typeof(UnityEngine.UI.Image)).AddComponent<UnityEngine.UI.Button>();
        closeButton.transform.SetParent(panel.transform, false);
        bag.inventorySlots = new GameObject[4];
        bag.inventorySlotIcons = new UnityEngine.UI.Image[4];
        for (int i = 0; i < 4; i++) {
            var slot = bag.inventorySlots[i] = new GameObject("Slot " + i, typeof(RectTransform), typeof(UnityEngine.UI.Image));
            slot.transform.SetParent(panel.transform, false);
            ((RectTransform)slot.transform).anchoredPosition = new Vector2(-165f + 110f * i, 0f);
            var icon = bag.inventorySlotIcons[i] = new GameObject("Icon", typeof(RectTransform)).AddComponent<UnityEngine.UI.Image>();
            icon.transform.SetParent(slot.transform, false);
        }
        bag.cursorGrabbingObjectImage = new GameObject("Grabbed item", typeof(RectTransform)).AddComponent<UnityEngine.UI.Image>();
        bag.cursorGrabbingObjectImage.transform.SetParent(panel.transform, false);
        panel.SetActive(false);
        var events = new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
        events.gameObject.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
    }

    static T Spawned<T>(string name) where T : Component {
        var go = new GameObject(name);
        go.AddComponent<NetworkObject>();
        return go.AddComponent<T>();
    }
}

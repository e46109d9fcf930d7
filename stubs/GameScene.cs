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
        player.isPlayerControlled = player.isInHangarShipRoom = player.isInElevator = true;
        player.quickMenuManager = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
        // The game's input: interact (E) and use (left button) reach the local player's handlers.
        var settings = new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
        var actions = ScriptableObject.CreateInstance<InputActionAsset>();
        var movement = actions.AddActionMap("Movement");
        movement.AddAction("Interact", InputActionType.Button, "<Keyboard>/e").performed += player.Interact_performed;
        var use = movement.AddAction("ActivateItem", InputActionType.Button, "<Mouse>/leftButton");
        use.performed += _ => { if (player.currentlyHeldObjectServer) player.currentlyHeldObjectServer.UseItemOnClient(true); };
        use.canceled += _ => { if (player.currentlyHeldObjectServer) player.currentlyHeldObjectServer.UseItemOnClient(false); };
        settings.playerInput = settings.gameObject.AddComponent<PlayerInput>();
        settings.playerInput.actions = actions;
        round.allPlayerScripts = new[] { player };
        round.allPlayerObjects = new[] { player.gameObject };
        round.localPlayerController = GameNetworkManager.Instance.localPlayerController = player;
        round.ClientPlayerList[0] = 0;
        network.StartHost();
        foreach (var net in Object.FindObjectsOfType<NetworkObject>()) if (!net.IsSpawned) net.Spawn();
        round.shipHasLanded = true; round.inShipPhase = false;
        return player;
    }

    static T Spawned<T>(string name) where T : Component {
        var go = new GameObject(name);
        go.AddComponent<NetworkObject>();
        return go.AddComponent<T>();
    }
}

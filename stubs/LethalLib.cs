// Stand-in for LethalLib (the plug-in and LethalLib.Modules), written from the plug-in's calls; not LethalLib's code.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib {
    // Found by the Chainloader in the stand-in assembly, so PluginInfos["evaisa.lethallib"] exists once loaded.
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public partial class Plugin : BaseUnityPlugin {
        public const string ModGUID = "evaisa.lethallib";
        public const string ModName = "LethalLib";
        public const string ModVersion = "1.2.0";
        public static Plugin Instance { get; private set; }
        internal static void Log(string line) { if (Instance) Instance.Logger.LogInfo(line); }

        void Awake() {
            Instance = this;
            Logger.LogInfo("LethalLib stand-in loaded.");
        }

        // Prefabs made before a NetworkManager existed are registered on the first frame one does.
        void Update() => Modules.NetworkPrefabs.RegisterPending();
    }
}

namespace LethalLib.Modules {
    public enum StoreType { None, ShipUpgrade, Decor }

    public static partial class NetworkPrefabs {
        static GameObject container;
        static NetworkManager registeredWith;
        static readonly HashSet<GameObject> registered = new HashSet<GameObject>();
        // Every prefab made or registered through LethalLib, in order.
        public static List<GameObject> prefabs { get; } = new List<GameObject>();

        // The prefab lives under an inactive DontDestroyOnLoad holder: it never runs as a scene object,
        // while copies made from it by Instantiate are active.
        public static GameObject CreateNetworkPrefab(string name) {
            if (!container) {
                container = new GameObject("LethalLib network prefabs");
                container.SetActive(false);
                Object.DontDestroyOnLoad(container);
            }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(container.transform, false);
            prefab.AddComponent<NetworkObject>();
            Plugin.Log($"Network prefab {name} created.");
            RegisterNetworkPrefab(prefab);
            return prefab;
        }

        public static void RegisterNetworkPrefab(GameObject prefab) {
            if (!prefab) return;
            if (!prefabs.Contains(prefab)) prefabs.Add(prefab);
            RegisterPending();
        }

        // Adds every known prefab to the current NetworkManager (again for a new one). Safe to call each frame;
        // the game stand-in or a test may call it right after creating the NetworkManager.
        public static void RegisterPending() {
            var manager = NetworkManager.Singleton;
            if (!manager) return;
            if (!ReferenceEquals(manager, registeredWith)) { registered.Clear(); registeredWith = manager; }
            if (registered.Count == prefabs.Count) return;
            foreach (var prefab in prefabs.ToArray()) {
                if (!prefab || !registered.Add(prefab)) continue;
                manager.AddNetworkPrefab(prefab);
            }
        }
    }

    public static partial class Items {
        public partial class PlainItem {
            public Item item;
            public string modName;
            public PlainItem(Item item, string modName = null) { this.item = item; this.modName = modName; }
        }
        public partial class ShopItem {
            public Item item;
            public int price;
            public string modName;
            public ShopItem(Item item, int price, string modName = null) { this.item = item; this.price = price; this.modName = modName; }
        }
        // Items the game must know (save/load, spawning) and items sold in the store; the game stand-in reads these.
        public static List<PlainItem> plainItems { get; } = new List<PlainItem>();
        public static List<ShopItem> shopItems { get; } = new List<ShopItem>();

        public static void RegisterItem(Item plainItem) {
            if (plainItem == null || plainItems.Any(p => p.item == plainItem)) return;
            plainItems.Add(new PlainItem(plainItem));
            Plugin.Log($"Item {plainItem.itemName} registered.");
        }

        public static void RegisterShopItem(Item shopItem, int price) {
            if (shopItem == null) return;
            if (price >= 0) shopItem.creditsWorth = price;
            var known = shopItems.FirstOrDefault(s => s.item == shopItem);
            if (known != null) known.price = shopItem.creditsWorth;
            else shopItems.Add(new ShopItem(shopItem, shopItem.creditsWorth));
            Plugin.Log($"Shop item {shopItem.itemName} registered at {shopItem.creditsWorth} credits.");
        }

        // The store shows Item.creditsWorth, so changing it changes the price in any terminal at once.
        public static void UpdateShopItemPrice(Item shopItem, int price) {
            if (shopItem == null) return;
            shopItem.creditsWorth = price;
            var known = shopItems.FirstOrDefault(s => s.item == shopItem);
            if (known != null) known.price = price;
        }
    }

    public static partial class Unlockables {
        public partial class RegisteredUnlockable {
            public UnlockableItem unlockable;
            public int price;
            public StoreType StoreType;
            public string modName;
            public RegisteredUnlockable(UnlockableItem unlockable, int price, StoreType storeType, string modName = null) {
                this.unlockable = unlockable; this.price = price; StoreType = storeType; this.modName = modName;
            }
        }
        // Ship upgrades and decor to add to StartOfRound's unlockables and the terminal store; the game stand-in reads these.
        public static List<RegisteredUnlockable> registeredUnlockables { get; } = new List<RegisteredUnlockable>();

        public static void RegisterUnlockable(UnlockableItem unlockable, int price, StoreType storeType) {
            if (unlockable == null) return;
            var known = registeredUnlockables.FirstOrDefault(r => r.unlockable == unlockable);
            if (known != null) { known.price = price; known.StoreType = storeType; }
            else registeredUnlockables.Add(new RegisteredUnlockable(unlockable, price, storeType));
            Plugin.Log($"Unlockable {unlockable.unlockableName} registered as {storeType} at {price} credits.");
        }

        // Updates the record and every terminal node that sells this unlockable (found by its index in StartOfRound's list).
        public static void UpdateUnlockablePrice(UnlockableItem unlockable, int price) {
            var known = registeredUnlockables.FirstOrDefault(r => r.unlockable == unlockable);
            if (known != null) known.price = price;
            if (unlockable?.shopSelectionNode) unlockable.shopSelectionNode.itemCost = price;
            var round = StartOfRound.Instance;
            if (!round || round.unlockablesList == null) return;
            int index = round.unlockablesList.unlockables.IndexOf(unlockable);
            if (index < 0) return;
            foreach (var node in Resources.FindObjectsOfTypeAll<TerminalNode>())
                if (node && node.shipUnlockableID == index) node.itemCost = price;
        }
    }
}

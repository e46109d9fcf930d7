// Stand-in for the More Ship Upgrades (Lategame Upgrades) plug-in: its plug-in class and the two upgrades the plug-in
// reaches, Stimpack (extra health) and Sick Beats (boomboxes enemies cannot hear), written from the plug-in's calls;
// not the mod's code. Installed only when a test loads it (Chainloader.LoadPlugin(typeof(...))).
using System.Collections.Generic;
using BepInEx;
using MoreShipUpgrades.UpgradeComponents.OneTimeUpgrades.Items;
using MoreShipUpgrades.UpgradeComponents.TierUpgrades.AttributeUpgrades;
using UnityEngine;

namespace MoreShipUpgrades {
    // The upgrades live on their own object while the mod is loaded, as the mod spawns them for a game.
    [BepInPlugin("com.malco.lethalcompany.moreshipupgrades", "Lategame Upgrades", "3.12.0")]
    [StandInOnRequest]
    public partial class Plugin : BaseUnityPlugin {
        GameObject upgrades;

        void Awake() {
            upgrades = new GameObject("Lategame Upgrades");
            upgrades.AddComponent<Stimpack>();
            upgrades.AddComponent<SickBeats>();
        }
        void OnDestroy() { if (upgrades) Destroy(upgrades); }
    }
}

namespace MoreShipUpgrades.UpgradeComponents.TierUpgrades.AttributeUpgrades {
    // Each level bought adds HealthPerLevel to the player's maximum health; levels are kept by Steam id.
    public partial class Stimpack : MonoBehaviour {
        public const int HealthPerLevel = 20;
        public static Stimpack Instance;
        public Dictionary<ulong, int> playerHealthLevels = new Dictionary<ulong, int>();

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        public static int GetHealthFromPlayer(int health, ulong steamId) =>
            Instance && Instance.playerHealthLevels.TryGetValue(steamId, out int level) ? health + HealthPerLevel * (level + 1) : health;
    }
}

namespace MoreShipUpgrades.UpgradeComponents.OneTimeUpgrades.Items {
    // The boomboxes it tracks; once bought, boombox music makes no noise that enemies hear.
    public partial class SickBeats : MonoBehaviour {
        public static SickBeats Instance;
        public List<BoomboxItem> boomBoxes = new List<BoomboxItem>();
        public bool bought;

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        public static float MuteBoomboxToEnemies(float range) => Instance && Instance.bought ? 0f : range;
    }
}

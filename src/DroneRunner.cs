/*
 * Keeps one hidden runner object, kept across scene loads, whose per-frame Unity callbacks pass on
 * to the plugin's Frame, LateFrame and Gui. Harmony postfixes on the menu and round Update methods
 * call Ensure whenever no runner is alive and a plugin instance exists, so the calls resume if the
 * object is destroyed.
 */
using HarmonyLib;
using UnityEngine;

namespace UtilityDrone
{
    internal sealed class DroneRunner : MonoBehaviour
    {
        internal static DroneRunner Current;
        private Plugin plugin;

        internal static DroneRunner Ensure(Plugin plugin)
        {
            // Unity's bool check treats a destroyed runner as missing, so a new one is built then.
            if (Current)
                return Current;

            var runner = new GameObject("UtilityDrone Runner") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(runner);
            Current = runner.AddComponent<DroneRunner>();
            Current.plugin = plugin;
            plugin.Info("Drone runner started.");
            return Current;
        }

        /// <summary>
        /// Turns off the layout events Unity sends to OnGUI, so Gui is not called for them.
        /// </summary>
        private void Awake() => useGUILayout = false;
        private void Update() => plugin?.Frame();
        private void LateUpdate() => plugin?.LateFrame();
        private void OnGUI() => plugin?.Gui();
    }

    [HarmonyPatch(typeof(MenuManager), "Update")]
    internal static class RunnerMenuPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            if (!DroneRunner.Current && Plugin.Instance != null)
                DroneRunner.Ensure(Plugin.Instance);
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "Update")]
    internal static class RunnerRoundPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            if (!DroneRunner.Current && Plugin.Instance != null)
                DroneRunner.Ensure(Plugin.Instance);
        }
    }
}

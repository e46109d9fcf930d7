namespace UtilityDrone;

/// <summary>
/// Sick Beats keeps enemies away from tracked boomboxes that play music.
/// The drone lends it a silent stand-in boombox that is tracked as playing.
///
/// Reached by plain reflection on guids and member names, nothing compiled
/// against it. If Sick Beats is absent, renamed or refuses, nothing changes.
/// </summary>
internal static class SickBeatsLink
{
    private const string UpgradesPlugin = "com.malco.lethalcompany.moreshipupgrades";
    private const string SickBeats =
        "MoreShipUpgrades.UpgradeComponents.OneTimeUpgrades.Items.SickBeats";

    private static bool searched;
    private static bool failed;
    private static bool muteFailed;

    private static System.Reflection.FieldInfo instance;
    private static System.Reflection.FieldInfo boomBoxes;
    private static System.Reflection.MethodInfo mute;

    private static bool Find()
    {
        // The search runs once. A later call reuses the first result, even if the plugin shows up
        // afterwards.
        if (searched) return instance != null && boomBoxes != null;
        searched = true;

        // Unity's bool check treats a destroyed plugin instance as absent.
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(UpgradesPlugin, out var info)
            || !info.Instance) return false;
        var type = info.Instance.GetType().Assembly.GetType(SickBeats);
        if (type == null) return false;

        instance = HarmonyLib.AccessTools.Field(type, "Instance");
        boomBoxes = HarmonyLib.AccessTools.Field(type, "boomBoxes");
        // The mute method is optional. Without it only NoiseRange falls back to the given range.
        mute = HarmonyLib.AccessTools.Method(type, "MuteBoomboxToEnemies", new[] { typeof(float) });
        return instance != null && boomBoxes != null;
    }

    /// <summary>A silent stand-in boombox on the drone's list, or null on refusal.</summary>
    internal static BoomboxItem Lend(UnityEngine.Vector3 position)
    {
        if (failed || !Find()) return null;
        try
        {
            // Instance is static, so it is read without a target.
            var mod = instance.GetValue(null);
            // Unity's bool check also catches an instance that is destroyed but not yet null.
            if (mod == null || mod is UnityEngine.Object u && !u)
                return null; // Sick Beats not present in this round
            if (boomBoxes.GetValue(mod) is not System.Collections.IList list)
                return null;

            // Kept inactive: registration and NetworkObject setup run on OnEnable.
            var host = new UnityEngine.GameObject("Sick Beats stand-in");
            host.SetActive(false);
            host.transform.position = position;
            var box = host.AddComponent<BoomboxItem>();
            box.isPlayingMusic = true; // half of Sick Beats' own tracking condition
            // Adding a component of the wrong element type throws and lands in the catch, which
            // stops lending for the rest of the session.
            list.Add(box);
            return box;
        }
        catch (System.Exception e)
        {
            failed = true; // never retry every frame
            Plugin.Instance.Report("Sick Beats link failed", e);
            return null;
        }
    }

    /// <summary>Takes the stand-in back and destroys it.</summary>
    internal static void Return(BoomboxItem standIn)
    {
        if (!standIn) return;
        // Destroy runs at the end of the frame, so the flag is cleared first. That way the box
        // stops counting as playing straight away.
        standIn.isPlayingMusic = false;
        UnityEngine.Object.Destroy(standIn.gameObject);
    }

    /// <summary>
    /// The range Sick Beats gives the music, asked from its own calculation;
    /// the given range when that is not available.
    /// </summary>
    internal static float NoiseRange(float range)
    {
        // This has its own failure flag, so a failed noise query does not stop lending, and the
        // reverse.
        if (muteFailed || !Find() || mute == null) return range;
        try
        {
            // A result that is not a float falls back to the given range.
            return mute.Invoke(null, new object[] { range }) is float answer ? answer : range;
        }
        catch (System.Exception e)
        {
            muteFailed = true;
            Plugin.Instance.Report("Sick Beats noise setting failed", e);
            return range;
        }
    }
}

/*
 * Harmony prefixes and postfixes that apply the needle boost in combat. Damage to a boosted player
 * is reduced, and shovel and knife hits by a boosted holder gain one extra hit force for just that
 * call.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace UtilityDrone;

[HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
internal static class NeedleDamagePatch
{
    [HarmonyPrefix]
    private static void Prefix(PlayerControllerB __instance, ref int damageNumber)
    {
        if (NeedleBuff.Boosts(__instance))
        {
            damageNumber = NeedleRules.Reduce(damageNumber);
        }
    }
}

[HarmonyPatch(typeof(Shovel), "HitShovel")]
internal static class NeedleShovelPatch
{
    [HarmonyPrefix]
    private static void Prefix(Shovel __instance, out bool __state)
    {
        // __state tells the postfix whether the force was raised, so it undoes only its own
        // increment.
        __state = NeedleBuff.Boosts(__instance.playerHeldBy);
        if (__state)
        {
            __instance.shovelHitForce++;
        }
    }

    [HarmonyPostfix]
    private static void Postfix(Shovel __instance, bool __state)
    {
        if (__state)
        {
            __instance.shovelHitForce--;
        }
    }
}

[HarmonyPatch(typeof(KnifeItem), "HitKnife")]
internal static class NeedleKnifePatch
{
    [HarmonyPrefix]
    private static void Prefix(KnifeItem __instance, out bool __state)
    {
        // Uses the same temporary raise-and-restore as the shovel patch.
        __state = NeedleBuff.Boosts(__instance.playerHeldBy);
        if (__state)
        {
            __instance.knifeHitForce++;
        }
    }

    [HarmonyPostfix]
    private static void Postfix(KnifeItem __instance, bool __state)
    {
        if (__state)
        {
            __instance.knifeHitForce--;
        }
    }
}

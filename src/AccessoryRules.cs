/*
 * Static lookups for cosmetic accessories. Integer ids index parallel name and blurb arrays, and
 * any id outside None..Count-1 maps to an empty string. Each accessory also gets a vertical lift
 * offset, alongside shared forward and tilt constants.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace UtilityDrone
{
    /// <summary>Client cosmetic accessories.</summary>
    static internal class AccessoryRules
    {
        /// <summary>
        /// Count bounds both the Names and Blurbs lookups through Valid, so it must stay equal to
        /// their length.
        /// </summary>
        internal const int None = 0, TopHat = 1, Beanie = 2, PartyHat = 3, CowboyHat = 4, HardHat = 5, Count = 6;
        internal const float Lift = 0.015f, CowboyLift = 0.040f, Forward = 0.035f, Tilt = 12f;
        static readonly string[] Names = { "NONE", "TOP HAT", "BEANIE", "PARTY HAT", "COWBOY HAT", "HARD HAT" };
        static readonly string[] Blurbs = { "No accessory. Strictly business.", "For the distinguished drone", "A hand knitted beanie. Keeps the rotors warm", "Every day is a party!", "Yeehaw", "A yellow safety helmet. Company approved" };

        internal static bool Valid(int accessory) => accessory >= None && accessory < Count;
        internal static string Name(int accessory) => Valid(accessory) ? Names[accessory] : "";
        internal static string Blurb(int accessory) => Valid(accessory) ? Blurbs[accessory] : "";
        /// <summary>
        /// Only the cowboy hat gets the larger lift; every other id, invalid ones included, gets
        /// Lift.
        /// </summary>
        internal static float LiftFor(int accessory) => accessory == CowboyHat ? CowboyLift : Lift;
    }
}

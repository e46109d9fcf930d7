/*
 * Answers, from inside the coilhead's own Update, whether any drone is watching it. Seen checks
 * each drone in the plugin's fleet that is deployed, not returning, and still charged. It first
 * applies a cheap horizontal cone test from the drone's yaw, then tests two points on the
 * coilhead's body against the camera for distance, view angle and a clear line. The transpiler
 * inserts a call to Seen into SpringManAI.Update and ORs the result into the local that holds the
 * look check. If the game's IL does not match the expected shape, the method is left unchanged.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace UtilityDrone
{
    // Whether a deployed drone's camera sees a coilhead: within Range and less than Width
    // degrees off the camera, with nothing in the way.
    static class CoilheadWatch
    {
        internal const float Range = 60f, Width = 68f;
        // Checked low and high on the body.
        static readonly float[] Heights = { .6f, 3f };
        /// <summary>
        /// Lets only the first exception be reported; after that, failures quietly return false.
        /// </summary>
        static bool reported;

        internal static bool Seen(EnemyAI coilhead)
        {
            Plugin plugin = Plugin.Instance;
            // On missing state it returns false, so the game's own look check decides alone.
            if (plugin == null || !coilhead || !StartOfRound.Instance) return false;
            try
            {
                foreach (DroneState state in plugin.Fleet.Values)
                {
                    if (!state.Deployed || state.Returning || state.Charge <= 0f) continue;
                    Vector3 forward = Quaternion.Euler(state.Pitch, state.Yaw, 0f) * Vector3.forward;
                    Vector3 eye = state.Position + Vector3.up * DroneModel.CameraHeight +
                        forward * DroneModel.CameraForward;
                    Vector3 away = coilhead.transform.position - state.Position;
                    away.y = 0f;
                    // Uses yaw only, on the flattened offset. When the coilhead is almost straight
                    // above or below the drone, the offset is near zero and its angle is
                    // meaningless, so this filter is skipped.
                    if (away.sqrMagnitude > .0001f && Vector3.Angle(
                        Quaternion.Euler(0f, state.Yaw, 0f) * Vector3.forward, away) >= Width) continue;
                    // One clear point is enough. A coilhead with only its 3 m mark in view, such
                    // as one half hidden behind a crate, still counts as seen.
                    foreach (float height in Heights)
                    {
                        Vector3 mark = coilhead.transform.position + Vector3.up * height;
                        if (Vector3.Distance(eye, mark) >= Range || Vector3.Angle(forward, mark - eye) >= Width ||
                            Physics.Linecast(eye, mark, StartOfRound.Instance.collidersRoomDefaultAndFoliage,
                            QueryTriggerInteraction.Ignore)) continue;
                        return true;
                    }
                }
            }
            catch (Exception error)
            {
                if (!reported) plugin.Report("Coilhead watch failed", error);
                reported = true;
            }
            return false;
        }
    }

    // ORs CoilheadWatch.Seen into the local that SpringManAI.Update's look check stores, so a
    // coilhead a drone is watching is held still.
    [HarmonyPatch(typeof(SpringManAI), "Update")]
    static class CoilheadWatchPatch
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            FieldInfo stun = AccessTools.Field(typeof(EnemyAI), nameof(EnemyAI.stunNormalizedTimer));
            int field = code.FindIndex(c => c.LoadsField(stun));
            // The store search starts at the field read, so it finds the first local written after
            // it.
            int store = field < 0 ? -1 : code.FindIndex(field, c => c.IsStloc());
            // The check reads the field exactly once, right after loading this.
            if (field < 1 || store < 0 || store - field > 6 || !code[field - 1].IsLdarg(0) ||
                code.FindIndex(field + 1, c => c.LoadsField(stun)) >= 0)
            {
                Plugin.Instance?.Info("Coilhead patch skipped: the game's look check has changed, " +
                    "so the drone will not hold coilheads still.");
                return code;
            }
            CodeInstruction read = code[store];
            var check = new List<CodeInstruction>
            {
                Load(read),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CoilheadWatch), nameof(CoilheadWatch.Seen))),
                new CodeInstruction(OpCodes.Or),
                new CodeInstruction(read.opcode, read.operand)
            };
            // The inserted load is where branches to the original instruction now land, so it
            // takes over its labels.
            check[0].labels.AddRange(code[field - 1].labels);
            // The labels are moved rather than copied, so each one still marks exactly one
            // instruction.
            code[field - 1].labels.Clear();
            // Inserted before the ldarg.0: load the local, push this, call Seen, OR the two, and
            // store the result back into the same local.
            code.InsertRange(field - 1, check);
            return code;
        }

        /// <summary>
        /// Returns the load that matches the store, keeping the short forms and reusing the operand
        /// of stloc.s or stloc.
        /// </summary>
        static CodeInstruction Load(CodeInstruction store)
        {
            if (store.opcode == OpCodes.Stloc_0) return new CodeInstruction(OpCodes.Ldloc_0);
            if (store.opcode == OpCodes.Stloc_1) return new CodeInstruction(OpCodes.Ldloc_1);
            if (store.opcode == OpCodes.Stloc_2) return new CodeInstruction(OpCodes.Ldloc_2);
            if (store.opcode == OpCodes.Stloc_3) return new CodeInstruction(OpCodes.Ldloc_3);
            return new CodeInstruction(store.opcode == OpCodes.Stloc_S ? OpCodes.Ldloc_S : OpCodes.Ldloc, store.operand);
        }
    }
}

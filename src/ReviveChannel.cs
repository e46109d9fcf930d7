/*
 * Accumulates revive time toward one target; a new target restarts progress, invalid input resets,
 * and Advance returns true once at ReviveSeconds.
 */
using System;

namespace UtilityDrone {
    internal sealed class ReviveChannel {
        internal ulong Target = Rules.Nobody;
        internal float Progress;

        internal bool Advance(ulong target, bool valid, float dt) {
            if (!valid || target == Rules.Nobody) { Reset(); return false; }
            if (Target != target) { Target = target; Progress = 0f; }
            // Each call adds at most 0.1 s, so 5 s takes 50 or more calls.
            Progress += Math.Min(0.1f, Math.Max(0f, dt));
            if (Progress < Rules.ReviveSeconds - 0.0001f) return false;
            Reset();
            return true;
        }

        internal void Reset() { Target = Rules.Nobody; Progress = 0f; }
    }
}

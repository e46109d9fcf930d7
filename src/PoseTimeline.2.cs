/*
 * Keeps a short buffer of timestamped drone poses and plays them back a fixed Delay (0.075) behind
 * the requested time. Add filters and appends samples, and Read trims old ones and blends
 * position, yaw and pitch between the two samples around that moment.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Toggle = UnityEngine.UI.Toggle;

namespace UtilityDrone
{
    #region Visual interpolation
    internal sealed class PoseTimeline
    {
        readonly List<VisualPose> samples = new List<VisualPose>();
        const double Delay = .075;
        internal void Add(VisualPose pose)
        {
            if (!Rules.Finite(pose.X) || !Rules.Finite(pose.Y) || !Rules.Finite(pose.Z) ||
                !Rules.Finite(pose.Yaw) || !Rules.Finite(pose.Pitch) ||
                double.IsNaN(pose.Time) || double.IsInfinity(pose.Time)) return;
            if (samples.Count > 0)
            {
                var a = samples[samples.Count - 1]; float dx = pose.X - a.X, dy = pose.Y - a.Y, dz = pose.Z - a.Z;
                // A new epoch or a jump of more than 4 units (squared distance over 16) clears the
                // history, so the pose snaps instead of sliding. Within one epoch, duplicate or
                // older timestamps are dropped.
                if (pose.Epoch != a.Epoch || dx * dx + dy * dy + dz * dz > 16f) samples.Clear();
                else if (pose.Time <= a.Time) return;
            }
            samples.Add(pose);
            if (samples.Count > 16) samples.RemoveAt(0);
        }
        internal VisualPose Read(double now)
        {
            if (samples.Count == 0) return default;
            var target = now - Delay;
            while (samples.Count > 2 && samples[1].Time <= target) samples.RemoveAt(0);
            if (samples.Count == 1 || target <= samples[0].Time) return samples[0];
            var a = samples[0]; var b = samples[1];
            var t = (float)Math.Max(0, Math.Min(1, (target - a.Time) / (b.Time - a.Time)));
            // Wraps the yaw difference into [-180, 180) so the turn takes the short way. For
            // example, 350 to 10 gives ((-340 % 360) + 540) % 360 - 180 = +20 rather than -340.
            var yawDelta = ((b.Yaw - a.Yaw) % 360 + 540) % 360 - 180;
            return new VisualPose(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t,
                a.Yaw + yawDelta * t, a.Pitch + (b.Pitch - a.Pitch) * t, target, b.Epoch);
        }
    }
    #endregion
}

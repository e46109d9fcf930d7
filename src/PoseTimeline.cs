using System.Collections.Generic;

namespace UtilityDrone
{
    // Draws remote drones smoothly. Poses are read a little behind the newest
    // sample, the delay easing towards one that suits the measured send spacing.
    internal sealed class PoseTimeline
    {
        private readonly List<VisualPose> samples = new List<VisualPose>();
        private double spacing;
        private double delay = Rules.MinRenderDelay;
        private double lastRead = double.NaN;

        internal void Add(VisualPose pose)
        {
            if (!Rules.Finite(pose.X) || !Rules.Finite(pose.Y) || !Rules.Finite(pose.Z) ||
                !Rules.Finite(pose.Yaw) || !Rules.Finite(pose.Pitch) ||
                double.IsNaN(pose.Time) || double.IsInfinity(pose.Time)) return;
            if (samples.Count > 0)
            {
                VisualPose last = samples[samples.Count - 1];
                float dx = pose.X - last.X, dy = pose.Y - last.Y, dz = pose.Z - last.Z;
                // A new epoch or a jump of more than 4 units (16 is 4 squared) starts a fresh
                // history, so a teleport is not smoothed across. Within one, a sample not newer
                // than the last is dropped, keeping times strictly rising so the interpolation
                // never divides by zero.
                if (pose.Epoch != last.Epoch || dx * dx + dy * dy + dz * dz > 16f) samples.Clear();
                else if (pose.Time <= last.Time) return;
            }
            if (samples.Count > 0) spacing = Rules.AverageSpacing(spacing, pose.Time - samples[samples.Count - 1].Time);
            samples.Add(pose);
            if (samples.Count > 16) samples.RemoveAt(0);
        }

        internal VisualPose Read(double now)
        {
            if (samples.Count == 0) return default(VisualPose);
            // The delay eases once per distinct time; the first read eases with zero elapsed.
            if (now != lastRead)
            {
                delay = Rules.EaseDelay(delay, Rules.RenderDelay(spacing),
                    double.IsNaN(lastRead) ? 0 : now - lastRead);
                lastRead = now;
            }
            double target = now - delay;
            while (samples.Count > 2 && samples[1].Time <= target) samples.RemoveAt(0);
            // Old samples go while the next one is at or before the target, keeping two. Before
            // the oldest sample, or with only one, the oldest is held.
            if (samples.Count == 1 || target <= samples[0].Time) return samples[0];
            VisualPose first = samples[0], second = samples[1];
            float alpha = (float)System.Math.Max(0, System.Math.Min(1, (target - first.Time) / (second.Time - first.Time)));
            // Yaw takes the short way: 350 to 10 gives a span of +20, not -340.
            float span = ((second.Yaw - first.Yaw) % 360f + 540f) % 360f - 180f;
            return new VisualPose(first.X + (second.X - first.X) * alpha,
                first.Y + (second.Y - first.Y) * alpha, first.Z + (second.Z - first.Z) * alpha,
                first.Yaw + span * alpha, first.Pitch + (second.Pitch - first.Pitch) * alpha, target, second.Epoch);
        }
    }

    // The drawn pose of the flying drone, eased toward the pose its timeline reads.
    internal static class FlightVisual
    {
        internal static readonly PoseFollower Body = new PoseFollower();
    }

    internal sealed class PoseFollower
    {
        private VisualPose shown;
        private bool started;

        // Eases toward pose at rate per second of clock. The first pose, a new epoch or a gap
        // wider than snap units is taken as it is, so a teleport is not smoothed across.
        internal VisualPose Follow(VisualPose pose, double clock, float snap, float rate)
        {
            float dx = pose.X - shown.X, dy = pose.Y - shown.Y, dz = pose.Z - shown.Z;
            if (!started || pose.Epoch != shown.Epoch || dx * dx + dy * dy + dz * dz > snap * snap)
            {
                started = true;
                return shown = new VisualPose(pose.X, pose.Y, pose.Z, pose.Yaw, pose.Pitch, clock, pose.Epoch);
            }
            if (!(clock > shown.Time)) return shown;
            float alpha = 1f - (float)System.Math.Exp(-rate * (clock - shown.Time));
            float span = ((pose.Yaw - shown.Yaw) % 360f + 540f) % 360f - 180f;
            return shown = new VisualPose(shown.X + dx * alpha, shown.Y + dy * alpha, shown.Z + dz * alpha,
                shown.Yaw + span * alpha, shown.Pitch + (pose.Pitch - shown.Pitch) * alpha, clock, pose.Epoch);
        }
    }
}

/*
 * Rules for a magnet mode whose targets are coded as None, Player, Cruiser or Body. They cover
 * range tests, carry speed, battery drain, a hold-to-drop timer and the outline points for drawing
 * the magnet. The only state is the static carrySpeed behind CarrySpeed, which is clamped on every
 * set and read by SpeedFactor, so one change affects every later speed lookup. Battery rates come
 * from CostRules.Share, and the usability check relies on ModuleRules.
 */
namespace UtilityDrone;

internal static class MagnetRules
{
    internal const int None = 0;
    internal const int Player = 1;
    internal const int Cruiser = 2;
    internal const int Body = 3;

    internal const float Range = 4f;
    internal const float Reach = 1.5f;
    internal const float SearchRange = 6f;

    internal const float DropSeconds = 0.5f;

    internal const float PullSpeed = 10f;

    internal const float PlayerHeight = 2.3f;
    internal const float BodyHang = 0.45f;

    internal const int DefaultCarrySlowdown = 50;
    internal const int MinCarrySlowdown = 0;
    internal const int MaxCarrySlowdown = 100;

    internal const float DefaultCarrySpeed = 0.5f;
    internal const float MinCarrySpeed = 0f;
    internal const float MaxCarrySpeed = 1f;

    internal const int BodySlowdown = 25;
    internal const float BodySpeed = 0.75f;

    internal const float X = 0.0085f, Z = -0.03f;
    internal const float MountTop = -0.247f, MountBottom = -0.253f;
    internal const float OuterHalfWidth = 0.10f, InnerHalfWidth = 0.068f;
    internal const float OuterRise = 0.034f, InnerRise = 0.012f;
    internal const float ArchY = -0.287f, LegBottom = -0.3f;
    internal const float PoleBottom = -0.311f;
    internal const float Depth = 0.06f;
    internal const int ArchSteps = 18;

    internal const int FieldArcs = 3;
    internal const int FieldPoints = 14;
    internal const float FieldDrop = 0.045f;

    /// <summary>
    /// Adds the pull, floored at 0, to the magnet's movement, which is floored at 0 and ignored
    /// when it fails Rules.Finite. Pull 0.2 with movement 0.3 gives 0.5, and movement -1 gives 0.2.
    /// </summary>
    internal static float FollowStep(float pull, float magnetMoved)
    {
        return System.Math.Max(0f, pull) + (Rules.Finite(magnetMoved) ? System.Math.Max(0f, magnetMoved) : 0f);
    }

    internal static bool Employee(int kind) => kind == Player || kind == Body;

    internal static bool CanUse(uint modules, int mode, bool deployed, bool returning, bool locked, float charge)
    {
        return ModuleRules.Has(modules, ModuleRules.MagnetMode) && mode == ModuleRules.MagnetMode
            && deployed && !returning && !locked && Rules.Finite(charge) && charge > 0f;
    }

    /// <summary>
    /// Accepts a sideways offset from 0 to 1.5 inclusive, and a drop below that is above 0 and at
    /// most 4.
    /// </summary>
    internal static bool InHover(float sideways, float below)
    {
        return Rules.Finite(sideways) && Rules.Finite(below)
            && sideways >= 0f && sideways <= Reach && below > 0f && below <= Range;
    }

    /// <summary>
    /// Clamps the percent to 0..100 before converting, so 50 gives 0.5, 150 gives 0 and -10 gives
    /// 1.
    /// </summary>
    internal static float SpeedAfterSlowdown(int percent)
    {
        int clamped = System.Math.Max(MinCarrySlowdown, System.Math.Min(MaxCarrySlowdown, percent));
        return 1f - clamped / 100f;
    }

    internal static float CarrySpeed
    {
        get => carrySpeed;
        set => carrySpeed = ClampCarrySpeed(value);
    }

    internal static float ClampCarrySpeed(float speed)
    {
        if (!Rules.Finite(speed)) return DefaultCarrySpeed;
        return System.Math.Max(MinCarrySpeed, System.Math.Min(MaxCarrySpeed, speed));
    }

    /// <summary>
    /// The 1e-6 slack lets a value just past 0 or 1 from float rounding still pass, whereas
    /// ClampCarrySpeed would pull it back inside.
    /// </summary>
    internal static bool ValidCarrySpeed(float speed)
    {
        return Rules.Finite(speed) && speed >= MinCarrySpeed - 1e-6f && speed <= MaxCarrySpeed + 1e-6f;
    }

    /// <summary>
    /// Bodies never get a factor below 0.75. With CarrySpeed 0.5, Body gets 0.75 while Player and
    /// Cruiser get 0.5, and None or an unknown kind gets 1.
    /// </summary>
    internal static float SpeedFactor(int kind)
    {
        if (kind == Body) return System.Math.Max(CarrySpeed, BodySpeed);
        if (kind == Player || kind == Cruiser) return CarrySpeed;
        return 1f;
    }

    internal static float BatteryPerSecond(int kind)
    {
        if (Employee(kind)) return CostRules.Share(CostRules.MagnetEmployee);
        if (kind == Cruiser) return CostRules.Share(CostRules.MagnetCruiser);
        return 0f;
    }

    /// <summary>
    /// Negative or failing seconds drain nothing, and the result never goes below 0.
    /// </summary>
    internal static float Drain(float charge, int kind, float seconds)
    {
        float used = Rules.Finite(seconds) ? System.Math.Max(0f, seconds) : 0f;
        return System.Math.Max(0f, charge - used * BatteryPerSecond(kind));
    }

    internal static bool ValidKind(int kind) => kind == None || kind == Player || kind == Cruiser || kind == Body;

    /// <summary>
    /// Any call without the press, without arming, or with bad or non-positive seconds resets the
    /// hold to 0. Otherwise time adds up, so DropProgress is fed 0.5 / 0.5 = 1 after half a second
    /// held.
    /// </summary>
    internal static float DropHold(float held, bool pressed, bool armed, float seconds)
    {
        if (!pressed || !armed || !Rules.Finite(seconds) || seconds <= 0f) return 0f;
        return held + seconds;
    }

    internal static float DropProgress(float held) => Rules.MeterFraction(held / DropSeconds);

    /// <summary>
    /// Side 1 gives 0.0085 + 0.084 = 0.0925, and side -1 gives -0.0755.
    /// </summary>
    internal static float PoleX(int side) => X + side * 0.16800001f * 0.5f;

    /// <summary>
    /// Returns 20 x,y pairs in one flat array of 40 floats. The first pair is the left foot at (X -
    /// half, -0.3) and the last pair is the right foot at (X + half, -0.3). Between them, the loop
    /// writes arch points at y = ArchY + rise × sin(angle), with the angle running from π toward 0.
    /// The outer arch peaks at -0.287 + 0.034 = -0.253, and the inner arch at -0.275.
    /// </summary>
    internal static float[] Outline(bool outer)
    {
        float half = outer ? OuterHalfWidth : InnerHalfWidth;
        float rise = outer ? OuterRise : InnerRise;
        var flat = new float[(ArchSteps + 2) * 2];
        flat[0] = X - half;
        flat[1] = LegBottom;
        for (int i = 0; i <= ArchSteps; i++)
        {
            double a = System.Math.PI * (1.0 - i / (double)ArchSteps);
            flat[(i + 1) * 2] = X + half * (float)System.Math.Cos(a);
            flat[(i + 1) * 2 + 1] = ArchY + rise * (float)System.Math.Sin(a);
        }
        flat[flat.Length - 2] = X + half;
        flat[flat.Length - 1] = LegBottom;
        return flat;
    }

    /// <summary>
    /// Starts at DefaultCarrySpeed, and only the CarrySpeed setter changes it.
    /// </summary>
    private static float carrySpeed = DefaultCarrySpeed;
}

/*
 * Shows a tablet model in the hands of each player who is flying a handheld drone, and bends that
 * player's right arm to hold it. Tick gathers the current holders from the fleet through Holder,
 * destroys tablets of players who no longer qualify, builds missing ones with Build and Model,
 * then poses each with Hold and Reach. The tablets dictionary holds this state between calls, and
 * Clear destroys all of it. A failed build or pose starts a five-second pause, shared by every
 * player, before any new tablet is built.
 */
namespace UtilityDrone;

using GameNetcodeStuff;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

static class PilotTablets
{
    /// <summary>
    /// Bone names matched exactly against the player model's bones.
    /// </summary>
    const string HandRight = "hand.R", Head = "spine.004";
    /// <summary>
    /// Unscaled time before which no new tablet is built; one failure delays builds for all
    /// players.
    /// </summary>
    static float nextBuild;

    internal static PlayerControllerB Holder(DroneState drone)
    {
        // A pilot of ulong.MaxValue means no pilot, so the drone has no holder.
        if (drone == null || !drone.Handheld || drone.Pilot == ulong.MaxValue) return null;
        var p = PlayerIds.Find(drone.Pilot);
        // The player must be found, controlled and alive, with empty hands or holding the tablet
        // item; any other held object hides the tablet.
        return p && p.isPlayerControlled && !p.isPlayerDead &&
            (!p.isHoldingObject || p.currentlyHeldObjectServer is PilotTabletItem) ? p : null;
    }

    /// <summary>
    /// False when no plugin instance exists or the player is null or destroyed.
    /// </summary>
    internal static bool Flying(PlayerControllerB player) =>
        Plugin.Instance is { } plugin && player &&
        plugin.Fleet.Values.Any(d => Holder(d) == player);

    internal static void Tick(Plugin plugin)
    {
        var holders = new HashSet<PlayerControllerB>();
        foreach (var state in plugin.Fleet.Values)
        {
            var who = Holder(state);
            if (who) holders.Add(who);
        }
        // Keys are copied with ToList because Remove edits the dictionary; destroyed players test
        // false and are removed too.
        foreach (var who in tablets.Keys.Where(p => !p || !holders.Contains(p)).ToList())
            Remove(who);
        foreach (var who in holders)
        {
            if (!tablets.TryGetValue(who, out var tablet))
            {
                // Builds are skipped during the pause and tried again on a later Tick.
                if (Time.unscaledTime < nextBuild) continue;
                try { tablet = Build(who); tablets[who] = tablet; }
                catch (System.Exception e)
                {
                    nextBuild = Time.unscaledTime + 5f;
                    plugin.Report("Pilot tablet could not be made", e);
                    continue;
                }
            }
            try { Hold(who, tablet); }
            catch (System.Exception e)
            {
                // The broken tablet is dropped so that it is rebuilt once the pause ends.
                Remove(who);
                nextBuild = Time.unscaledTime + 5f;
                plugin.Report("Pilot tablet pose failed", e);
            }
        }
    }

    static Tablet Build(PlayerControllerB player)
    {
        // With no model, bones is empty, B returns null, and so Right and Head are null: Hold uses
        // the fallback head height and Reach does nothing.
        var bones = player.thisPlayerModel ? player.thisPlayerModel.bones : System.Array.Empty<Transform>();
        Transform B(string name) => bones.FirstOrDefault(b => b && b.name == name);
        var root = new GameObject("Drone pilot tablet")
        {
            layer = player.thisPlayerModel ? player.thisPlayerModel.gameObject.layer : 0
        };
        var rt = root.transform;
        Model(rt);
        rt.localScale = Vector3.one * TabletRules.Scale;
        return new Tablet
        {
            Root = root,
            Right = Arm.Of(B(HandRight)),
            Head = B(Head)
        };
    }

    internal static MeshRenderer Model(Transform t)
    {
        // A missing shader throws, and Tick catches it as a failed build.
        var body = Shader.Find("HDRP/Lit") ?? throw new System.InvalidOperationException("Missing HDRP/Lit shader.");
        Material Paint(Color color)
        {
            var material = new Material(body);
            material.SetColor("_BaseColor", color);
            return material;
        }
        var fluid = Shader.Find("HDRP/Unlit") ?? throw new System.InvalidOperationException("Missing HDRP/Unlit shader.");
        var lit = new Material(fluid);
        lit.SetColor("_UnlitColor", new Color(0.2f, 0.65f, 0.3f));
        // Copy of the bright material with a darker colour, used for the screen background.
        var unlit = new Material(lit);
        unlit.SetColor("_UnlitColor", new Color(0.05f, 0.2f, 0.09f));
        // Face parts sit in front of z = H: the screen is 0.0006 out, and the crosshair and
        // battery are 0.0012 out, so they draw over the screen.
        const float H = 0.007f;
        var casing = DroneHealBeam.Part(PrimitiveType.Cube, t, "Tablet casing", Vector3.zero,
            new Vector3(TabletRules.Width, TabletRules.Height, TabletRules.Depth), Paint(new Color(0.11f, 0.12f, 0.12f)));
        DroneHealBeam.Part(PrimitiveType.Cube, t, "Tablet screen", new Vector3(0, 0.006f, H + 0.0006f),
            new Vector3(0.216f, 0.134f, 0.001f), unlit);
        DroneHealBeam.Part(PrimitiveType.Cube, t, "Tablet crosshair", new Vector3(0, 0.010f, H + 0.0012f),
            new Vector3(0.03f, 0.003f, 0.001f), lit);
        DroneHealBeam.Part(PrimitiveType.Cube, t, "Tablet crosshair", new Vector3(0, 0.010f, H + 0.0012f),
            new Vector3(0.003f, 0.03f, 0.001f), lit);
        DroneHealBeam.Part(PrimitiveType.Cube, t, "Tablet battery", new Vector3(-0.06f, 0.055f, H + 0.0012f),
            new Vector3(0.06f, 0.006f, 0.001f), lit);
        DroneHealBeam.Part(PrimitiveType.Cube, t, "Tablet button", new Vector3(0, -0.073f, H + 0.0006f),
            new Vector3(0.016f, 0.006f, 0.001f), Paint(new Color(0.3f, 0.31f, 0.30f)));
        foreach (var r in t.GetComponentsInChildren<Renderer>()) r.shadowCastingMode = ShadowCastingMode.On;
        // The casing renderer is returned; the face parts stay as children of t.
        return casing.GetComponent<MeshRenderer>();
    }

    static void Hold(PlayerControllerB player, Tablet tablet)
    {
        if (!tablet.Root) return;
        var body = player.transform;
        // Forward is flattened to the ground plane. If it is nearly vertical, world forward is
        // used.
        var forward = Vector3.ProjectOnPlane(body.forward, Vector3.up);
        if (forward.sqrMagnitude < 1e-4f) forward = Vector3.forward;
        forward.Normalize();
        // Up × forward gives the player's right: for forward (0,0,1) this is (1,0,0).
        var outward = Vector3.Cross(Vector3.up, forward).normalized;
        var head = tablet.Head ? tablet.Head.position : body.position + Vector3.up * TabletRules.FallbackHeadHeight;
        var screen = head + forward * TabletRules.Reach - Vector3.up * TabletRules.Drop;
        // The tablet's +z, the side with the face parts, points back at the head.
        var rotation = Quaternion.LookRotation((head - screen).normalized, Vector3.up);
        tablet.Root.transform.SetPositionAndRotation(screen, rotation);
        const float Across = 0.25f;
        // Grip point 0.051 below the tablet centre in its own frame; the hand target is 0.25 to
        // the right of the screen plus this offset.
        var grip = rotation * Vector3.down * 0.051f;
        Reach(tablet.Right, screen + outward * Across + grip, outward, forward);
    }

    static void Reach(Arm arm, Vector3 target, Vector3 outward, Vector3 forward)
    {
        static System.Numerics.Vector3 N(Vector3 v) => new(v.x, v.y, v.z);
        if (arm == null || !arm.Upper || !arm.Lower || !arm.Hand) return;
        var shoulder = arm.Upper.position;
        float upper = Vector3.Distance(shoulder, arm.Lower.position);
        float lower = Vector3.Distance(arm.Lower.position, arm.Hand.position);
        // Bones that are nearly zero length would give no usable direction.
        if (upper < 0.001f || lower < 0.001f) return;
        // The pole points down, outward and slightly back, scaled by arm length, so the elbow
        // bends down and away from the body.
        var hint = shoulder + (Vector3.down + outward * 0.8f - forward * 0.2f) * (upper + lower);
        var goal = TabletRules.TwoBone(N(shoulder), N(target), N(hint), upper, lower);
        var goalV = new Vector3(goal.X, goal.Y, goal.Z);
        // The upper arm turns first so that the elbow lands on goal. The forearm is then aimed
        // from its new position, so this order matters.
        arm.Upper.rotation = Quaternion.FromToRotation(arm.Lower.position - shoulder, goalV - shoulder) * arm.Upper.rotation;
        arm.Lower.rotation = Quaternion.FromToRotation(arm.Hand.position - arm.Lower.position, target - arm.Lower.position) * arm.Lower.rotation;
    }

    sealed class Arm
    {
        internal Transform Upper, Lower, Hand;
        /// <summary>
        /// The hand's parent is used as the forearm and its grandparent as the upper arm; with a
        /// shorter chain the result is null.
        /// </summary>
        internal static Arm Of(Transform hand) =>
            hand && hand.parent && hand.parent.parent
                ? new Arm { Hand = hand, Lower = hand.parent, Upper = hand.parent.parent }
                : null;
    }

    sealed class Tablet
    {
        internal GameObject Root;
        internal Arm Right;
        internal Transform Head;
    }

    static readonly Dictionary<PlayerControllerB, Tablet> tablets = new();

    static void Remove(PlayerControllerB player)
    {
        // Safe to call for a player without an entry; it simply does nothing.
        if (tablets.TryGetValue(player, out var tablet) && tablet.Root) Object.Destroy(tablet.Root);
        tablets.Remove(player);
    }

    internal static void Clear()
    {
        foreach (var player in tablets.Keys.ToList()) Remove(player);
        tablets.Clear();
    }
}

/*
 * Drives the drone's visible state from values supplied by other code: module parts and empty
 * mounts, body and chassis paint, the battery meter, cargo doors, the beacon and revive audio.
 * DroneModel.Build fills the renderer and transform fields as it creates the mesh parts. The Apply
 * methods cache the last value applied and return early on a repeat, so callers may invoke them
 * every frame.
 */
using UnityEngine;

namespace UtilityDrone;

internal sealed class DroneMarker : MonoBehaviour
{
    [SerializeField] internal Transform[] Rotors = System.Array.Empty<Transform>();
    [SerializeField] internal Transform LeftCargoDoor;
    [SerializeField] internal Transform RightCargoDoor;
    [SerializeField] internal Renderer[] BodyPaint = System.Array.Empty<Renderer>();
    [SerializeField] internal Renderer[] ChassisPaint = System.Array.Empty<Renderer>();
    [SerializeField] internal Renderer[] ZapParts = System.Array.Empty<Renderer>();
    [SerializeField] internal Renderer[] DefibParts = System.Array.Empty<Renderer>();
    [SerializeField] internal Renderer[] LockParts = System.Array.Empty<Renderer>();
    [SerializeField] internal Renderer[] SprayParts = System.Array.Empty<Renderer>();
    [SerializeField] internal Renderer[] EmptyLockMount = System.Array.Empty<Renderer>();
    [SerializeField] internal Renderer[] EmptySprayMount = System.Array.Empty<Renderer>();
    [SerializeField] internal Renderer BatteryMeter;
    [SerializeField] internal Vector3 MeterPosition;
    [SerializeField] internal float MeterRight;
    /// <summary>
    /// Starting at uint.MaxValue makes the first call apply its value unless that value is
    /// uint.MaxValue itself; the two paint caches below work the same way.
    /// </summary>
    private uint appliedModules = uint.MaxValue;
    private uint appliedBody = uint.MaxValue;
    private uint appliedChassis = uint.MaxValue;
    private MaterialPropertyBlock paintBlock;
    private float nextMeterUpdate;
    private float cargoAngle;
    private int cargoFrame = -1;
    internal readonly BatteryWarning WarningTimer = new BatteryWarning();
    [SerializeField] internal Light Lamp;
    internal Vector3 HeadlightPosition, BeaconPosition;
    [SerializeField] internal LineRenderer Beam;
    [SerializeField] internal AudioSource Motor, Warning, Chargeup, Defib;
    [SerializeField] internal Light Beacon;
    [SerializeField] internal Renderer BeaconLens;
    [SerializeField] internal Material BeaconLitMaterial, BeaconIdleMaterial;
    [SerializeField] internal Material BeaconChargingMaterial;
    [SerializeField] internal Material BeaconFullMaterial;
    internal uint LastEpoch;
    internal bool WasDeployed;
    internal bool ChargeApplied;
    internal bool BatteryInitialized;
    internal DroneZapGun ZapGun;
    internal float NextZapRetry;
    internal int LastRotorFrame = -1;
    internal float StoredCharge = -1;
    internal readonly PoseTimeline Visuals = new PoseTimeline();

    internal void ApplyModules(uint modules)
    {
        if (appliedModules == modules) return;
        // Array order fixes the index passed to ModuleRules.Has: 0 zap, 1 defib, 2 lock, 3 spray.
        Renderer[][] parts = {ZapParts, DefibParts, LockParts, SprayParts};
        for (int index = 0; index < parts.Length; index++)
            foreach (Renderer part in parts[index])
                if (part)
                {
                    bool installed = ModuleRules.Has(modules, index);
                    part.gameObject.SetActive(installed);
                    part.enabled = installed;
                }
        // The lock and spray slots have placeholder mounts that show only while modules 2 and 3
        // are absent, so each slot shows either its module or its empty mount.
        SetMount(EmptyLockMount, !ModuleRules.Has(modules, 2));
        SetMount(EmptySprayMount, !ModuleRules.Has(modules, 3));
        appliedModules = modules;
    }

    private static void SetMount(Renderer[] parts, bool visible)
    {
        foreach (Renderer mount in parts)
            if (mount)
            {
                mount.gameObject.SetActive(visible);
                mount.enabled = visible;
            }
    }

    internal void ApplyPaint(uint body, uint chassis)
    {
        if (appliedBody != body)
        {
            Paint(BodyPaint, body, true);
            appliedBody = body;
        }
        if (appliedChassis != chassis)
        {
            Paint(ChassisPaint, chassis, false);
            appliedChassis = chassis;
        }
    }

    private void Paint(Renderer[] parts, uint color, bool body)
    {
        // An invalid color leaves the renderers untouched, yet ApplyPaint still records it as
        // applied, so repeating that value does nothing.
        if (!PaintRules.Valid(color)) return;
        if (paintBlock == null) paintBlock = new MaterialPropertyBlock();
        paintBlock.Clear();
        Color value = DroneAppearance.Color(color, body);
        paintBlock.SetColor("_BaseColor", value);
        paintBlock.SetColor("_UnlitColor", value);
        paintBlock.SetColor("_Color", value);
        foreach (Renderer renderer in parts)
            if (renderer)
                renderer.SetPropertyBlock(color == 16777216u ? null : paintBlock);
    }

    internal void UpdateBatteryMeter(float charge)
    {
        // Refreshes at most once per second of unscaled time; nextMeterUpdate starts at zero, so
        // the first call always refreshes.
        if (!BatteryMeter || Time.unscaledTime < nextMeterUpdate) return;
        nextMeterUpdate = Time.unscaledTime + 1;
        float fraction = Rules.MeterFraction(charge);
        BatteryMeter.enabled = fraction > 0;
        BatteryMeter.transform.localScale = new Vector3(fraction, 1, 1);
        // The bar is scaled along x and shifted right in proportion to the width it lost; with
        // fraction 0.25 and MeterRight 0.1 the offset is 0.75 × 0.1 = 0.075.
        BatteryMeter.transform.localPosition = MeterPosition + Vector3.right * ((1 - fraction) * MeterRight);
    }

    internal void AnimateCargo(bool open)
    {
        if (cargoFrame == Time.frameCount) return;
        cargoFrame = Time.frameCount;
        // At 300 degrees per second the doors cover the full 90 degrees in 0.3 s, which is 5
        // degrees a frame at 60 fps.
        cargoAngle = Mathf.MoveTowards(cargoAngle, open ? 90 : 0, Time.unscaledDeltaTime * 300);
        if (LeftCargoDoor) LeftCargoDoor.localRotation = Quaternion.Euler(0, cargoAngle, 0);
        if (RightCargoDoor) RightCargoDoor.localRotation = Quaternion.Euler(0, -cargoAngle, 0);
    }

    internal void SetBeaconLit(bool lit, bool charging = false, bool fullDocked = false)
    {
        if (Beacon)
        {
            Beacon.enabled = lit;
            // The fully docked state drops the light to a quarter of normal intensity, 0.375
            // instead of 1.5.
            float intensity = fullDocked ? 0.375f : 1.5f;
            if (Beacon.intensity != intensity) Beacon.intensity = intensity;
            Color color = charging ? new Color(1, 0.05f, 0.02f)
                : new Color(0.05f, 1, 0.12f);
            if (Beacon.color != color) Beacon.color = color;
        }
        if (!BeaconLens) return;
        // The lens renderer stays enabled in every state and only its material changes; charging
        // outranks fully docked when both are set.
        BeaconLens.enabled = true;
        Material material = lit
            ? charging ? BeaconChargingMaterial : fullDocked ? BeaconFullMaterial : BeaconLitMaterial
            : BeaconIdleMaterial;
        if (material && BeaconLens.sharedMaterial != material) BeaconLens.sharedMaterial = material;
    }

    internal void UpdateReviveAudio(bool active, ulong target)
    {
        // ulong.MaxValue means no target, and it clears the completed record so a later revive of
        // the same target plays the charge-up again.
        if (target == ulong.MaxValue) completedRevive = ulong.MaxValue;
        if (active && target != ulong.MaxValue && target != completedRevive)
        {
            if (Chargeup && !Chargeup.isPlaying) Chargeup.Play();
        }
        else if (Chargeup && Chargeup.isPlaying) Chargeup.Stop();
    }

    internal void ReviveSucceeded(ulong target)
    {
        // Recording the target keeps UpdateReviveAudio from restarting the charge-up for it until
        // the target returns to ulong.MaxValue.
        completedRevive = target;
        if (Chargeup) Chargeup.Stop();
        if (Defib) Defib.Play();
    }

    private ulong completedRevive = ulong.MaxValue;
}

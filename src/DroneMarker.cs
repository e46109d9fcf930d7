using System.Linq;
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using Unity.Netcode;

namespace UtilityDrone;

/// <summary>Client decoration for a directed carrying drone.</summary>
internal sealed class DroneMarker : MonoBehaviour
{
    /// <summary>
    /// Registry from item to marker; entries whose item or marker was destroyed are pruned whenever
    /// a new marker registers.
    /// </summary>
    static readonly Dictionary<GrabbableObject, DroneMarker> items = new Dictionary<GrabbableObject, DroneMarker>();
    /// <summary>
    /// Scratch list reused by Register so pruning does not allocate each time.
    /// </summary>
    static readonly List<GrabbableObject> dead = new List<GrabbableObject>();
    GrabbableObject owner;
    float legsFolded;

    /// <summary>Rotor blades that spin during lift.</summary>
    [SerializeField] internal Transform[] Rotors = [];

    /// <summary>Articulated landing legs.</summary>
    [SerializeField] internal Transform[] Legs = [];

    /// <summary>Retracted local positions of each leg.</summary>
    [SerializeField] internal Vector3[] LegRest = [];
    int legFrame = -1;

    /// <summary>Hinged doors of the cargo bay.</summary>
    [SerializeField] internal Transform LeftCargoDoor;
    [SerializeField] internal Transform RightCargoDoor;

    /// <summary>Opaque body material regions.</summary>
    [SerializeField] internal Renderer[] BodyPaint = [];

    /// <summary>Opaque chassis material regions.</summary>
    [SerializeField] internal Renderer[] ChassisPaint = [];

    /// <summary>Protective rings around the zap gun electrodes.</summary>
    [SerializeField] internal Renderer[] ZapParts = [];

    /// <summary>Exposed defibrillator paddle electrodes and wires.</summary>
    [SerializeField] internal Renderer[] DefibParts = [];

    /// <summary>Mechanical parts of the lock module.</summary>
    [SerializeField] internal Renderer[] LockParts = [];

    /// <summary>Spray tank and nozzle.</summary>
    [SerializeField] internal Renderer[] SprayParts = [];

    /// <summary>Plate that closes the original accessory mount.</summary>
    [SerializeField] internal Renderer[] EmptyTopMount = [];

    /// <summary>Side supports and latch of the shotgun mount.</summary>
    internal Renderer[] ShotgunClamps = [];

    /// <summary>Plate that replaces the lock module.</summary>
    [SerializeField] internal Renderer[] EmptyLockMount = [];

    /// <summary>Physical pack recessed into the docking bay.</summary>
    [SerializeField] internal Transform[] BatteryParts = [];

    /// <summary>Electrical contact block recessed into the docking bay.</summary>
    [SerializeField] internal Transform[] BatteryContacts = [];
    float meterWidth = 1f;
    int appliedBattery = -1;
    [SerializeField] internal Renderer BatteryMeter;
    [SerializeField] internal Vector3 MeterPosition;
    [SerializeField] internal float MeterRight;

    /// <summary>Plate that replaces the spray module during reassembly.</summary>
    [SerializeField] internal Renderer[] EmptySprayMount = [];
    uint appliedModules = uint.MaxValue;
    uint appliedBody = uint.MaxValue, appliedChassis = uint.MaxValue;
    float meterFraction = 1f;
    internal DroneShotgun ShotgunModule;
    internal DroneWeedKiller WeedModule;
    internal DroneHealBeam HealModule;
    internal DroneMagnet MagnetModule;
    internal DroneHacker HackModule;
    internal DroneGrapple GrappleModule;
    internal DroneBoombox BoomboxModule;
    internal DroneBomb BombModule;
    internal DroneNeedleGun NeedleModule;
    internal DroneCharger ChargerModule;
    internal DroneThermal ThermalModule;
    internal DroneLootXray LootModule;
    internal DroneLightningRod RodModule;
    internal DroneAccessory AccessoryModel;
    internal DroneGrenadeLauncher GrenadeModule;
    internal DroneBeacon BeaconModule;
    internal DronePinger PingModule;
    internal DroneDefibrillator DefibModule;
    internal DroneDamage DamageEffect;
    internal DroneWear WearEffect;
    [SerializeField] internal Renderer SprayerReservoir;
    [SerializeField] internal Vector3 SprayNozzle;
    MaterialPropertyBlock weedBlock;
    [SerializeField] internal GameObject FastChargeKit;
    [SerializeField] internal GameObject AaCell;
    Vector3[] batteryRest, batteryScale, contactRest, contactScale;
    Vector3 meterRest;
    MaterialPropertyBlock meterBlock;
    MaterialPropertyBlock paintBlock;
    float nextMeterUpdate;
    float cargoAngle;
    static readonly Color PowerPackMeter = new(0.08f, 0.45f, 1f);

    /// <summary>Interior cargo floor lamp.</summary>
    [SerializeField] internal Light Lamp;

    /// <summary>Local origin of the twin headlights.</summary>
    internal Vector3 HeadlightPosition;

    /// <summary>Emissive lens glass of the twin headlights.</summary>
    [SerializeField] internal Renderer HeadlightLens;

    /// <summary>Lit twin-headlight lens material.</summary>
    [SerializeField] internal Material HeadlightOnMaterial;

    /// <summary>Unlit twin-headlight lens and bulb material.</summary>
    [SerializeField] internal Material HeadlightOffMaterial;

    /// <summary>The two headlight glasses, for the camera feed.</summary>
    internal static readonly Color CameraGlass = new(.05f, .11f, .17f);
    internal static readonly Color HeadlightOff = new(.62f, .5f, .26f), HeadlightOn = new Color(1f, .55f, .12f) * 2f;
    [SerializeField] internal Transform FlashlightHead;

    /// <summary>Visible weight of the floating-idle, drifting and spinning motions.</summary>
    float idleWeight;

    /// <summary>Where the drone was when the idle motion was last applied.</summary>
    Vector3 idleLast;

    /// <summary>Whether idleLast holds a position from an earlier airborne frame.</summary>
    bool idleSeen;

    /// <summary>Offset the last idle frame added to the drone, undone next frame before the state is read again.</summary>
    Vector3 idleOffset;

    /// <summary>Dampened weight-shift added to the visual, undone next frame the same way.</summary>
    float rockPitch, rockRoll;

    /// <summary>Lit navigation-light material.</summary>
    [SerializeField] internal Material NavOnMaterial;

    /// <summary>Unlit navigation-light material.</summary>
    [SerializeField] internal Material NavOffMaterial;

    /// <summary>Running-light meshes, including their starboard and port mirrors.</summary>
    [SerializeField] internal Renderer[] NavLights = [];

    /// <summary>Recorder disc showing the audio recorder's prop state.</summary>
    [SerializeField] internal Renderer RecordingLight;

    /// <summary>Lit recorder-light material.</summary>
    [SerializeField] internal Material RecordingOnMaterial;

    /// <summary>Unlit recorder-light material.</summary>
    [SerializeField] internal Material RecordingOffMaterial;

    /// <summary>Local origin of the two column lamps.</summary>
    internal Vector3 BeaconPosition;

    /// <summary>Visible traction and defibrillation beam.</summary>
    [SerializeField] internal LineRenderer Beam;

    /// <summary>Running motor and rotor noise.</summary>
    [SerializeField] internal AudioSource Motor;

    /// <summary>Warning alarm.</summary>
    [SerializeField] internal AudioSource Warning;

    /// <summary>Defibrillator capacitor charging cue.</summary>
    [SerializeField] internal AudioSource Chargeup;

    /// <summary>Defibrillation shock cue.</summary>
    [SerializeField] internal AudioSource Defib;

    /// <summary>Battery-station warning light.</summary>
    [SerializeField] internal Light Beacon;

    /// <summary>Emissive lens glass of the warning light.</summary>
    [SerializeField] internal Renderer BeaconLens;

    /// <summary>Lit warning-lamp material.</summary>
    [SerializeField] internal Material BeaconLitMaterial;

    /// <summary>Unlit warning-lamp material.</summary>
    [SerializeField] internal Material BeaconIdleMaterial;

    /// <summary>Warning-lamp material while charging.</summary>
    [SerializeField] internal Material BeaconChargingMaterial;

    /// <summary>Warning-lamp material while docked at a full battery.</summary>
    [SerializeField] internal Material BeaconFullMaterial;

    /// <summary>Epoch shown by the current deferred display sample.</summary>
    internal uint LastEpoch;

    /// <summary>Accumulated rotor phase, advanced only while enough power remains.</summary>
    internal float RotorSpin;
    internal int LastRotorFrame = -1;
    int cargoFrame = -1, idleFrame = -1;
    ulong completedRevive = ulong.MaxValue;
    internal readonly BatteryWarning WarningTimer = new BatteryWarning();
    /// <summary>Dampened tilt amounts applied to the model each frame.</summary>
    float leanRoll, leanPitch;

    /// <summary>Position of the last frame that updated the lean.</summary>
    Vector3 leanLast;

    /// <summary>Whether leanLast holds a position from an earlier airborne frame.</summary>
    bool leanSeen;

    /// <summary>Time of the most recent shock the impact visual reacted to.</summary>
    float knocked = -10f, knockPitch, knockRoll;
    int leanFrame = -1;

    /// <summary>Swivel fixture that turns the preselected recording housing.</summary>
    [SerializeField] internal Transform CameraPivot;

    /// <summary>Battery charge retained for a stored drone.</summary>
    internal float StoredCharge = -1f;

    /// <summary>Spatial timeline for the authority-owned drone replay.</summary>
    internal readonly PoseTimeline Visuals = new PoseTimeline();

    /// <summary>Whether the gameplay owner has been in its authority docking volume.</summary>
    internal bool WasDeployed;

    /// <summary>Authority-side marker that the docked-charge boundary was applied.</summary>
    internal bool ChargeApplied;
    internal bool BatteryInitialized;
    internal DroneZapGun ZapGun;
    internal float NextZapRetry;

    internal static bool Known(GrabbableObject item) => items.ContainsKey(item);

    /// <summary>Finds the marker of a drone item, registering it on first lookup.</summary>
    internal static DroneMarker Of(GrabbableObject item)
    {
        if (item is null) return null;
        // A cached entry counts only while its marker is still alive under Unity's
        // destroyed-object check.
        if (items.TryGetValue(item, out DroneMarker marker) && marker) return marker;
        // Unity's check, unlike the is null test above, also rejects an item that has been
        // destroyed.
        if (!item) return null;
        marker = item.GetComponent<DroneMarker>();
        if (marker) marker.Register();
        return marker;
    }

    void Awake() => Register();

    void Start() => Register();

    void Register()
    {
        // Awake, Start and Of all call this; once owner is set, later calls do nothing.
        if (owner) return;
        owner = GetComponent<GrabbableObject>();
        if (!owner) return;
        dead.Clear();
        foreach (KeyValuePair<GrabbableObject, DroneMarker> entry in items)
            if (!entry.Key || !entry.Value) dead.Add(entry.Key);
        // Removal happens after the loop because changing a dictionary during enumeration throws.
        foreach (GrabbableObject item in dead) items.Remove(item);
        items[owner] = this;
    }

    /// <summary>Advances retraction from real elapsed time.</summary>
    internal void AnimateLegs(bool down)
    {
        // Advances at most once per frame however many callers ask, on unscaled time so legs still
        // move when time scale is zero.
        if (legFrame == Time.frameCount) return;
        legFrame = Time.frameCount;
        legsFolded = DockingRules.LegStep(legsFolded, down, Time.unscaledDeltaTime);
        float push = DockingRules.LegHeight(legsFolded);
        // Only legs that have a matching rest position are moved.
        for (int i = 0; i < Legs.Length && i < LegRest.Length; i++)
            if (Legs[i]) Legs[i].localPosition = LegRest[i] + Vector3.up * push;
    }

    /// <summary>
    /// MaxValue marks nothing applied, so the next ApplyPaint repaints both regions.
    /// </summary>
    internal void InvalidatePaint() => appliedBody = appliedChassis = uint.MaxValue;

    /// <summary>Adds the renderers under a root that use the body or chassis material to the paintable regions.</summary>
    internal void AddPaint(GameObject root, Material body, Material chassis)
    {
        List<Renderer> bodyParts = new(), chassisParts = new();
        foreach (Renderer part in root.GetComponentsInChildren<Renderer>(true))
        {
            // Matches by shared material reference; a renderer sharing both materials goes to the
            // body region only.
            if (body && part.sharedMaterial == body) bodyParts.Add(part);
            else if (chassis && part.sharedMaterial == chassis) chassisParts.Add(part);
        }
        // Appends; calling again with the same root adds its renderers a second time.
        BodyPaint = BodyPaint.Concat(bodyParts).ToArray();
        ChassisPaint = ChassisPaint.Concat(chassisParts).ToArray();
        InvalidatePaint();
    }

    /// <summary>Sizes and shows the installed battery, its contacts and meter.</summary>
    internal void ApplyBattery(int battery)
    {
        if (appliedBattery == battery || !BatteryRules.Valid(battery)) return;
        // Rest positions and scales are captured once, on the first apply and before any scaling,
        // so each later battery scales from the original layout rather than compounding on the
        // previous one.
        if (batteryRest == null || batteryScale == null)
        {
            batteryRest = new Vector3[BatteryParts.Length];
            batteryScale = new Vector3[BatteryParts.Length];
            for (int i = 0; i < BatteryParts.Length; i++)
                if (BatteryParts[i])
                {
                    batteryRest[i] = BatteryParts[i].localPosition;
                    batteryScale[i] = BatteryParts[i].localScale;
                }
            meterRest = MeterPosition;
        }
        if (contactRest == null || contactScale == null)
        {
            contactRest = new Vector3[BatteryContacts.Length];
            contactScale = new Vector3[BatteryContacts.Length];
            for (int i = 0; i < BatteryContacts.Length; i++)
                if (BatteryContacts[i])
                {
                    contactRest[i] = BatteryContacts[i].localPosition;
                    contactScale[i] = BatteryContacts[i].localScale;
                }
        }
        float depth = BatteryRules.Depth(battery), height = BatteryRules.Height(battery), width = BatteryRules.Width(battery);
        // Scales a point about the fixed pivot (0.003, 0, -0.368): x spreads from 0.003 by width,
        // y from 0 by height, z from -0.368 by depth. With width 1.5 a rest x of 0.103 becomes
        // 0.003 + 0.1 * 1.5 = 0.153; with depth 2 a rest z of -0.268 becomes -0.168.
        Vector3 Deepen(Vector3 point) => new(
            BatteryRules.Center + (point.x - BatteryRules.Center) * width,
            point.y * height,
            BatteryRules.Back + (point.z - BatteryRules.Back) * depth);
        for (int i = 0; i < BatteryParts.Length; i++)
            if (BatteryParts[i])
            {
                BatteryParts[i].localPosition = Deepen(batteryRest[i]);
                BatteryParts[i].localScale = new Vector3(batteryScale[i].x * width, batteryScale[i].y * height, batteryScale[i].z * depth);
            }
        // Contact sizing and position come from the battery alone, not from whether the pack is
        // shown.
        bool unibody = BatteryRules.ContactsFollow(battery);
        float contactWidth = BatteryRules.ContactScale(battery);
        for (int i = 0; i < BatteryContacts.Length; i++)
            if (BatteryContacts[i])
            {
                Vector3 rest = contactRest[i];
                // Same pivot as Deepen, but y is left at rest so contacts keep their height
                // whatever the pack height.
                BatteryContacts[i].localPosition = unibody ? new Vector3(BatteryRules.Center + (rest.x - BatteryRules.Center) * width, rest.y, BatteryRules.Back + (rest.z - BatteryRules.Back) * depth) : rest;
                BatteryContacts[i].localScale = new Vector3(contactScale[i].x * contactWidth, contactScale[i].y, contactScale[i].z * contactWidth);
            }
        bool embedded = BatteryRules.PackShown(battery);
        foreach (var contact in BatteryContacts) if (contact) contact.gameObject.SetActive(BatteryRules.ContactsShown(battery));
        foreach (Transform part in BatteryParts) if (part) part.gameObject.SetActive(embedded);
        if (BatteryMeter) BatteryMeter.gameObject.SetActive(embedded);
        // The AA cell is shown exactly when the embedded pack and meter are hidden.
        if (AaCell) AaCell.SetActive(!embedded);
        // Kit scale is set absolutely to the three factors, not relative to its own scale.
        if (FastChargeKit) { FastChargeKit.SetActive(battery == BatteryRules.Lightning); FastChargeKit.transform.localScale = new Vector3(width, height, depth); }
        if (BatteryMeter)
        {
            // Battery 4 tints the meter; every other battery clears the block back to the material
            // colour.
            if (battery == BatteryRules.PowerPack)
            {
                meterBlock ??= new MaterialPropertyBlock();
                meterBlock.Clear();
                meterBlock.SetColor("_UnlitColor", PowerPackMeter);
                meterBlock.SetColor("_BaseColor", PowerPackMeter);
                BatteryMeter.SetPropertyBlock(meterBlock);
            }
            else BatteryMeter.SetPropertyBlock(null);
        }
        MeterPosition = Deepen(meterRest);
        meterWidth = width;
        // Meter is laid out again at once because MeterPosition and width just changed.
        if (BatteryMeter) BatteryMeter.transform.localScale = new Vector3(meterFraction * meterWidth, height, 1f);
        // Shifts the bar right by the empty share so it shrinks toward one side: fraction 0.25,
        // MeterRight 0.1 and width 1 give an offset of 0.075.
        if (BatteryMeter) BatteryMeter.transform.localPosition = MeterPosition + Vector3.right * ((1f - meterFraction) * MeterRight * meterWidth);
        // Lets the next UpdateBatteryMeter run at once instead of waiting out the one-second
        // throttle.
        nextMeterUpdate = 0f;
        appliedBattery = battery;
    }

    /// <summary>Shows receiver mounts and plates according to synchronized state.</summary>
    internal void ApplyModules(uint modules)
    {
        // appliedModules starts at MaxValue so the first call always applies unless the mask is
        // MaxValue itself.
        if (appliedModules == modules) return;
        // Array order matters: zap and lock parts use their position as the bit index given to
        // ModuleRules.Has.
        Renderer[][] modular = [ZapParts, DefibParts, LockParts, SprayParts];
        for (int index = 0; index < modular.Length; index++)
        {
            foreach (Renderer part in modular[index]) if (part)
            {
                bool installed = index == 3 ? ModuleRules.SprayerInstalled(modules) : index == 1 ? false : ModuleRules.Has(modules, index);
                // Both the object and the renderer are switched, so either alone cannot leave a
                // part showing.
                part.gameObject.SetActive(installed);
                part.enabled = installed;
            }
        }
        SetMount(EmptyTopMount, !ModuleRules.TopMountUsed(modules));
        SetMount(EmptyLockMount, !ModuleRules.RightMountUsed(modules));
        SetMount(EmptySprayMount, !ModuleRules.LeftMountUsed(modules));
        if (SprayerReservoir)
        {
            weedBlock ??= new();
            weedBlock.Clear();
            Color weedkiller = new(1f, .48f, .06f, 1f);
            weedBlock.SetColor("_BaseColor", weedkiller);
            weedBlock.SetColor("_UnlitColor", weedkiller);
            weedBlock.SetColor("_Color", weedkiller);
            // Module bit 5 tints the reservoir orange; otherwise the block is cleared to the
            // material colour.
            SprayerReservoir.SetPropertyBlock(ModuleRules.Has(modules, ModuleRules.WeedMode) ? weedBlock : null);
        }
        appliedModules = modules;
    }
    static void SetMount(Renderer[] parts, bool visible)
    {
        foreach (Renderer part in parts) if (part)
        {
            part.gameObject.SetActive(visible);
            part.enabled = visible;
        }
    }

    /// <summary>Applies synchronized body and chassis paint slots.</summary>
    internal void ApplyPaint(uint body, uint chassis)
    {
        // Each region repaints only when its own slot changed.
        if (appliedBody != body) { Paint(BodyPaint, body, true); appliedBody = body; }
        if (appliedChassis != chassis) { Paint(ChassisPaint, chassis, false); appliedChassis = chassis; }
    }
    void Paint(Renderer[] parts, uint color, bool body)
    {
        // An invalid slot leaves the old paint, yet ApplyPaint still records it, so it is not
        // retried until the slot changes.
        if (!PaintRules.Valid(color)) return;
        paintBlock ??= new MaterialPropertyBlock();
        paintBlock.Clear();
        Color paint = DroneAppearance.Color(color, body);
        paintBlock.SetColor("_BaseColor", paint);
        paintBlock.SetColor("_UnlitColor", paint);
        paintBlock.SetColor("_Color", paint);
        // Slot 16777216 clears the block so the renderers show their material's own colour.
        foreach (Renderer part in parts) if (part) part.SetPropertyBlock(color == PaintRules.Factory ? null : paintBlock);
    }

    /// <summary>Resizes the chassis meter without rebuilding geometry every frame.</summary>
    internal void UpdateBatteryMeter(float charge)
    {
        // Runs at most once per unscaled second.
        if (!BatteryMeter || Time.unscaledTime < nextMeterUpdate) return;
        nextMeterUpdate = Time.unscaledTime + 1f;
        float next = Rules.MeterFraction(charge);
        meterFraction = next;
        // Hidden at zero charge rather than drawn at zero width.
        BatteryMeter.enabled = next > 0f;
        // Keeps the height ApplyBattery set.
        BatteryMeter.transform.localScale = new Vector3(next * meterWidth, BatteryMeter.transform.localScale.y, 1f);
        BatteryMeter.transform.localPosition = MeterPosition + Vector3.right * ((1f - next) * MeterRight * meterWidth);
    }

    /// <summary>Opens or closes both cargo doors.</summary>
    internal void AnimateCargo(bool open)
    {
        if (cargoFrame == Time.frameCount) return;
        cargoFrame = Time.frameCount;
        // 300 degrees per unscaled second, so a full 0 to 90 swing takes 0.3 s.
        cargoAngle = Mathf.MoveTowards(cargoAngle, open ? 90f : 0f, Time.unscaledDeltaTime * 300f);
        if (LeftCargoDoor) LeftCargoDoor.localRotation = Quaternion.Euler(0f, cargoAngle, 0f);
        if (RightCargoDoor) RightCargoDoor.localRotation = Quaternion.Euler(0f, -cargoAngle, 0f);
    }

    /// <summary>
    /// Hands the client-visible idle motion to the drone so it tracks the same
    /// pose the bot writer decided and sent, rather than a local approximation
    /// that reads differently against it.
    /// </summary>
    internal VisualPose Hover(VisualPose pose, bool airborne, ulong id, float struggle = 0f)
    {
        Vector3 position = new(pose.X, pose.Y, pose.Z);
        // Runs once per frame; further calls in the same frame reuse the offset and rock already
        // computed.
        if (Time.frameCount != idleFrame)
        {
            float seconds = Time.deltaTime;
            // With no earlier airborne sample, or a zero frame time, speed is reported as infinite
            // rather than zero.
            float speed = idleSeen && airborne && seconds > 0f ? (position - idleLast).magnitude / seconds : float.PositiveInfinity;
            // Weight drops to zero on the ground, so idle motion always builds up again from
            // nothing after takeoff.
            idleWeight = airborne ? FlightRules.IdleWeight(idleWeight, speed, seconds) : 0f;
            idleLast = position;
            idleSeen = airborne;
            idleFrame = Time.frameCount;
            // Per-drone phase from the network id, 0 to 35.52, so several drones don't bob in
            // step: id 100 gives 3 * 0.37 = 1.11.
            var (bob, drift) = FlightRules.Hover(Time.timeAsDouble, (id % 97ul) * 0.37f, idleWeight, struggle);
            idleOffset = Vector3.up * bob + Quaternion.Euler(0f, pose.Yaw, 0f) * Vector3.right * drift;
            (rockPitch, rockRoll) = FlightRules.Rock(Time.timeAsDouble, (id % 97ul) * 0.37f, airborne ? idleWeight : 0f, struggle);
        }
        // On the ground the pose passes through untouched.
        if (!airborne || idleOffset == Vector3.zero) return pose;
        // Only position moves; yaw, pitch, time and epoch pass through unchanged.
        return new VisualPose(pose.X + idleOffset.x, pose.Y + idleOffset.y, pose.Z + idleOffset.z, pose.Yaw, pose.Pitch, pose.Time, pose.Epoch);
    }

    /// <summary>Keeps the running lights shining while the drone is ready to fly.</summary>
    internal void SetNavLit(bool lit)
    {
        Material target = lit ? NavOnMaterial : NavOffMaterial;
        if (!target) return;
        foreach (var light in NavLights) if (light && light.sharedMaterial != target) light.sharedMaterial = target;
    }

    /// <summary>Shows the recorder light while the carry recorder is capturing.</summary>
    internal void SetRecordingLit(bool lit)
    {
        if (!RecordingLight) return;
        Material target = lit ? RecordingOnMaterial : RecordingOffMaterial;
        if (target && RecordingLight.sharedMaterial != target) RecordingLight.sharedMaterial = target;
    }

    /// <summary>Turns the twin headlight lenses on while the flashlight lamp is on.</summary>
    internal void SetHeadlightLit(bool lit)
    {
        if (!HeadlightLens) return;
        Material target = lit ? HeadlightOnMaterial : HeadlightOffMaterial;
        if (target && HeadlightLens.sharedMaterial != target) HeadlightLens.sharedMaterial = target;
    }

    /// <summary>Shows the rotating lamp whenever a battery station is present; charging only changes its light's intensity and colour.</summary>
    internal void SetBeaconLit(bool lit, bool charging = false, bool fullDocked = false)
    {
        if (Beacon)
        {
            Beacon.enabled = lit;
            // A full docked battery dims the light to a quarter, 0.375 against 1.5.
            float intensity = fullDocked ? .375f : 1.5f;
            if (Beacon.intensity != intensity) Beacon.intensity = intensity;
            // Colour follows charging even while the light is disabled.
            Color lampColour = charging
                ? new Color(1f, 0.05f, 0.02f)
                : new Color(0.05f, 1f, 0.12f);
            if (Beacon.color != lampColour) Beacon.color = lampColour;
        }
        if (!BeaconLens)
        {
            return;
        }

        // The lens stays visible while unlit, showing the idle material.
        BeaconLens.enabled = true;
        // Charging outranks full-docked, which outranks plain lit.
        Material target = lit ? charging ? BeaconChargingMaterial
            : fullDocked ? BeaconFullMaterial : BeaconLitMaterial : BeaconIdleMaterial;
        if (target && BeaconLens.sharedMaterial != target)
        {
            BeaconLens.sharedMaterial = target;
        }
    }

    /// <summary>Spins the rotors while flying and coasts them to a stop after landing.</summary>
    internal void SpinRotors(bool flying)
    {
        if (LastRotorFrame == Time.frameCount) return;
        LastRotorFrame = Time.frameCount;
        RotorSpin = FlightRules.Spin(RotorSpin, flying, Time.unscaledDeltaTime);
        float speed = FlightRules.RotorSpeed(RotorSpin) * Time.unscaledDeltaTime;
        // No rotation is applied once the rotors have coasted to a stop.
        if (speed <= 0f) return;
        foreach (Transform rotor in Rotors) if (rotor) rotor.Rotate(0f, speed, 0f, Space.Self);
    }

    /// <summary>Motor loudness, eased toward the observed motion.</summary>
    internal float MotorThrottle { get; private set; }

    /// <summary>Tilts the chassis toward its measured horizontal acceleration so changes of the intended motion read as a one-way lean instead of bobbing back and forth. Applied to the model only, never the drone's transform, so the pose the writer and the follow cameras agree on is untouched.</summary>
    internal Quaternion Lean(Vector3 position, float yaw, bool airborne)
    {
        if (leanFrame != Time.frameCount)
        {
            float seconds = Time.deltaTime;
            Vector3 velocity = leanSeen && airborne && seconds > 0f ? (position - leanLast) / seconds : Vector3.zero;
            // Speeds above 40 units per second are treated as no motion, so a teleport does not
            // tip the model.
            if (velocity.magnitude > FlightRules.TeleportSpeed) velocity = Vector3.zero; // a rescue move or snap home, not motion worth leaning into
            Vector3 sideways = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f)) * velocity;
            float blend = FlightRules.Blend(seconds, FlightRules.TiltResponse);
            leanRoll = Mathf.Lerp(leanRoll, FlightRules.BodyRoll(sideways.x), blend);
            leanPitch = Mathf.Lerp(leanPitch, FlightRules.BodyPitch(sideways.z), blend);
            MotorThrottle = FlightRules.EaseThrottle(MotorThrottle, velocity.magnitude, seconds);
            leanLast = position;
            leanSeen = airborne;
            leanFrame = Time.frameCount;
        }

        // Knock wobble runs on scaled time, unlike legs, doors and rotors, which use unscaled
        // time.
        float wobble = HealthRules.Wobble(Time.time - knocked);
        float pitch = leanPitch + (airborne ? rockPitch : 0f);
        float roll = leanRoll + (airborne ? rockRoll : 0f);
        // Rock motion is added only while airborne.
        if (wobble == 0f) return Quaternion.Euler(pitch, yaw, roll);
        return Quaternion.Euler(pitch + wobble * knockPitch, yaw, roll + wobble * knockRoll);
    }

    /// <summary>Tips the chassis away from a shock so a damaging hit reads on the drone, not just its health bar.</summary>
    internal void Knock(Vector3 direction)
    {
        Vector3 local = base.transform.InverseTransformDirection(direction);
        Vector2 flat = new Vector2(local.x, local.z);
        // A hit from straight above or below has no horizontal direction, so a random sideways
        // tilt with a full forward part is used instead.
        if (flat.sqrMagnitude < .0001f) flat = new Vector2(UnityEngine.Random.Range(-1f, 1f), 1f);
        flat.Normalize();
        // Forward component drives pitch and the negated sideways component drives roll.
        knockPitch = flat.y;
        knockRoll = -flat.x;
        knocked = Time.time;
    }

    /// <summary>Aims the recording housing around the fixed camera lens.</summary>
    internal void AimCamera(float aimPitch)
    {
        if (CameraPivot)
            CameraPivot.localRotation = Quaternion.Euler(FlightRules.HousingPitch(aimPitch, leanPitch), 0f, 0f);
    }

    /// <summary>Plays the charge cue only while a valid revive attempt is actively charging.</summary>
    internal void UpdateReviveAudio(bool active, ulong target)
    {
        if (target == ulong.MaxValue) completedRevive = ulong.MaxValue;
        // A target that already completed a revive does not restart the charge cue; the guard
        // clears only when the target returns to ulong.MaxValue.
        if (active && target != ulong.MaxValue && target != completedRevive)
        {
            if (Chargeup && !Chargeup.isPlaying) Chargeup.Play();
        }
        else if (Chargeup && Chargeup.isPlaying) Chargeup.Stop();
    }

    /// <summary>Stops the charge loop and plays the confirmed defibrillator discharge.</summary>
    internal void ReviveSucceeded(ulong target)
    {
        // Recorded first so UpdateReviveAudio in later frames treats this target as done.
        completedRevive = target;
        if (Chargeup) Chargeup.Stop();
        if (Defib) Defib.Play();
        // DefibModule may be unset; the cue still plays.
        DefibModule?.Shock();
    }
}

/// <summary>Stores host-captured live microphone frames for drone transmission.</summary>
internal sealed class DroneMicrophoneRelay : Dissonance.Audio.Capture.IMicrophoneSubscriber
{
    sealed class Session
    {
        public readonly VoiceRateConverter Converter;
        public readonly VoicePcmBuffer Buffer = new VoicePcmBuffer(8192, 1600);

        public Session() => Converter = new VoiceRateConverter(Buffer);
    }

    Session session;
    int callbacks; float peak;
    /// <summary>
    /// Counters use Volatile and Interlocked because the capture callback and readers of these
    /// values may run on different threads.
    /// </summary>
    internal int Callbacks => System.Threading.Volatile.Read(ref callbacks);
    internal float Peak => System.Threading.Volatile.Read(ref peak);
    internal bool Enabled => System.Threading.Volatile.Read(ref session) != null;
    /// <summary>
    /// Enabling builds a fresh session, so audio buffered before a disable is never read.
    /// </summary>
    internal void Enable(bool enabled) { if (enabled != Enabled) System.Threading.Volatile.Write(ref session, enabled ? new Session() : null); }

    internal bool ReadFrame(float[] frame)
    {
        // Read once into a local so the whole call uses one session even if Enable swaps it
        // meanwhile.
        Session active = System.Threading.Volatile.Read(ref session);
        // Returns false unless a whole frame is buffered, so callers never receive a partial
        // frame.
        return active != null && active.Buffer.BufferedFrames >= frame.Length && active.Buffer.Read(frame, 1) == frame.Length;
    }

    public void ReceiveMicrophoneData(System.ArraySegment<float> buffer, NAudio.Wave.WaveFormat format)
    {
        // Same single read as ReadFrame; a session dropped by Enable after this point only fills a
        // buffer no one reads.
        Session active = System.Threading.Volatile.Read(ref session);
        if (active == null) return;
        active.Converter.Write(buffer, format.SampleRate, format.Channels);
        float measured = 0f;
        // A default ArraySegment has a null array; the peak then stays zero.
        if (buffer.Array != null)
            for (int sample = buffer.Offset; sample < buffer.Offset + buffer.Count; sample++) measured = System.Math.Max(measured, System.Math.Abs(buffer.Array[sample]));
        // Holds only this callback's peak, not a maximum across callbacks.
        System.Threading.Volatile.Write(ref peak, measured);
        System.Threading.Interlocked.Increment(ref callbacks);
    }

    /// <summary>
    /// Resets the converter only; buffered frames remain. Does nothing while disabled.
    /// </summary>
    public void Reset() => System.Threading.Volatile.Read(ref session)?.Converter.Reset();
}

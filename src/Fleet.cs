/*
 * Holds serializable fleet data with no behaviour of its own. One group holds settings that start
 * from the rule classes' defaults; the other is the mutable presence shared by every local drone.
 * The Costs array is a clone, so changing a fleet's costs leaves CostRules.Defaults untouched. The
 * arrays start empty or sized to UpgradeRules.All rather than null.
 */
using System;
using UnityEngine;

namespace UtilityDrone;

// Serialized configuration and mutable presence snapshot shared by every local drone.
[Serializable]
internal sealed class Fleet
{
    public int Protocol = PacketCodec.Protocol;
    public int Price = 500;
    public float CargoLimit = Rules.DefaultCargoLimit;
    public int MaxModules = ModuleRules.DefaultCapacity;
    public int WorkshopPrice = WorkshopRules.DefaultPrice;
    public int DefibCost = DefibRules.DefaultCostPoints;
    public float[] Costs = (float[])CostRules.Defaults.Clone();
    public float FlightCost = CostRules.DefaultFlight;
    public float RechargeSpeed = DockingRules.DefaultRechargeSpeed;
    public bool HealthEnabled = true;

    public uint DisabledModules;
    public bool WorkshopUnlocked;

    public float CarrySpeed = MagnetRules.DefaultCarrySpeed;
    public float GrappleRange = GrappleRules.DefaultRange;
    public float GrapplePounds = GrappleRules.DefaultMaxItemPounds;
    public int KitPrice = MaintenanceRules.DefaultPrice;
    /// <summary>
    /// One entry for each upgrade in UpgradeRules.All.
    /// </summary>
    public int[] Upgrades = new int[UpgradeRules.All.Length];

    public int DefibUses;
    public bool BothSides;
    public int RevivesUsed;
    public uint Frame;
    public Vector3 StationOffset;
    public Vector3 StationRotation;

    // Server-owned fleet presence keeps a spawned field craft across joins/leaves.
    public ulong StationId = ulong.MaxValue;
    public uint Modules;
    public int Battery;
    public uint BodyPaint = PaintRules.Factory;
    public uint ChassisPaint = PaintRules.Factory;
    public int Accessory;
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public ulong[] Stored = Array.Empty<ulong>();
    public DroneState[] Drones = Array.Empty<DroneState>();
    public bool BombSpent;
}

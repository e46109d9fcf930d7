using System;
using UnityEngine;

namespace UtilityDrone;

// Serialized configuration and mutable presence snapshot shared by every local drone.
[Serializable]
internal sealed class Fleet
{
    public int Protocol = 56;
    public int Price = 500;
    public float CargoLimit = 50f;
    public int MaxModules = 4;
    public int WorkshopPrice = 500;
    public int DefibCost = 25;
    /// <summary>
    /// Cloned, so editing one fleet's costs never changes CostRules.Defaults.
    /// </summary>
    public float[] Costs = (float[])CostRules.Defaults.Clone();
    public float FlightCost = 1f;
    public float RechargeSpeed = 1f;
    public bool HealthEnabled = true;

    public uint DisabledModules;
    public bool WorkshopUnlocked;

    public float CarrySpeed = 0.5f;
    public float GrappleRange = 20f;
    public float GrapplePounds = 30f;
    public int KitPrice = 150;
    /// <summary>
    /// One slot per entry in UpgradeRules.All.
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
    public uint BodyPaint = 0x01000000u;
    public uint ChassisPaint = 0x01000000u;
    public int Accessory;
    /// <summary>
    /// Start as empty arrays, so a new Fleet never holds null arrays here.
    /// </summary>
    public ulong[] Stored = Array.Empty<ulong>();
    public DroneState[] Drones = Array.Empty<DroneState>();
    public bool BombSpent;
}

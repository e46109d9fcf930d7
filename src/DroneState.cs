/*
 * Serializable record of one drone's state. Its ulong reference fields use ulong.MaxValue to mean
 * none, and Busy is derived from the door-lock and hacking fields.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace UtilityDrone;

[Serializable]
internal sealed class DroneState
{
    /// <summary>
    /// Every ulong reference here starts at ulong.MaxValue, meaning none, except Id.
    /// </summary>
    public ulong Id, Pilot = ulong.MaxValue, Enemy = ulong.MaxValue, Reviving = ulong.MaxValue, Healing = ulong.MaxValue;
    public ulong Carrying = ulong.MaxValue, Grappling = ulong.MaxValue, Hacking = ulong.MaxValue;
    public int CarryKind, Song = -1, Needles = NeedleRules.Shots, Grenades = GrenadeRules.Shots, GrappleKind, Mode = -1;
    public float DropProgress, Health = HealthRules.Max, Charge = 1;
    public bool Handheld, Boombox;
    public ulong[] Cargo = Array.Empty<ulong>();
    public float HackProgress, BombArm, BombTimer;
    public float Rebuild, GrenadeReload;
    public uint Token, Epoch;
    public bool Deployed, Docked, Returning, Inside, Lamp, Zapping, Spraying, CargoOpen;
    public string ShockType = "";
    public UnityEngine.Vector3 Position, BeamEnd;
    public float Yaw, Pitch;
    public float ReviveProgress;
    public int Shells;
    public bool ReloadingShotgun;
    public double ShotgunReadyAt;
    public ulong LockDoor = ulong.MaxValue;
    public bool ReserveUsed;
    public float CargoWeight;
    public double PoseTime;
    public float LockRemaining;
    /// <summary>
    /// True when either a door lock or a hack target is set; for example, Hacking = 5 makes it
    /// true.
    /// </summary>
    internal bool Busy => LockDoor != ulong.MaxValue || Hacking != ulong.MaxValue;
}

/// <summary>What the magnet carries, as stored in DroneState.CarryKind.</summary>
internal static class CarryKind
{
    /// <summary>
    /// The values stored in DroneState.CarryKind.
    /// </summary>
    internal const int None = 0, Player = 1, Vehicle = 2, Body = 3;
}

/// <summary>What the grapple reels, as stored in DroneState.GrappleKind: 1 an item, 2 a player.</summary>
internal static class GrappleKind
{
    internal const int None = 0, Body = 2;
}

/*
 * Stores one drone's state as plain serializable fields: flags, pose, pilot, enemy, revive, cargo,
 * charge and door lock.
 */
using System;
using UnityEngine;

namespace UtilityDrone
{
    [Serializable]
    internal sealed class DroneState
    {
        public ulong Id;
        public uint Token;
        public uint Epoch;
        public bool Deployed, Docked, Returning, Inside, Zapping, Spraying, CargoOpen;
        /// <summary>
        /// ulong.MaxValue here, as in Enemy, Reviving and LockDoor, starts the field at the largest
        /// ulong rather than zero.
        /// </summary>
        public ulong Pilot = ulong.MaxValue;
        public ulong Enemy = ulong.MaxValue;
        public ulong Reviving = ulong.MaxValue;
        public ulong[] Cargo = Array.Empty<ulong>();
        public Vector3 Position, BeamEnd;
        public float Yaw, Pitch;
        public bool Lamp = true;
        public float Charge = 1f, ReviveProgress, CargoWeight;
        public int Mode = -1;
        public string ShockType = "";
        public double PoseTime;
        public float LockRemaining;
        public ulong LockDoor = ulong.MaxValue;
    }
}

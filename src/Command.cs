/*
 * Serializable message for one drone command: operation, targets, sequence, pose and toggles.
 */
using System;
namespace UtilityDrone
{
[Serializable]
internal sealed class Command
{
    public int Op;public int Mode;public uint Modules;public ulong Drone,Item;public uint Seq,Token;
    public float X,Y,Z,Yaw,Pitch;public bool Fire,Lamp,Boost;
}
}

using System;
using UnityEngine;

namespace UtilityDrone
{
    // One game event: what happened, to whom and where.
    [Serializable]
    internal sealed class GameEvent
    {
        public uint Id;
        public uint Epoch;
        public int Kind;
        public ulong Client;
        public ulong Item;
        public Vector3 Position;
        public Vector3 Direction;
        public bool Inside;
        public bool InShip;
        /// <summary>
        /// Text starts empty rather than null.
        /// </summary>
        public string Text = "";
    }

    // Event kinds sent as plain ints; each is the number ApplyEvent handles.
    internal static class PacketKind
    {
        internal const int HatchEmptied = 13, PlayerHealed = 19, PlayerHealthSet = 20, TrapExploded = 22,
            GrenadeFired = 26, HatchItemDropped = 29, DroneWrecked = 34, RodStruck = 51;
    }

    internal enum GameEventKind { MagnetSound = 21, LootBugGrab = 39, LootBugRelease = 40 }
}

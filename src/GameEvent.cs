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
}

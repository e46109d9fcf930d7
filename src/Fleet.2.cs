/*
 * Serializable plain-field records: Fleet holds a station's drone settings, installed modules,
 * paints and drone states, and GameEvent describes a single event.
 */
using System;
using UnityEngine;

namespace UtilityDrone;

[Serializable]
internal sealed class Fleet {
  public int Protocol = 12;
  public uint Frame;
  public int Price = 300;
  public Vector3 StationOffset;
  public Vector3 StationRotation;
  public ulong StationId = ulong.MaxValue;
  public uint Modules;
  public uint BodyPaint = 0x01000000;
  public uint ChassisPaint = 0x01000000;
  /// <summary>
  /// Starts as an empty array rather than null.
  /// </summary>
  public DroneState[] Drones = Array.Empty<DroneState>();
}

[Serializable]
internal sealed class GameEvent {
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
  /// Defaults to an empty string rather than null.
  /// </summary>
  public string Text = "";
}

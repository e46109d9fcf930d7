/*
 * Finds and removes leftover drone station and drone objects. Clear destroys scene instances that
 * carry a NetworkObject; it skips the prefabs and assets that FindObjectsOfTypeAll also returns,
 * and it keeps spawned instances unless told to remove all. Unowned despawns every spawned station
 * and drone through the network manager and first releases the bookkeeping that points at them.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace UtilityDrone;

internal static class DroneLeftovers
{
    /// <summary>
    /// True only for an instance placed in a valid scene that is not the prefab itself and has a
    /// NetworkObject. Prefab assets have no valid scene, so they fail here.
    /// </summary>
    internal static bool IsCopy(GameObject copy, GameObject prefab)
    {
        return copy && copy != prefab && copy.scene.IsValid() && copy.GetComponent<NetworkObject>();
    }

    internal static int Clear(bool all)
    {
        var removed = 0;

        // FindObjectsOfTypeAll also returns inactive objects and loaded assets, so each result is
        // filtered through Leftover.
        foreach (var marker in Resources.FindObjectsOfTypeAll<DroneStationMarker>())
            if (marker && Leftover(marker.gameObject, DroneStation.Prefab, all))
            {
                Object.Destroy(marker.gameObject);
                removed++;
            }

        foreach (var marker in Resources.FindObjectsOfTypeAll<DroneMarker>())
            if (marker && Leftover(marker.gameObject, DroneItem.Prefab, all))
            {
                Object.Destroy(marker.gameObject);
                removed++;
            }

        return removed;
    }

    private static bool Leftover(GameObject copy, GameObject prefab, bool all)
    {
        if (!IsCopy(copy, prefab)) return false;

        var network = copy.GetComponent<NetworkObject>();
        // With all set, spawned instances are removed too. Otherwise only unspawned ones are.
        return all || !network.IsSpawned;
    }

    internal static int Unowned(Plugin plugin, StartOfRound round)
    {
        var manager = NetworkManager.Singleton;
        if (!manager || manager.SpawnManager == null) return 0;

        var removed = 0;
        // Iterates over a snapshot, so despawning inside the loop does not change the collection
        // being enumerated.
        foreach (var network in manager.SpawnManager.SpawnedObjects.Values.ToArray())
            if (network && network.IsSpawned)
            {
                if (network.GetComponent<DroneStationMarker>())
                {
                    var item = DroneStation.ResolveItem();
                    // Drops the unlockable entry only when it is empty or points at this station,
                    // so a registration held by another object stays.
                    if (item >= 0 && round.SpawnedShipUnlockables.TryGetValue(item, out var held))
                        if (!held || held == network.gameObject)
                            round.SpawnedShipUnlockables.Remove(item);

                    network.Despawn();
                    removed++;
                }
                else if (network.GetComponent<DroneMarker>())
                {
                    // Cargo tied to this drone's network id is released before the despawn.
                    plugin.ReleaseDuplicateCargo(network.NetworkObjectId);
                    network.Despawn();
                    removed++;
                }
            }

        return removed;
    }
}

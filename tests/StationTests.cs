/*
 * A test that buying the station puts it on the placeable ship layer with its triggers inside it,
 * spends the credits and docks the drone without errors.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace UtilityDrone.Tests;

public class StationTests
{
    [Fact]
    public void BuyingTheStationAtTheTerminalSpawnsItAndTheDroneAtItsDock()
    {
        var station = Host.Station;
        Assert.True(station);
        Assert.Equal(LayerMask.NameToLayer("PlaceableShipObjects"), station.gameObject.layer);
        Assert.Equal(DroneStation.ResolveItem(), station.GetComponent<PlaceableShipObject>().unlockableID);
        Assert.All(new[] { station.ConsoleTrigger, station.HatchTrigger, station.TabletTrigger }, t => Assert.True(t.transform.IsChildOf(station.transform)));
        // Buying the station from 900 credits at a price of 500 should leave 400.
        Assert.Equal(900 - 500, Host.CreditsAfterStation);
        Assert.Equal(new[] { true }, Host.DockedAfterStation);
        Assert.Equal(0, Host.StationExceptions);
    }
}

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
        Assert.True(Host.Station);
        Assert.Equal(900 - 500, Host.CreditsAfterStation);
        Assert.Equal(new[] { true }, Host.DockedAfterStation);
        Assert.Empty(Engine.Exceptions);
    }
}

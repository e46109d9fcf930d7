using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace UtilityDrone.Tests;

public class PilotTests
{
    [Fact]
    public void TakingTheTabletAtTheStationPutsItInHand()
    {
        Host.LookAt(Host.Station.TabletTrigger);
        Host.Press(Key.E);
        Engine.Frames(30);
        Assert.True(PilotTabletItem.HeldBy(Host.Player));
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void UsingTheTabletConnectsLaunchesAndOpensThePilotView()
    {
        Host.Fly();
        var drone = Plugin.Instance.Fleet.Values.Single();
        Assert.Equal((Host.Player.playerClientId, true, false), (drone.Pilot, drone.Deployed, drone.Docked));
        Assert.True(Plugin.Instance.View.Active);
        Assert.Empty(Engine.Exceptions);
    }
}

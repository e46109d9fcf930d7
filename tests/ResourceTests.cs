using System.Linq;
using Xunit;

namespace UtilityDrone.Tests;

public class ResourceTests
{
    // The drone, station and icon load at the start; the sounds and the shotgun load on first use.
    [Fact]
    public void EverySoundAndTheShotgunModelLoadFromTheEmbeddedResources()
    {
        Assert.NotNull(Host.Player);
        var sounds = typeof(Plugin).Assembly.GetManifestResourceNames().Where(n => n.EndsWith(".pcm")).ToArray();
        Assert.Equal(33, sounds.Length);
        Assert.All(sounds, name => Assert.True(DroneAudio.Clip(name, name).samples > 0));
        Assert.True(DroneShotgun.For(DroneItem.Prefab.GetComponent<DroneMarker>()).EnsureReady());
    }
}

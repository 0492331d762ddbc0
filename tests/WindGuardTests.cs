/*
 * Checks the wind-volume capacity guard. With 20 affectors and room for 16, four are left out of
 * each volume update, and the shared instances list comes back unchanged afterward, even when the
 * update throws.
 */
using System;
using System.Linq;
using WindVolume;
using Xunit;

namespace PerformanceTrafficControl.Tests;

[Collection("Plugin")]
public sealed class WindGuardTests(PluginFixture plugin)
{
    [Fact]
    public void AffectorsPastTheBufferAreSuppressedForTheUpdateAndAllPutBack()
    {
        var level = plugin.EnterLevel();
        var affectors = WindVolumeAffector.instances.ToList();
        plugin.TakeLog();
        plugin.Host.Run(30.1f, 60f);
        Assert.Contains("[WindVolumeGuard] Affectors=20/16 suppressed=4.", plugin.TakeLog());
        Assert.Empty(plugin.Host.Exceptions);

        level.WindCamera.UpdateVolume();
        Assert.Equal(affectors, WindVolumeAffector.instances);

        WindVolumeAffector.instances.Insert(0, null);
        // A null entry makes UpdateVolume throw, yet the list is still put back: 21 entries, with
        // the originals after the null.
        Assert.Throws<IndexOutOfRangeException>(level.WindCamera.UpdateVolume);
        Assert.Equal(21, WindVolumeAffector.instances.Count);
        Assert.Equal(affectors, WindVolumeAffector.instances.Skip(1));

        WindVolumeAffector.instances.RemoveAt(0);
        // With the guard off, 20 affectors overflow the buffer and the update throws.
        using (plugin.Set("Compatibility", "WindVolumeCapacityGuardEnabled", false))
            Assert.Throws<IndexOutOfRangeException>(level.WindCamera.UpdateVolume);
        plugin.LeaveLevel();
    }
}

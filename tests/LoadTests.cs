using System.Text.RegularExpressions;
using Xunit;

namespace PerformanceTrafficControl.Tests;

[Collection("Plugin")]
public sealed class LoadTests(PluginFixture plugin)
{
    [Fact]
    public void LoadInitializesEveryModuleAndRegistersTheRuntimeDriver()
    {
        Assert.Equal(6, Regex.Matches(plugin.LoadLog, "Module initialized: ").Count);
        Assert.DoesNotContain("initialization failed", plugin.LoadLog);
        Assert.Contains("runtime driver registered.", plugin.LoadLog);
        Assert.Single(plugin.Host.Plugin.Components);
    }
}

/*
 * Fixed identity strings for the plugin: identifier, display name and version.
 */
namespace PerformanceTrafficControl.Core;

public static class PluginInfo
{
    public const string Guid = "velmelia.gtfo.performance.trafficcontrol";
    public const string Name = "Performance Traffic Control";
    public const string Version = "0.2.4";
}

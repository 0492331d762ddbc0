/*
 * Shared base for traffic-control modules: each subclass must supply a name and an Initialize
 * step, while the tick and level enter/exit hooks do nothing unless overridden.
 */
using HarmonyLib;
using PerformanceTrafficControl.Core;

namespace PerformanceTrafficControl.Modules;

internal abstract class TrafficControlModuleBase : ITrafficControlModule
{
    public abstract string Name { get; }
    public abstract void Initialize(TrafficControlModuleContext context);
    public virtual void Tick(float now, bool isInLevel) { }
    public virtual void OnLevelEntered() { }
    public virtual void OnLevelExited() { }
}

/// <summary>
/// Bundles the Harmony instance and the config that are handed to each module's Initialize.
/// </summary>
internal sealed class TrafficControlModuleContext
{
    internal TrafficControlModuleContext(Harmony harmony, TrafficControlConfig config)
    {
        Harmony = harmony;
        Config = config;
    }

    internal Harmony Harmony { get; }
    internal TrafficControlConfig Config { get; }
}

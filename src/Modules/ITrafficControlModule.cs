/*
 * Contract for a named module that is initialized once, ticked, and told when levels start and
 * end.
 */
namespace PerformanceTrafficControl.Modules;

internal interface ITrafficControlModule
{
    string Name { get; }

    void Initialize(TrafficControlModuleContext context);

    void Tick(float now, bool isInLevel);

    void OnLevelEntered();

    void OnLevelExited();
}

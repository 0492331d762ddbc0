/*
 * Loads the plugin by binding logging, reading configuration, and creating one Harmony instance
 * and a module host that holds six optimization and diagnostics modules. It then attaches a
 * runtime driver component. Each call to OnRuntimeUpdate checks whether an expedition level is
 * running, notifies the host once per enter or exit transition, and ticks the host with unscaled
 * time. If the driver is destroyed while a level is running, the host gets a final exit so that
 * module state is cleared.
 */
using System;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using PerformanceTrafficControl.Diagnostics;
using PerformanceTrafficControl.Modules;
using PerformanceTrafficControl.Optimization;
using PerformanceTrafficControl.Performance;
using UnityEngine;

namespace PerformanceTrafficControl.Core
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class PerformanceTrafficControlPlugin : BasePlugin
    {
        /// <summary>
        /// BepInPlugin arguments must be compile-time constants, so the PluginInfo values are
        /// copied into consts here.
        /// </summary>
        private const string PluginGuid = PluginInfo.Guid;
        private const string PluginName = PluginInfo.Name;
        private const string PluginVersion = PluginInfo.Version;

        private TrafficControlModuleHost _moduleHost;
        private TrafficControlRuntimeDriver _runtimeDriver;
        /// <summary>
        /// Last observed level state. Comparing against it makes OnLevelEntered and OnLevelExited
        /// fire once per transition instead of on every update.
        /// </summary>
        private bool _wasInLevel;

        public override void Load()
        {
            // Logging is bound first so that every later log call in Load has a target.
            TrafficControlLog.Bind(Log);
            TrafficControlLog.Info(PluginName + " " + PluginVersion + " loading.");

            TrafficControlConfig config = new TrafficControlConfig(Config);
            Harmony harmony = new Harmony(PluginGuid);

            _moduleHost = new TrafficControlModuleHost(new TrafficControlModuleContext(harmony, config));
            _moduleHost.Add(new AdaptivePerformanceModule());
            _moduleHost.Add(new VegetationOptimizationModule());
            _moduleHost.Add(new FogOptimizationModule());
            _moduleHost.Add(new NativePerformanceDiagnosticsModule());
            _moduleHost.Add(new EnemyVisualOptimizationModule());
            _moduleHost.Add(new WindVolumeCapacityModule());
            // Initialize is called only after every module has been added to the host.
            _moduleHost.Initialize();

            // The static is assigned before AddComponent, so it already points at this plugin when
            // the component is created.
            TrafficControlRuntimeDriver.Plugin = this;
            _runtimeDriver = AddComponent<TrafficControlRuntimeDriver>();
            TrafficControlLog.Info(PluginName + " runtime driver registered.");
        }

        internal void OnRuntimeUpdate()
        {
            // Does nothing if Load never built the host.
            if (_moduleHost == null) return;

            try
            {
                bool inLevel = IsInLevel();
                if (inLevel != _wasInLevel)
                {
                    _wasInLevel = inLevel;
                    if (inLevel) { _moduleHost.OnLevelEntered(); TrafficControlLog.Info("Level runtime entered."); }
                    else { _moduleHost.OnLevelExited(); TrafficControlLog.Info("Level runtime exited; module state cleared."); }
                }

                _moduleHost.Tick(Time.unscaledTime, inLevel);
            }
            catch (Exception ex)
            {
                // Exceptions are logged under one rate-limited key instead of being rethrown, so a
                // failing module does not flood the log on every update.
                TrafficControlLog.InfoRateLimited("RuntimeDriver:Update", "Runtime update failed: " + ex.Message, 2f);
            }
        }

        internal void OnRuntimeDriverDestroyed(TrafficControlRuntimeDriver driver)
        {
            // Ignores the destruction of any driver other than the current one.
            if (_runtimeDriver != driver) return;
            if (_wasInLevel) { _moduleHost?.OnLevelExited(); _wasInLevel = false; }
            _runtimeDriver = null;
            TrafficControlRuntimeDriver.Plugin = null;
            TrafficControlLog.Warning("Performance Traffic Control runtime driver was destroyed.");
        }

        private static bool IsInLevel()
        {
            // Any exception while reading game state counts as not being in a level.
            try { return GameStateManager.IsInExpedition && GameStateManager.CurrentStateName == eGameStateName.InLevel; }
            catch { return false; }
        }
    }
}

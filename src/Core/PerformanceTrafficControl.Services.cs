/*
 * TrafficControlConfig binds every user setting and learned value to a BepInEx ConfigFile in its
 * constructor and exposes the entries for other code to read. TrafficControlLog wraps a single
 * ManualLogSource set through Bind. Calls made before Bind are dropped from that log, but
 * diagnostic lines still reach their file. InfoRateLimited suppresses repeats per key, and any
 * message starting with "[PTC_DIAG" is also appended to a per-session file that is created on
 * first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using PerformanceTrafficControl.Modules;
using UnityEngine;

namespace PerformanceTrafficControl.Core;

internal sealed class TrafficControlConfig
{
	/// <summary>
	/// Each Bind reads the stored value for its section and key pair or creates it with the
	/// default. Renaming a section or key therefore leaves a user's saved value behind and starts
	/// again from the default.
	/// </summary>
	internal TrafficControlConfig(ConfigFile config)
	{
		AdaptivePerformanceEnabled = config.Bind(
			section: "Performance",
			key: "AdaptivePerformanceEnabled",
			defaultValue: true,
			description: "Learn a machine-specific in-level FPS baseline and reduce optional work under sustained pressure.");

		// The key comes from nameof, so renaming this property also renames the config key.
		HighTriggerRatio = config.Bind(
			section: "Performance",
			key: nameof(HighTriggerRatio),
			defaultValue: 0.85f,
			description: "Enter High pressure below this fraction of the learned FPS baseline.");

		CriticalTriggerRatio = config.Bind(
			section: "Performance",
			key: nameof(CriticalTriggerRatio),
			defaultValue: 0.75f,
			description: "Enter Critical pressure below this fraction of the learned FPS baseline.");

		ResetLearnedBaseline = config.Bind(
			section: "Performance",
			key: nameof(ResetLearnedBaseline),
			defaultValue: false,
			description: "Set true once to discard the learned graphics profile and FPS baseline.");

		// The property name and the key differ; the key "DiagnosticsEnabled" is what appears in
		// the file.
		PerformanceDiagnosticsEnabled = config.Bind(
			section: "Performance",
			key: "DiagnosticsEnabled",
			defaultValue: true,
			description: "Write a compact performance status line every 30 seconds while in a level.");

		// Several sections reuse the key "Enabled"; only the section tells these entries apart.
		NativePerformanceDiagnosticsEnabled = config.Bind(
			section: "Diagnostics.Native",
			key: "Enabled",
			defaultValue: true,
			description: "Measure native GTFO frame, fog, and vegetation costs without changing their behavior.");

		NativeDiagnosticsReportIntervalSeconds = config.Bind(
			section: "Diagnostics.Native",
			key: "ReportIntervalSeconds",
			defaultValue: 5f,
			description: "Seconds between PTC_DIAG performance reports while in a level.");

		NativeDiagnosticsDetailedSampleStride = config.Bind(
			section: "Diagnostics.Native",
			key: "DetailedSampleStride",
			defaultValue: 30,
			description: "Measure high-frequency vegetation methods once every this many frames to limit profiler overhead.");

		// Stored as a plain int; the constructor applies no range check to this or any other
		// entry.
		BenchmarkForcedPressureLevel = config.Bind(
			section: "Diagnostics.Benchmark",
			key: "ForcedPressureLevel",
			defaultValue: 0,
			description: "Diagnostic override: 0=Auto, 1=Normal, 2=High, 3=Critical. Use only for controlled A/B runs.");

		EnemyVisualOptimizationEnabled = config.Bind(
			section: "Performance.EnemyVisuals",
			key: "Enabled",
			defaultValue: false,
			description: "Opt-in pressure control for enemy shadows/corpses. Keep disabled when KCO/KRP enemy visual controls are installed.");

		MaximumRagdollsUnderPressure = config.Bind(
			section: "Performance.EnemyVisuals",
			key: "MaximumRagdollsUnderPressure",
			defaultValue: 12,
			description: "Maximum enabled enemy ragdolls while adaptive pressure is High or Critical.");

		CorpseDecaySecondsUnderPressure = config.Bind(
			section: "Performance.EnemyVisuals",
			key: "CorpseDecaySecondsUnderPressure",
			defaultValue: 1f,
			description: "Corpse decay delay used while adaptive pressure is High or Critical. Values below 1 second are raised for animation safety.");

		// The allowed values listed in the description are not enforced by the entry itself.
		EnemyModelSkinQualityUnderPressure = config.Bind(
			section: "Performance.EnemyVisuals",
			key: "ModelSkinQualityUnderPressure",
			defaultValue: 0,
			description: "Enemy skin quality while adaptive pressure is High or Critical: 0 leaves it alone, 1, 2 or 4 bones.");

		VegetationOptimizationEnabled = config.Bind(
			section: "Performance.Vegetation",
			key: "Enabled",
			defaultValue: true,
			description: "Under performance pressure, stagger hidden vegetation work and reduce optional IRF update frequency.");

		VegetationFreezeAnimationUnderPressure = config.Bind(
			section: "Performance.Vegetation",
			key: "FreezeAnimationUnderPressure",
			defaultValue: true,
			description: "Freeze vegetation wind, turbulence, controller, and renderer animation time while pressure is High or Critical.");

		VegetationHighVisibleUpdateHz = config.Bind(
			section: "Performance.Vegetation",
			key: "HighVisibleUpdateHz",
			defaultValue: 5f,
			description: "Visible vegetation culling refresh rate under High pressure. Draw submission remains per-frame.");

		VegetationCriticalVisibleUpdateHz = config.Bind(
			section: "Performance.Vegetation",
			key: "CriticalVisibleUpdateHz",
			defaultValue: 2f,
			description: "Visible vegetation culling refresh rate under Critical pressure. Draw submission remains per-frame.");

		VegetationHighHiddenUpdateHz = config.Bind(
			section: "Performance.Vegetation",
			key: "HighHiddenUpdateHz",
			defaultValue: 2f,
			description: "Hidden vegetation LateUpdate rate in the current zone under High pressure.");

		VegetationCriticalHiddenUpdateHz = config.Bind(
			section: "Performance.Vegetation",
			key: "CriticalHiddenUpdateHz",
			defaultValue: 1f,
			description: "Hidden vegetation LateUpdate rate in the current zone under Critical pressure.");

		VegetationHighRemoteUpdateHz = config.Bind(
			section: "Performance.Vegetation",
			key: "HighRemoteUpdateHz",
			defaultValue: 0.5f,
			description: "Hidden vegetation LateUpdate rate outside the current zone under High pressure.");

		VegetationCriticalRemoteUpdateHz = config.Bind(
			section: "Performance.Vegetation",
			key: "CriticalRemoteUpdateHz",
			defaultValue: 0.25f,
			description: "Hidden vegetation LateUpdate rate outside the current zone under Critical pressure.");

		VegetationHighDistanceScale = config.Bind(
			section: "Performance.Vegetation",
			key: "HighDistanceScale",
			defaultValue: 0.75f,
			description: "Vegetation draw-distance multiplier under High pressure.");

		VegetationCriticalDistanceScale = config.Bind(
			section: "Performance.Vegetation",
			key: "CriticalDistanceScale",
			defaultValue: 0.5f,
			description: "Vegetation draw-distance multiplier under Critical pressure.");

		VegetationDisableShadowsCritical = config.Bind(
			section: "Performance.Vegetation",
			key: "DisableShadowsCritical",
			defaultValue: true,
			description: "Disable IRF vegetation shadow casting while pressure is Critical.");

		FogOptimizationEnabled = config.Bind(
			section: "Performance.Fog",
			key: "Enabled",
			defaultValue: true,
			description: "Emergency volumetric fog optimization. Only active at Critical pressure; High pressure keeps per-frame command collection.");

		FogHighVolumeUpdateHz = config.Bind(
			section: "Performance.Fog",
			key: "HighVolumeUpdateHz",
			defaultValue: 8f,
			description: "Maximum volumetric fog command-collection rate under High pressure.");

		FogCriticalVolumeUpdateHz = config.Bind(
			section: "Performance.Fog",
			key: "CriticalVolumeUpdateHz",
			defaultValue: 10f,
			description: "Maximum volumetric fog command-collection rate under Critical pressure.");

		FogHighAaCount = config.Bind(
			section: "Performance.Fog",
			key: "HighAaCount",
			defaultValue: 2,
			description: "Maximum volumetric fog AA sample count under High pressure.");

		FogCriticalAaCount = config.Bind(
			section: "Performance.Fog",
			key: "CriticalAaCount",
			defaultValue: 1,
			description: "Maximum volumetric fog AA sample count under Critical pressure.");

		FogHighIndirectBlurSamples = config.Bind(
			section: "Performance.Fog",
			key: "HighIndirectBlurSamples",
			defaultValue: 2,
			description: "Maximum indirect fog blur samples under High pressure.");

		FogCriticalIndirectBlurSamples = config.Bind(
			section: "Performance.Fog",
			key: "CriticalIndirectBlurSamples",
			defaultValue: 1,
			description: "Maximum indirect fog blur samples under Critical pressure.");

		FogDisablePostBlurCritical = config.Bind(
			section: "Performance.Fog",
			key: "DisablePostBlurCritical",
			defaultValue: true,
			description: "Disable the fog post-blur pass while pressure is Critical.");

		WindVolumeCapacityGuardEnabled = config.Bind(
			section: "Compatibility",
			key: nameof(WindVolumeCapacityGuardEnabled),
			defaultValue: true,
			description: "Temporarily suppress WindVolume affectors beyond the native fixed-capacity buffer.");

		// The entries in "Internal" hold values kept in the config file so they survive restarts,
		// rather than settings a user is expected to edit.
		LearnedBaselineFps = config.Bind(
			section: "Internal",
			key: nameof(LearnedBaselineFps),
			defaultValue: 0f,
			description: "Machine-specific FPS baseline maintained by Performance Traffic Control.");

		LearnedProfileFingerprint = config.Bind(
			section: "Internal",
			key: nameof(LearnedProfileFingerprint),
			defaultValue: string.Empty,
			description: "Graphics environment associated with the learned FPS baseline.");
	}

	/// <summary>
	/// The properties are get-only, but each ConfigEntry's Value can still be read and changed
	/// through them.
	/// </summary>
	internal ConfigEntry<bool> AdaptivePerformanceEnabled { get; }
	internal ConfigEntry<float> HighTriggerRatio { get; }
	internal ConfigEntry<float> CriticalTriggerRatio { get; }
	internal ConfigEntry<bool> ResetLearnedBaseline { get; }
	internal ConfigEntry<bool> PerformanceDiagnosticsEnabled { get; }
	internal ConfigEntry<bool> NativePerformanceDiagnosticsEnabled { get; }
	internal ConfigEntry<float> NativeDiagnosticsReportIntervalSeconds { get; }
	internal ConfigEntry<int> NativeDiagnosticsDetailedSampleStride { get; }
	internal ConfigEntry<int> BenchmarkForcedPressureLevel { get; }
	internal ConfigEntry<bool> EnemyVisualOptimizationEnabled { get; }
	internal ConfigEntry<int> MaximumRagdollsUnderPressure { get; }
	internal ConfigEntry<float> CorpseDecaySecondsUnderPressure { get; }
	internal ConfigEntry<int> EnemyModelSkinQualityUnderPressure { get; }
	internal ConfigEntry<bool> VegetationOptimizationEnabled { get; }
	internal ConfigEntry<bool> VegetationFreezeAnimationUnderPressure { get; }
	internal ConfigEntry<float> VegetationHighVisibleUpdateHz { get; }
	internal ConfigEntry<float> VegetationCriticalVisibleUpdateHz { get; }
	internal ConfigEntry<float> VegetationHighHiddenUpdateHz { get; }
	internal ConfigEntry<float> VegetationCriticalHiddenUpdateHz { get; }
	internal ConfigEntry<float> VegetationHighRemoteUpdateHz { get; }
	internal ConfigEntry<float> VegetationCriticalRemoteUpdateHz { get; }
	internal ConfigEntry<float> VegetationHighDistanceScale { get; }
	internal ConfigEntry<float> VegetationCriticalDistanceScale { get; }
	internal ConfigEntry<bool> VegetationDisableShadowsCritical { get; }
	internal ConfigEntry<bool> FogOptimizationEnabled { get; }
	internal ConfigEntry<float> FogHighVolumeUpdateHz { get; }
	internal ConfigEntry<float> FogCriticalVolumeUpdateHz { get; }
	internal ConfigEntry<int> FogHighAaCount { get; }
	internal ConfigEntry<int> FogCriticalAaCount { get; }
	internal ConfigEntry<int> FogHighIndirectBlurSamples { get; }
	internal ConfigEntry<int> FogCriticalIndirectBlurSamples { get; }
	internal ConfigEntry<bool> FogDisablePostBlurCritical { get; }
	internal ConfigEntry<bool> WindVolumeCapacityGuardEnabled { get; }
	internal ConfigEntry<float> LearnedBaselineFps { get; }
	internal ConfigEntry<string> LearnedProfileFingerprint { get; }
}

internal static class TrafficControlLog
{
	/// <summary>
	/// Next allowed log time per rate-limit key. UTC keeps the windows unaffected by local time
	/// zone or daylight changes.
	/// </summary>
	private static readonly Dictionary<string, DateTime> NextLogAt = new Dictionary<string, DateTime>(StringComparer.Ordinal);
	private static readonly object DiagnosticFileLock = new object();
	private static ManualLogSource s_log;
	private static string s_diagnosticFilePath;
	/// <summary>
	/// Once set after a failed write, diagnostic file output stays off for the rest of the process.
	/// </summary>
	private static bool s_diagnosticFileUnavailable;

	internal static void Bind(ManualLogSource log)
	{
		s_log = log;
	}

	/// <summary>
	/// Diagnostic lines go to both the log and the session file; the prefix check is ordinal and
	/// case-sensitive.
	/// </summary>
	internal static void Info(string message)
	{
		s_log?.LogInfo(message);
		if (message.StartsWith("[PTC_DIAG", StringComparison.Ordinal))
		{
			AppendDiagnosticLine(message);
		}
	}

	internal static void Warning(string message)
	{
		s_log?.LogWarning(message);
	}

	/// <summary>
	/// When an exception is given, its full ToString, including the stack trace, follows the
	/// message on a new line.
	/// </summary>
	internal static void Error(string message, Exception exception = null)
	{
		s_log?.LogError(exception == null ? message : $"{message}\n{exception}");
	}

	/// <summary>
	/// The window is tracked per key rather than per text, so different messages that share a key
	/// suppress each other, and the first call for a key always logs. The interval has a floor of
	/// 0.1 s, so 0 becomes 0.1 s. The window starts even if no log is bound.
	/// </summary>
	internal static void InfoRateLimited(string key, string message, float intervalSeconds)
	{
		DateTime now = DateTime.UtcNow;
		if (NextLogAt.TryGetValue(key, out DateTime next) && now < next)
		{
			return;
		}

		NextLogAt[key] = now.AddSeconds(Math.Max(0.1f, intervalSeconds));
		s_log?.LogInfo(message);
	}

	/// <summary>
	/// Forgets every window, so the next call for each key logs immediately.
	/// </summary>
	internal static void ClearRateLimits()
	{
		NextLogAt.Clear();
	}

	/// <summary>
	/// The flag is checked outside the lock to skip locking once the file has failed; the lock
	/// serializes path creation and appends.
	/// </summary>
	private static void AppendDiagnosticLine(string message)
	{
		if (s_diagnosticFileUnavailable)
		{
			return;
		}

		lock (DiagnosticFileLock)
		{
			try
			{
				// The path is built lazily on the first diagnostic line. It combines the local
				// start time with the process id, so two running game processes write to separate
				// files. A header line is written once.
				if (string.IsNullOrEmpty(s_diagnosticFilePath))
				{
					string directory = Path.Combine(BepInEx.Paths.BepInExRootPath, "PerformanceTrafficControl", "Diagnostics");
					Directory.CreateDirectory(directory);
					int processId = System.Diagnostics.Process.GetCurrentProcess().Id;
					string fileName = $"PTC_DIAG_{DateTime.Now:yyyyMMdd_HHmmss}_{processId}.log";
					s_diagnosticFilePath = Path.Combine(directory, fileName);
					File.AppendAllText(s_diagnosticFilePath, string.Concat("# Performance Traffic Control diagnostic session ", DateTime.Now.ToString("O"), Environment.NewLine));
					s_log?.LogInfo($"PTC diagnostic session file: {s_diagnosticFilePath}");
				}

				// Each line starts with a local round-trip ("O") timestamp.
				File.AppendAllText(s_diagnosticFilePath, string.Concat(DateTime.Now.ToString("O"), " ", message, Environment.NewLine));
			}
			catch (Exception ex)
			{
				s_diagnosticFileUnavailable = true;
				s_log?.LogWarning($"PTC diagnostic session file unavailable: {ex.Message}");
			}
		}
	}
}

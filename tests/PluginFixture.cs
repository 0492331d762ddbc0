using System;
using System.IO;
using PerformanceTrafficControl.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PerformanceTrafficControl.Tests;

/// <summary>
/// Loads the plug-in once per run through the stand-in host, as its patches and the shared
/// pressure state are process-wide; the console log is kept for the tests to read.
/// </summary>
public sealed class PluginFixture
{
    private readonly StringWriter _log = new();

    public PluginFixture()
    {
        Root = Path.Combine(Path.GetTempPath(), "ptc-tests-" + Guid.NewGuid().ToString("N"), "BepInEx");
        Console.SetOut(_log);
        Host = new StandInHost(Root);
        LoadLog = TakeLog();
    }

    public StandInHost Host { get; }
    public string Root { get; }
    public string LoadLog { get; }

    public string TakeLog()
    {
        string text = _log.ToString();
        _log.GetStringBuilder().Clear();
        return text;
    }

    /// <summary>Sets a config entry as a player or a config manager would; disposing puts it back.</summary>
    public IDisposable Set<T>(string section, string key, T value)
    {
        var entry = Host.Plugin.Config.Bind(section, key, value, string.Empty);
        T previous = entry.Value;
        entry.Value = value;
        return new Undo(() => entry.Value = previous);
    }

    /// <summary>Builds a level, enters it and plays its first frame.</summary>
    public StandInLevel EnterLevel()
    {
        LeaveLevel();
        var level = new StandInLevel();
        Host.Level = level;
        level.Enter();
        Host.Frame(1f / 60f);
        return level;
    }

    public void LeaveLevel()
    {
        if (Host.Level == null) return;
        Host.Level.Leave();
        Host.Frame(1f / 60f);
        Host.Level = null;
    }

    private sealed class Undo(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}

[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture>;

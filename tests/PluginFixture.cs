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
}

[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture>;

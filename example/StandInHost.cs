using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using PerformanceTrafficControl.Core;
using UnityEngine;

namespace PerformanceTrafficControl.Example;

/// <summary>
/// Plays BepInEx's and Unity's part through the stand-ins: creates the plug-in, calls Load, then
/// steps frames, calling Update on what the plug-in added and on the current level.
/// </summary>
public sealed class StandInHost
{
    public StandInHost(string bepInExRoot)
    {
        Paths.BepInExRootPath = bepInExRoot;
        SystemInfo.graphicsDeviceName = "Stand-in GPU";
        SystemInfo.graphicsDeviceVendor = "Stand-in";
        Plugin = new PerformanceTrafficControlPlugin();
        Plugin.Load();
    }

    public PerformanceTrafficControlPlugin Plugin { get; }
    public StandInLevel Level { get; set; }

    /// <summary>Shares of the frame time that the CPU and the GPU take.</summary>
    public double CpuShare { get; set; } = 0.6;
    public double GpuShare { get; set; } = 0.9;

    /// <summary>Each distinct exception a game or engine call threw, with how often.</summary>
    public Dictionary<string, int> Exceptions { get; } = new();

    public void Frame(float seconds)
    {
        Time.frameCount++;
        Time.unscaledDeltaTime = seconds;
        Time.unscaledTime += seconds;
        Time.realtimeSinceStartup += seconds;
        FrameTimingManager.Latest = new FrameTiming { cpuFrameTime = seconds * 1000d * CpuShare, gpuFrameTime = seconds * 1000d * GpuShare };
        foreach (MonoBehaviour component in Plugin.Components) Send(component, "Update");
        Level?.Frame(seconds, this);
    }

    public void Run(float seconds, float fps)
    {
        for (int frame = 0; frame < (int)Math.Round(seconds * fps); frame++) Frame(1f / fps);
    }

    public void Quit()
    {
        foreach (MonoBehaviour component in Plugin.Components) Send(component, "OnDestroy");
    }

    /// <summary>As Unity does, an exception is printed (once per message) and the frame goes on.</summary>
    public void Call(Action call)
    {
        try { call(); }
        catch (Exception exception)
        {
            string text = $"{exception.GetType().Name}: {exception.Message}";
            Exceptions[text] = Exceptions.GetValueOrDefault(text) + 1;
            if (Exceptions[text] == 1) Console.WriteLine("[Unity] " + text);
        }
    }

    private void Send(MonoBehaviour component, string message) =>
        Call(() =>
        {
            try { component.GetType().GetMethod(message)?.Invoke(component, null); }
            catch (TargetInvocationException exception) { throw exception.InnerException!; }
        });
}

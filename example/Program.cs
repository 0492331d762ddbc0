using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PerformanceTrafficControl.Api;
using PerformanceTrafficControl.Example;

// Starts the plug-in as BepInEx would and plays one level at the frame rates given as
// SECONDS@FPS arguments; --terminal "LINE" types a line at the level's terminal.
var segments = new List<(float Seconds, float Fps)>();
string terminalLine = null;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--terminal" && i + 1 < args.Length) terminalLine = args[++i];
    else if (args[i].Split('@') is [var seconds, var fps]) segments.Add((float.Parse(seconds), float.Parse(fps)));
    else { Console.Error.WriteLine("usage: [SECONDS@FPS ...] [--terminal \"LINE\"]"); return 2; }
}
if (segments.Count == 0) segments.AddRange(new[] { (60f, 60f), (20f, 30f), (60f, 60f) });

var host = new StandInHost(Path.GetFullPath("BepInEx"));
// Another mod: follows the shared pressure level and asks for its budgets every frame.
TrafficControlPerformance.PressureChanged += (previous, current) => Console.WriteLine($"[Other mod] Pressure changed {previous} -> {current}.");
host.Run(1f, 60f);

var level = new StandInLevel();
host.Level = level;
level.Enter();
if (terminalLine != null) level.Type(terminalLine);
float levelTime = 0f;
foreach (var (seconds, fps) in segments)
{
    for (int frame = 0; frame < (int)Math.Round(seconds * fps); frame++)
    {
        host.Frame(1f / fps);
        levelTime += 1f / fps;
        TrafficControlPerformance.TryConsumePhysicsQueries(32);
        TrafficControlPerformance.TryConsumeVisualSpawn();
        TrafficControlPerformance.TryConsumeAudio("ambience");
        if (Math.Abs(levelTime - 10f) < 0.5f / fps) level.Enemies[0].OnTakeDamage(10f);
        if (Math.Abs(levelTime - 40f) < 0.5f / fps) level.Kill(level.Enemies[2]);
    }
}

level.Leave();
host.Run(1f, 60f);
host.Quit();
foreach (string line in level.Terminal.OutputLines) Console.WriteLine("[Terminal] " + line);
foreach (var (exception, count) in host.Exceptions.Where(pair => pair.Value > 1)) Console.WriteLine($"[Unity] {exception} (x{count})");
return 0;

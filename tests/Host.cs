/*
 * Runs the example game as a child dotnet process with its own user-data folder, writes commands
 * to its standard input, and gathers every output line on a background handler. Status sends
 * commands plus a status request, waits for one more announced= line, then parses the whole log
 * and returns the last block. Quit closes input and waits for exit; Dispose kills a live process
 * and deletes a folder it created. Status turns the printed text into per-block records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BoneyCam.Tests;

// One example-host process (patches are applied once a process), fed commands on standard input.
internal sealed class Host : IDisposable
{
    readonly Process process;
    readonly List<string> lines = new();
    internal readonly string UserData;
    /// <summary>
    /// True only when the constructor made the temp folder, so Dispose never deletes a folder
    /// passed in, such as one a second host reuses for saved preferences.
    /// </summary>
    readonly bool ownsUserData;

    internal Host(string userData = null)
    {
        ownsUserData = userData == null;
        UserData = userData ?? Directory.CreateTempSubdirectory("boneycam").FullName;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "BoneyCam.Example.dll"), "--userdata", UserData }) start.ArgumentList.Add(arg);
        process = Process.Start(start);
        // Output arrives on another thread, so lines is locked here and in Count and Log.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
    }

    internal string Preferences => File.ReadAllText(Path.Combine(UserData, "MelonPreferences.cfg"));

    internal void Send(params string[] commands)
    {
        foreach (var c in commands) process.StandardInput.WriteLine(c);
        process.StandardInput.Flush();
    }

    // Sends the commands and a status, and returns that status once the host has printed it.
    internal Status Status(params string[] commands)
    {
        Send(commands);
        Send("status");
        // The target is taken before waiting: with two announced= lines already printed, the loop
        // waits for a third, which marks the new block.
        int want = Count("announced=") + 1;
        var watch = Stopwatch.StartNew();
        while (Count("announced=") < want)
        {
            // A dead host, or 60 s without the marker, throws with the full log as the message.
            if (process.HasExited || watch.Elapsed > TimeSpan.FromSeconds(60)) throw new TimeoutException(Log);
            System.Threading.Thread.Sleep(5);
        }
        // Reparses the whole log and keeps the last block, which is the one just requested.
        return Tests.Status.Parse(Log).Last();
    }

    int Count(string prefix) { lock (lines) return lines.Count(l => l.StartsWith(prefix)); }

    internal string Log { get { lock (lines) return string.Join("\n", lines); } }

    // Quits the game and returns everything it printed.
    internal string Quit()
    {
        Send("quit");
        process.StandardInput.Close();
        // The second wait drains the output handler; skipped on a timeout, so a hung host fails instead of blocking.
        if (process.WaitForExit(60000)) process.WaitForExit();
        return Log;
    }

    public void Dispose()
    {
        // Kills the process only if it is still running, so a host already quit is left alone.
        if (!process.HasExited) { process.Kill(); process.WaitForExit(); }
        if (ownsUserData) Directory.Delete(UserData, true);
    }

    // A fresh game for one status.
    internal static Status Once(params string[] commands)
    {
        using var host = new Host();
        var status = host.Status(commands);
        host.Quit();
        return status;
    }
}

/// <summary>
/// A stain's position, size, red channel and surface name.
/// </summary>
internal sealed record Stain(float X, float Y, float Z, float Size, float Red, string Surface);
internal sealed record Voice(string Name, string Clip, float Volume, int Plays);

// One `status` block as the host prints it.
internal sealed class Status
{
    internal float Hp;
    internal bool Alive, BrainDead;
    internal readonly Dictionary<string, string> Joints = new();
    internal readonly Dictionary<string, float> Weights = new();
    internal int Droplets, Particles, Impacts, Announced;
    internal readonly List<Stain> Stains = new();
    internal readonly List<Voice> Voices = new();
    internal float Listener;
    internal string Camera;

    /// <summary>
    /// Invariant culture makes "0.5" parse the same on any machine locale.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    /// <summary>
    /// Matches a "(x, y, z)" triple and captures each number.
    /// </summary>
    const string Vec = @"\(([-\d.]+), ([-\d.]+), ([-\d.]+)\)";

    /// <summary>
    /// Each "npc hp=" line starts a new block, and lines before the first one are skipped. Later
    /// recognised lines fill the current block; for example, "joint forearm motion=Free/Free/Free"
    /// sets Joints["forearm"].
    /// </summary>
    internal static List<Status> Parse(string log)
    {
        var all = new List<Status>();
        foreach (var line in log.Split('\n'))
        {
            Match m;
            if ((m = Regex.Match(line, @"^npc hp=([-\d.]+) alive=(\w+) brainDead=(\w+)")).Success)
                all.Add(new Status { Hp = F(m.Groups[1].Value), Alive = m.Groups[2].Value == "True", BrainDead = m.Groups[3].Value == "True" });
            else if (all.Count == 0) continue;
            var s = all[^1];
            if ((m = Regex.Match(line, @"^joint (\w+) motion=(\S+)")).Success) s.Joints[m.Groups[1].Value] = m.Groups[2].Value;
            else if ((m = Regex.Match(line, @"^muscle (\w+) weight=([-\d.]+)")).Success) s.Weights[m.Groups[1].Value] = F(m.Groups[2].Value);
            else if ((m = Regex.Match(line, @"^droplets=(\d+) particles=(\d+)")).Success) (s.Droplets, s.Particles) = (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
            else if ((m = Regex.Match(line, $@"^stain pos={Vec} size=([\d.]+) color=RGBA\(([\d.]+).* surface=(.+)$")).Success)
                s.Stains.Add(new Stain(F(m.Groups[1].Value), F(m.Groups[2].Value), F(m.Groups[3].Value), F(m.Groups[4].Value), F(m.Groups[5].Value), m.Groups[6].Value));
            else if ((m = Regex.Match(line, @"^voice (.+) clip=(.+?) volume=([\d.]+) playing=\w+ plays=(\d+)")).Success)
                s.Voices.Add(new Voice(m.Groups[1].Value, m.Groups[2].Value, F(m.Groups[3].Value), int.Parse(m.Groups[4].Value)));
            else if ((m = Regex.Match(line, @"^listener volume=([\d.]+)")).Success) s.Listener = F(m.Groups[1].Value);
            else if (line.StartsWith("camera ")) s.Camera = line[7..];
            else if ((m = Regex.Match(line, @"^impacts=(\d+)")).Success) s.Impacts = int.Parse(m.Groups[1].Value);
            else if ((m = Regex.Match(line, @"^announced=(\d+)")).Success) s.Announced = int.Parse(m.Groups[1].Value);
        }
        return all;
    }

    /// <summary>
    /// Returns null when no voice of that name was printed.
    /// </summary>
    internal Voice Voice(string name) => Voices.FirstOrDefault(v => v.Name == name);
}

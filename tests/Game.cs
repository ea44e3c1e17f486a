/*
 * Gives the tests their shared setup. FindRoot locates the repository once. Fresh builds a
 * throwaway GameData under the temp folder with the chosen plug-ins copied in. Run starts
 * Example.dll through dotnet against that folder and returns its log, and Numbers pulls labelled
 * values out of the log. Each Fresh call makes a new GUID folder, so no two runs share settings
 * files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Runs the example, the start of the program, on a fresh copy of the built GameData.</summary>
static class Game
{
    /// <summary>
    /// Set once, when Game is first used. If no ancestor holds the solution file, the type
    /// initializer throws and every test that touches Game fails.
    /// </summary>
    public static readonly string Root = FindRoot();

    static string FindRoot()
    {
        // Walks from the test output folder up to the filesystem root, and the first folder
        // holding VortexLift.slnx wins.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "VortexLift.slnx"))) return d.FullName;
        throw new DirectoryNotFoundException("repository root");
    }

    /// <summary>A GameData folder with the plug-ins and FAR (and no settings yet); each only if asked.</summary>
    public static string Fresh(bool visual = true, bool physics = true, bool far = true)
    {
        string to = Path.Combine(Path.GetTempPath(), "vlc-" + Guid.NewGuid().ToString("N"), "GameData");
        foreach (var mod in new[] { "FerramAerospaceResearch", "VortexLiftCoupling", "WingtipVortex_Tweak" })
        {
            // && binds tighter than ||, so each flag is checked only against its own mod, and a
            // false flag skips that mod.
            if (!visual && mod == "WingtipVortex_Tweak" || !physics && mod == "VortexLiftCoupling" || !far && mod == "FerramAerospaceResearch") continue;
            foreach (var sub in new[] { "Plugins", "Shaders" })
            {
                var from = Path.Combine(Root, "GameData", mod, sub);
                // A mod without one of the subfolders adds nothing for it. PluginData is never
                // copied, so every fresh folder starts without settings.
                if (!Directory.Exists(from)) continue;
                Directory.CreateDirectory(Path.Combine(to, mod, sub));
                foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, mod, sub, Path.GetFileName(f)));
            }
        }
        return to;
    }

    /// <summary>The example's output for these options.</summary>
    public static string Run(string gameData, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        psi.ArgumentList.Add("--gamedata");
        psi.ArgumentList.Add(gameData);
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        // Stderr is read asynchronously while stdout is read to the end, so a full stderr pipe
        // cannot stall the child.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Both streams go into the failure message. Any "[EXC]" line in stdout fails the run even
        // when the exit code is 0.
        Assert.True(p.ExitCode == 0, "example failed: " + err.Result + output);
        Assert.DoesNotContain("[EXC]", output);
        return output;
    }

    /// <summary>
    /// With the default empty file name, the result is the PluginData folder itself.
    /// </summary>
    public static string PluginData(string gameData, string file = "") => Path.Combine(gameData, "VortexLiftCoupling", "PluginData", file);

    /// <summary>The numbers a log label carries, in order: Numbers(log, "dL=").</summary>
    public static double[] Numbers(string output, string label) =>
        Regex.Matches(output, Regex.Escape(label) + @"(-?[0-9.]+)").Select(m => double.Parse(m.Groups[1].Value.TrimEnd('.'), System.Globalization.CultureInfo.InvariantCulture)).ToArray();
}

/*
 * Checks the visual part and its coupling with the physics part, by running the example with all
 * three mods and reading the [VORTEX], [VLC-HB] and [HOST] lines. Default is one shared full run,
 * read by the tests that need no other setup. After, Boxes and Lines slice a log three ways: the
 * part from an event on, one report's vapor boxes, or every line with a given prefix. One test
 * also emits a small WingtipVortex.dll with Reflection.Emit and checks that the upstream component
 * is removed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// <summary>The visual part's jobs and the coupling, each run from the start: the example on a fresh GameData.</summary>
public class VisualTests
{
    /// <summary>
    /// Runs once, lazily, with the default options.
    /// </summary>
    static readonly Lazy<string> Default = new Lazy<string>(() => Game.Run(Game.Fresh()));

    // The lines the host printed from the given frame's report on (reports come every 50 frames).
    static string After(string log, string mark) => log.Substring(log.IndexOf(mark, StringComparison.Ordinal));

    // The vapor boxes drawn in one report line: vessel name and box height, opacity.
    static (string vessel, double height, double opacity)[] Boxes(string line) =>
        Regex.Matches(line, @"([A-Za-z ]+[0-9]?) box [0-9.]+x([0-9.]+)x[0-9.]+ m opacity ([0-9.]+)")
            .Select(m => (m.Groups[1].Value.Trim(' ', ';', ':'), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture))).ToArray();

    /// <summary>
    /// Splits on '\n' only and keeps lines that start with the prefix. A prefix in the middle of a
    /// line is not counted.
    /// </summary>
    static string[] Lines(string log, string prefix) => log.Split('\n').Where(l => l.StartsWith(prefix, StringComparison.Ordinal)).ToArray();

    [Fact]
    public void ShaderLoader_FindsBothShadersAtTheMainMenu_AndWithoutABundleNoVaporIsDrawn()
    {
        string log = Default.Value;
        // The shader must load after the main menu marker and before the flight scene starts.
        int menu = log.IndexOf("[LOG] scene MAINMENU", StringComparison.Ordinal), loaded = log.IndexOf("[VORTEX] wing vapor: shader WingtipVortex/WingVapor loaded", StringComparison.Ordinal);
        Assert.True(menu >= 0 && loaded > menu && loaded < log.IndexOf("[LOG] scene FLIGHT", StringComparison.Ordinal));
        Assert.Contains("[VORTEX] wing vapor: shader WingtipVortex/VaporComposite loaded", log);

        string gd = Game.Fresh();
        // Removing the Shaders folder removes the bundle, so every vapor report must end in
        // "none".
        Directory.Delete(Path.Combine(gd, "WingtipVortex_Tweak", "Shaders"), true);
        string bare = Game.Run(gd, "--frames", "200");
        Assert.Contains("[VORTEX] wing vapor: no shader bundle at", bare);
        Assert.All(Lines(bare, "[HOST] vapor drawn:"), l => Assert.EndsWith("none", l));
    }

    [Fact]
    public void ActiveVessel_IsMeasured_DrawnWithLoad_RemeasuredOnDrift_AndKeepsOneSideAfterALostWing()
    {
        string log = Default.Value;
        Assert.Contains("[VORTEX] wing vapor: raymarch airframe for Vortex Demo: span 7.4 m, root chord 3.0 m", log);
        // When a report has no Vortex Demo box, FirstOrDefault yields a tuple with a null vessel,
        // which the next check rejects.
        var demo = Lines(log, "[HOST] vapor drawn:").Select(l => Boxes(l).FirstOrDefault(b => b.vessel == "Vortex Demo")).ToArray();
        // Reports at t = 2 s (alpha 15) and t = 3 s (alpha 20): the box grows with the load.
        Assert.True(demo[1].vessel != null && demo[2].height > demo[1].height, "box " + demo[1].height + " then " + demo[2].height);
        // The drift message must come after the bend line, and the lost-wing message after the
        // break line.
        Assert.Matches(@"the left wing bends 0\.3 m up.*\n(.*\n)*\[VORTEX\] wing vapor: wings moved 0\.[0-9]+ m off the measured pose", log);
        Assert.Contains("[VORTEX] wing vapor: one wing is gone on Vortex Demo, vapor kept on the - side only", After(log, "the right wing breaks off"));

        // A flight that starts grounded builds its airframe on the ground, with 6 parts, and
        // reuses it unchanged after takeoff.
        string takeoff = Game.Run(Game.Fresh(), "--takeoff", "2", "--frames", "200");
        Assert.Contains("[VORTEX] wing vapor: airframe build", takeoff);
        Assert.Matches(@"airframe build [0-9.]+ ms for Vortex Demo, 6 parts, grounded True", takeoff);
        Assert.Contains("[VORTEX] wing vapor: takeoff reused unchanged airframe for Vortex Demo", takeoff);
    }

    [Fact]
    public void OtherCraft_UpToThreeNearestFlyingAircraft_AndTheNextOneWhenOneLeaves()
    {
        string log = Default.Value;
        // Reports five and ten, names sorted. Between them Wingman 1 leaves and Wingman 4 takes
        // its place.
        var before = Boxes(Lines(log, "[HOST] vapor drawn:")[4]).Select(b => b.vessel).Where(n => n != "Vortex Demo").OrderBy(n => n);
        Assert.Equal(new[] { "Wingman 1", "Wingman 2", "Wingman 3" }, before);
        var after = Boxes(Lines(log, "[HOST] vapor drawn:")[9]).Select(b => b.vessel).Where(n => n != "Vortex Demo").OrderBy(n => n);
        Assert.Equal(new[] { "Wingman 2", "Wingman 3", "Wingman 4" }, after);
        // None of these craft is ever measured, so none gets vapor.
        foreach (var skipped in new[] { "Missile", "Parked", "Slow", "Debris", "Far Wingman" })
            Assert.DoesNotContain("raymarch airframe for " + skipped, log);
    }

    [Fact]
    public void Manager_KeepsControllersForAircraft_DropsOneThatLeaves_AndRemovesUpstreamBehaviours()
    {
        string gd = Game.Fresh();
        // The upstream DLL goes into a WingtipVortex folder, apart from the WingtipVortex_Tweak
        // folder that Fresh copies.
        Upstream(Path.Combine(gd, "WingtipVortex", "Plugins"));
        string log = Game.Run(gd, "--frames", "500");
        // The first listing also has controllers for craft that never get vapor, such as Far
        // Wingman, Parked and Slow. Missile and Debris get none.
        string first = Lines(log, "[HOST] controllers:")[0];
        foreach (var v in new[] { "Vortex Demo", "Wingman 1", "Wingman 4", "Far Wingman", "Parked", "Slow" })
            Assert.Contains("WingtipVortex " + v, first);
        Assert.DoesNotContain("Missile", first);
        Assert.DoesNotContain("Debris", first);
        // By the last listing, Wingman 1's controller is dropped.
        Assert.DoesNotContain("WingtipVortex Wingman 1", Lines(log, "[HOST] controllers:").Last());
        Assert.Contains("[VLC-GATE] upstream WingtipVortex present; visual takeover active (our fork renders)", log);
        Assert.Contains("[VLC-UPSTREAM] upstream WingtipVortex detected; visual takeover active (1 type(s))", log);
        Assert.Contains("[VLC-UPSTREAM] removed 1 upstream WingtipVortex component(s)", log);
        Assert.Contains("[VLC-UPSTREAM] takeover complete; scanning stopped", log);
    }

    // An upstream add-on's assembly: WingtipVortex.dll holding a flight add-on named WingVaporAddon.
    static void Upstream(string dir)
    {
        Directory.CreateDirectory(dir);
        // Takes the core library as its core assembly and defines a public MonoBehaviour type. The
        // type carries KSPAddon with Startup.Flight and false, so the host starts it in flight.
        var asm = new PersistedAssemblyBuilder(new AssemblyName("WingtipVortex"), typeof(object).Assembly);
        var type = asm.DefineDynamicModule("WingtipVortex").DefineType("WingVaporAddon", TypeAttributes.Public | TypeAttributes.Class, typeof(MonoBehaviour));
        type.SetCustomAttribute(new CustomAttributeBuilder(typeof(KSPAddon).GetConstructor(new[] { typeof(KSPAddon.Startup), typeof(bool) }), new object[] { KSPAddon.Startup.Flight, false }));
        type.DefineDefaultConstructor(MethodAttributes.Public);
        type.CreateType();
        // Saving writes the assembly to disk, where the example's loader can find it.
        asm.Save(Path.Combine(dir, "WingtipVortex.dll"));
    }

    [Fact]
    public void CouplingApi_AnswersFromTheLiveVapor()
    {
        string log = Default.Value;
        // The first heartbeat comes at the visual stage, before any instance exists.
        Assert.Contains("[VLC-HB] stage=visual vessel=Vortex Demo probe=inst=0", log);
        Assert.Matches(@"\[VLC-HB\] stage=ok .*probe=inst=1 primary=True vmatch=True built=True owners=4 alive=4 polys=4 driver=True state=True rope=1 gate=1\.00 wings=2", log);
        // The left strake's anchor has a negative z and the right one's a positive z, and each
        // rope gate is fully open.
        Assert.Matches(@"\[VLC\] side=-1 gate=1\.00 .*part=strake anchor=\(-[0-9.]+,[0-9.]+,-0\.[0-9]+\) len=[1-9]", log);
        Assert.Matches(@"\[VLC\] side=1 gate=1\.00 .*part=strake anchor=\(-[0-9.]+,[0-9.]+,0\.[0-9]+\)", log);
        // After the right wing is lost the API reports the one side left.
        Assert.Matches(@"stage=ok .*owners=3 alive=3 polys=3 .*wings=1", After(log, "the right wing breaks off"));
    }

    [Fact]
    public void RopeSync_DrivesThePrimaryVaporsOpacity()
    {
        // With no strake the physics part holds the vortex weight, and so the vapor scale, at 0.
        string coupled = Default.Value, noStrake = Game.Run(Game.Fresh(), "--strake", "0", "--frames", "250");
        Assert.Contains(Boxes(Lines(coupled, "[HOST] vapor drawn:")[3]), b => b.vessel == "Vortex Demo" && b.opacity > 0.3);
        // With no strake, report three has no Demo box, yet Wingman 1 is still drawn, so only the
        // primary vapor is held at zero.
        var held = Boxes(Lines(noStrake, "[HOST] vapor drawn:")[2]);
        Assert.DoesNotContain(held, b => b.vessel == "Vortex Demo");
        Assert.Contains(held, b => b.vessel == "Wingman 1");
        // With the visual part present, the gain-only fallback must never be entered.
        Assert.DoesNotContain("gain-only mode", coupled);
    }
}

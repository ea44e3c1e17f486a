/*
 * Checks the physics part by running the example without the visual mod and asserting on its
 * tagged log lines. Tests that need only the default flight read the shared Alone run, which runs
 * at most once per test process. Tests that write settings files or pass --frames, --angle or
 * --strake get their own Fresh folder. Window cuts one GUI dump out of a log for the gain window
 * test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>The physics part's jobs, each run from the start: the example on a fresh GameData.</summary>
public class PhysicsTests
{
    // One flight with the physics part alone, default options, read by the tests that need no other set-up.
    static readonly Lazy<string> Alone = new Lazy<string>(() => Game.Run(Game.Fresh(visual: false)));

    /// <summary>
    /// Captures the block of consecutive [GUI] lines that follows the "[HOST] window at frame N:"
    /// header. If that frame printed no window, the test fails.
    /// </summary>
    static string Window(string output, int frame)
    {
        var m = Regex.Match(output, @"\[HOST\] window at frame " + frame + @":\n((?:\[GUI\].*\n)+)");
        Assert.True(m.Success, "no window print at frame " + frame);
        return m.Groups[1].Value;
    }

    [Fact]
    public void StartUp_FindsFar_PatchesStall_AndWithoutVisualRunsGainOnlyWithLift()
    {
        string log = Alone.Value;
        Assert.Contains("[VLC-GATE] FAR present", log);
        Assert.Contains("[VLC] breakdown table missing, using defaults", log);
        Assert.Contains("[VLC-STALL] patched FARWingAerodynamicModel.CalculateAoAmax", log);
        Assert.Contains("[VLC-GATE] visual not available; gain-only mode (no rope sync)", log);
        // Passes if at least one dL value in the flight is positive.
        Assert.Contains(Game.Numbers(log, "dL="), dL => dL > 0);

        // Without FAR the gain is off, so no dL= value may appear anywhere in the log.
        string noFar = Game.Run(Game.Fresh(visual: false, far: false), "--frames", "300");
        Assert.Contains("[VLC-GATE] FAR not found; gain disabled until FAR is installed", noFar);
        Assert.Contains("[VLC-STALL] FAR wing type not found; stall AoA patch not applied", noFar);
        Assert.DoesNotContain("dL=", noFar);
    }

    [Fact]
    public void BreakdownTable_IsReadSortedAndInterpolated()
    {
        string gd = Game.Fresh(visual: false);
        Directory.CreateDirectory(Game.PluginData(gd));
        // The rows are unsorted, one is not a number and one has an extra column. "3 points" shows
        // the comment and the bad row are dropped and the extra column is tolerated. The value at
        // 15 comes out right only if the rows are ordered by alpha.
        File.WriteAllText(Game.PluginData(gd, "vortex_breakdown.csv"), "# alpha, gain\n30, 1.0\n10, 0.0\nnot a number, 2\n20, 0.5, extra\n");
        string log = Game.Run(gd, "--frames", "300", "--angle", "15");
        Assert.Contains("[VLC] breakdown table loaded: 3 points", log);
        // 15 deg lies halfway between 10 (0.0) and 20 (0.5).
        Assert.Contains("T=0.25 ", log);

        // A single row is rejected as too short. The message appears at load, so two frames are
        // enough.
        File.WriteAllText(Game.PluginData(gd, "vortex_breakdown.csv"), "20, 0.5\n");
        Assert.Contains("[VLC] breakdown table too short, using defaults", Game.Run(gd, "--frames", "2"));
    }

    [Fact]
    public void VortexLift_AddsLiftAndInducedDrag_ToTheReferenceWing()
    {
        string log = Alone.Value;
        Assert.Contains("[VLC-REF] take=wingConnector#1001", log);
        // Takes dL and dD from the first apply line at alpha 20, where the reference part is
        // unchanged.
        var apply = Regex.Match(log, @"\[VLC-APPLY\] q=.* a=20\.0 .*sw=same dL=([0-9.]+)kN dD=([0-9.]+)kN");
        Assert.True(apply.Success);
        // The host sees exactly that lift and drag added to the reference wing's part.
        var host = Regex.Matches(log, @"alpha=20\.0 .*extra force on wingConnector#1001 lift ([0-9.]+) kN drag ([0-9.]+) kN").First();
        // A precision of 1 compares both values after rounding to one decimal place.
        Assert.Equal(double.Parse(apply.Groups[1].Value), double.Parse(host.Groups[1].Value), 1);
        Assert.Equal(double.Parse(apply.Groups[2].Value), double.Parse(host.Groups[2].Value), 1);
        // The twisted reference wing lifts about 10% less than the other one: under the 25% margin it holds.
        Assert.Matches(@"twists 2 deg nose down\n(.*\n)*\[VLC-APPLY\] .*ref=wingConnector#1001 .*best=wingConnector#1003 .*sw=hold", log);
        // No switch message appears anywhere in the flight, so wingConnector#1001 stays the
        // reference throughout.
        Assert.DoesNotContain("[VLC-SWITCH]", log);
    }

    [Fact]
    public void Vortex_StartsAtTheThreshold_AndStopsTwoDegreesLower()
    {
        string gd = Game.Fresh(visual: false);
        Directory.CreateDirectory(Game.PluginData(gd));
        // Only the threshold key is written, so every other setting keeps its default.
        File.WriteAllText(Game.PluginData(gd, "GainSettings.cfg"), "vortexThresholdAoA = 10\n");
        string log = Game.Run(gd, "--frames", "300");
        // Single() requires exactly one start. The start must fall within 0.3 deg above 10, and
        // the last stop between 7.7 and 8.0, so the stop sits about two degrees below the start.
        Assert.InRange(Game.Numbers(log, "[VLC-FAIL] reason=building a=").Single(), 10.0, 10.3);
        Assert.InRange(Game.Numbers(log, "[VLC-FAIL] reason=below a=").Last(), 7.7, 8.0);
    }

    [Fact]
    public void NoVortex_WithoutStrakes_OrBelowTheThreshold()
    {
        // Strake length 0 makes the vortex fail with L=0. The (?!none) lookahead still allows
        // "extra force on none" lines but no part name.
        string noStrake = Game.Run(Game.Fresh(visual: false), "--frames", "300", "--strake", "0");
        Assert.Contains("[VLC-FAIL] reason=L=0", noStrake);
        Assert.DoesNotContain("reason=ok", noStrake);
        Assert.Matches(@"\[VLC-APPLY\] skip=fail .* a=20\.0", noStrake);
        Assert.DoesNotMatch("extra force on (?!none)", noStrake);

        // At 1.5 deg the vortex never forms, so no extra force is applied.
        string low = Game.Run(Game.Fresh(visual: false), "--frames", "300", "--angle", "1.5");
        Assert.Contains("[VLC-FAIL] reason=below a=1.5", low);
        Assert.DoesNotContain("reason=ok", low);
        Assert.DoesNotMatch("extra force on (?!none)", low);
    }

    [Fact]
    public void StallPatch_RaisesTheStallAngle_AndKeepsLiftPastTheStockStall()
    {
        string patched = Alone.Value;
        // Worked case: at g=1.00 the +5 deg gain added to the stock 18 deg stall.
        Assert.Matches(@"\[VLC-STALL\] alpha=20\.0 g=1\.00 gain=\+5\.0deg stock=18\.0 setting=\+5\.0", patched);
        // Without strakes the patch stands aside, and at 20 deg the wings are past their 18 deg stall.
        string stock = Game.Run(Game.Fresh(visual: false), "--frames", "300", "--strake", "0");
        var withPatch = Regex.Match(patched, @"alpha=20\.0 .* FAR lift ([0-9.]+) kN stall ([0-9.]+) deg");
        var without = Regex.Match(stock, @"alpha=20\.0 .* FAR lift ([0-9.]+) kN stall ([0-9.]+) deg");
        // 18 + 5 = 23 deg with the patch, against the stock 18 when strakes are absent.
        Assert.Equal("23.0", withPatch.Groups[2].Value);
        Assert.Equal("18.0", without.Groups[2].Value);
        // Past its stall, the unpatched wing must lift less than 90% of the patched one.
        Assert.True(double.Parse(without.Groups[1].Value) < 0.9 * double.Parse(withPatch.Groups[1].Value));
    }

    [Fact]
    public void Settings_LegacyImportedOnce_SavedPerVessel_AndReadBackByTheNextRun()
    {
        string gd = Game.Fresh(visual: false);
        Directory.CreateDirectory(Game.PluginData(gd));
        // The legacy file supplies K=0.8 and L=3, which is what the first run's saved line shows.
        File.WriteAllText(Game.PluginData(gd, "settings.cfg"), "liftCouplingCoefficient = 0.8\nstrakeLength = 3\n");
        string first = Game.Run(gd, "--frames", "90", "--strake", "6");
        Assert.Contains("[VLC-GAIN] imported gain defaults from legacy settings.cfg", first);
        Assert.Contains("[VLC-GAIN] saved vessel=Vortex Demo K=0.8 CAP=5 L=3 thr=2", first);
        // The second run must not import again, and must read back K=0.8 with L=6 from the vessel
        // snapshot.
        string second = Game.Run(gd, "--frames", "2", "--strake", "-");
        Assert.DoesNotContain("imported", second);
        Assert.Contains("[VLC-GAIN] snapshot loaded vessel=Vortex Demo K=0.8 CAP=5 L=6 thr=2", second);
        // The shared GainSettings.cfg still holds 0.6 for the coefficient, while the vessel
        // carries 0.8.
        Assert.Contains("liftCouplingCoefficient = 0.6", File.ReadAllText(Game.PluginData(gd, "GainSettings.cfg")));
    }

    [Fact]
    public void Settings_AFileLackingAKeyIsRewritten_AndEditsAreSavedOnGameSaveAndOnLeaving()
    {
        string gd = Game.Fresh(visual: false);
        Directory.CreateDirectory(Game.PluginData(gd, "LiftCoefficients"));
        // This vessel file has no threshold or stall keys. The first save writes it back with the
        // defaults CAP=5 and thr=2 filled in.
        File.WriteAllText(Game.PluginData(gd, "LiftCoefficients/Vortex Demo.txt"), "coefficient = 0.7\nstrakeLength = 2\n");
        string log = Game.Run(gd, "--frames", "24");
        Assert.Contains("[VLC-GAIN] saved vessel=Vortex Demo K=0.7 CAP=5 L=2 thr=2", log);
        // The strake typed at frame 20 is still waiting out its delay when the flight scene ends.
        Assert.Matches(@"\[VLC-GAIN\] saved vessel=Vortex Demo K=0.5 CAP=5 L=4 thr=2\n\[VLC\] addon destroyed, scene=FLIGHT", log);

        // 140 frames reach the host's game save at frame 135. The file print that follows must
        // already hold the threshold key.
        string saved = Game.Run(Game.Fresh(visual: false), "--frames", "140");
        Assert.Matches(@"\[HOST\] game saves\n\[HOST\] frame 135: VortexLiftCoupling/PluginData/GainSettings.cfg now holds: .*vortexThresholdAoA = 2.5", saved);
    }

    [Fact]
    public void GainWindow_ButtonAltG_Fields_Defaults_Close_DelayedSave_AndHiddenUi()
    {
        string log = Game.Run(Game.Fresh(visual: false), "--frames", "150");
        // Frame 0 draws nothing, and frame 5 shows the open window with all four sections.
        Assert.Contains("(nothing drawn)", Window(log, 0));
        string open = Window(log, 5);
        foreach (var section in new[] { "Vortex lift coefficient", "Critical AoA gain", "Vortex threshold AoA", "Strake length L" })
            Assert.Contains("[GUI] " + section + "\n", open);
        // Fields are numbered in draw order: 0 and 1 hold the coefficients, 6 and 7 the strake
        // lengths.
        Assert.Contains("[GUI] This craft [0: 0.5] ×\n[GUI] Default [1: 0.5] ×", open);
        Assert.Contains("[GUI] This craft [6: 0] m\n[GUI] Default [7: 0] m", open);
        Assert.Contains("[0: abc]", Window(log, 10));
        // 'abc' in the default coefficient changed nothing: Defaults still applies 0.5.
        Assert.Contains("[1: abc]", Window(log, 10));
        // Applying the defaults replaced the craft's "abc" with 0.5, which frame 16 shows.
        Assert.Contains("[VLC-GAIN] applied defaults to vessel=Vortex Demo K=0.5 CAP=5 L=0 thr=2", log);
        Assert.Contains("[0: 0.5]", Window(log, 16));
        // The strake typed at frame 20 is saved one second later, not before.
        Assert.Contains("[VLC-GAIN] saved vessel=Vortex Demo K=0.5 CAP=5 L=4 thr=2", log);
        Assert.Contains("[HOST] frame 71: VortexLiftCoupling/PluginData/LiftCoefficients/Vortex Demo.txt now holds: name = Vortex Demo coefficient = 0.5 stallAoAIncrease = 5 strakeLength = 4", log);
        // [2-6][0-9] covers frames 20 to 69, so no file print in that span may already hold the
        // new strake.
        Assert.DoesNotMatch(@"frame [2-6][0-9]: .*strakeLength = 4", log);
        // Frames 100 and 120 draw nothing and frame 110 draws the window. Frame 125 shows the
        // default threshold in field 5.
        Assert.Contains("(nothing drawn)", Window(log, 100));
        Assert.Contains("Vortex Gain", Window(log, 110));
        Assert.Contains("(nothing drawn)", Window(log, 120));
        Assert.Contains("[GUI] Default [5: 2] °", Window(log, 125));
        Assert.Contains("(nothing drawn)", Window(log, 141));
    }
}

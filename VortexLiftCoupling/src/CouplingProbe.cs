/*
 * Adds extra lift and matching induced drag to the active vessel in flight, sized from the lift
 * FAR computes for one reference wing and scaled by a vortex state machine and an angle-of-attack
 * breakdown table. Start clears the static caches, checks the environment once, loads the table,
 * binds the visual plugin's API by reflection and tries to patch FAR's CalculateAoAmax. Each
 * FixedUpdate then gates on FAR, the active vessel and the visual API, reads both wingtip ropes
 * for logging, and calls ApplyVortexLift. ApplyVortexLift picks the reference wing, advances the
 * vortex age and weight, drives the vapor density, and applies the forces. All reflection handles
 * and lifecycle state are static fields shared across calls and addon instances, and the FAR field
 * handles are rebound whenever a different module type is seen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VortexLiftCoupling
{
    /// <summary>
    /// KSP creates this behaviour at startup. Because almost all of its state is static, Start
    /// resets those fields rather than relying on fresh instance values.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, false)]
    public class CouplingProbe : MonoBehaviour
    {
        /// <summary>
        /// Seconds of Time.time between diagnostic log bursts. All logs in one physics step share
        /// the single logNow decision taken in FixedUpdate.
        /// </summary>
        private const float LogInterval = 3f;
        private float nextLog = 0f;
        private const bool VortexFailureEnabled = true;
        /// <summary>
        /// Surface speed in m/s below which the vortex counts as failed and its weight fades out,
        /// whatever the angle of attack.
        /// </summary>
        private const float VortexFailureMinSpeed = 20f;

        /// <summary>
        /// A null vessel gives 0, and ApplyVortexLift treats a strake length of 0.001 or less as
        /// the "L=0" failure that zeroes the vortex state.
        /// </summary>
        internal static float GetStrakeLength(Vessel v)
        {
            if (v == null) return 0f;
            return GainSettings.StrakeLengthFor(v);
        }

        /// <summary>
        /// Threshold in degrees that the reference wing's absolute AoA must reach before the vortex
        /// becomes active.
        /// </summary>
        internal static float GetVortexThreshold(Vessel v)
        {
            if (v == null) return 0f;
            return GainSettings.VortexThresholdFor(v);
        }

        /// <summary>
        /// Per-vessel stall AoA increase from GainSettings, or 0 for a null vessel.
        /// </summary>
        internal static float GetStallAoAIncrease(Vessel v)
        {
            if (v == null) return 0f;
            return GainSettings.StallAoAIncreaseFor(v);
        }
        /// <summary>
        /// Distance in metres along the root part's forward axis from the lift focus to where the
        /// extra lift is applied.
        /// </summary>
        private const float FixedOffsetM = 2f;
        /// <summary>
        /// Ceiling on the extra lift fraction: extraC = MaxC * breakdown gain * vortex weight. For
        /// example, gain 0.7 at full weight gives 0.85 * 0.7 = 0.595.
        /// </summary>
        private const float MaxC = 0.85f;
        /// <summary>
        /// Relative lift margin a competing wing needs to take over as reference. With Lref = 10
        /// kN, another wing must exceed 12.5 kN.
        /// </summary>
        private const double SwitchFrac = 0.25;
        /// <summary>
        /// Minimum perpendicular lift for a wing to become the reference, and for the reference to
        /// receive any force.
        /// </summary>
        private const float MinLiftKN = 0.01f;
        /// <summary>
        /// The reference wing persists across physics steps, so switching between wings needs the
        /// SwitchFrac margin instead of happening every frame.
        /// </summary>
        private static Part refWing = null;
        /// <summary>
        /// True when the previous step ended with a reference wing, so that losing it is logged
        /// once.
        /// </summary>
        private static bool refWasSet = false;
        /// <summary>
        /// A FAR minimum-torque point farther than this from the CoM is rejected, and the
        /// lift-weighted aerodynamic center is used instead.
        /// </summary>
        private const float FocusMaxDistM = 250f;
        /// <summary>
        /// Vortex age, counted in strake lengths travelled, that must be reached before the vortex
        /// counts as built.
        /// </summary>
        private const float VortexBuildTau = 1f;
        /// <summary>
        /// The vortex deactivates only when AoA falls to the threshold minus this margin. With a 15
        /// deg threshold it switches on at 15 and off at 13.
        /// </summary>
        private const float VortexThresholdHysteresisDeg = 2f;
        /// <summary>
        /// Ramp durations: each step moves the weight by fixedDeltaTime / ramp, so a full 0→1 rise
        /// takes 0.4 s and a 1→0 fall takes 1 s.
        /// </summary>
        private const float VortexRampInS = 0.4f;
        private const float VortexRampOutS = 1f;
        /// <summary>
        /// A visual API reporting a lower version, or -1 when none could be read, leaves the addon
        /// in gain-only mode with no rope reads.
        /// </summary>
        private const int RequiredApiVersion = 2;
        /// <summary>
        /// Breakdown table arrays, angle in degrees and gain. LoadBreakdownTable sorts them by
        /// angle, and BreakdownGain relies on that order.
        /// </summary>
        private static float[] bdX = null;
        private static float[] bdY = null;

        // vapor density hook, reflected from the visual plugin.
        private static MethodInfo mSetVaporScale = null;

        // stall hierarchy: real FAR CalculateAoAmax patch
        private static bool stallPatchApplied = false;
        /// <summary>
        /// One-shot warning flag, so the 30 s patch retries do not repeat the same log line.
        /// </summary>
        private static bool stallTypeWarned = false;
        /// <summary>
        /// Time.time before which TryApplyStallPatch does nothing.
        /// </summary>
        private static float nextStallPatchTry = 0f;
        /// <summary>
        /// Harmony instance that owns the postfix on CalculateAoAmax.
        /// </summary>
        private static HarmonyLib.Harmony stallHarmony = null;

        // last-fail reason log: only logs on change, so no spam.
        private static string lastFailureReason = null;

        // ---- environment gate ----
        private static bool envChecked = false;
        /// <summary>
        /// Set once by CheckEnvironment. When false, FixedUpdate returns before any gate or force
        /// work.
        /// </summary>
        private static bool farPresent;
        /// <summary>
        /// Ensures the gain-only notice is logged once per Start.
        /// </summary>
        private static bool gainOnlyWarned;
        /// <summary>
        /// Time.time of the next FindApi retry while the visual API is unbound.
        /// </summary>
        private static float nextApiTry;
        /// <summary>
        /// Vessel name last passed to GainSettings.EnsureVessel. A name change triggers a new
        /// ensure.
        /// </summary>
        private static string lastSnapshotVessel;

        // ---- vortex lifecycle state ----
        private static bool vortexActive;
        /// <summary>
        /// False until the first ApplyVortexLift seeds vortexActive from the current AoA, so a
        /// vessel already above the threshold starts active.
        /// </summary>
        private static bool stateInitialized;
        /// <summary>
        /// Strake lengths travelled since the vortex last became active.
        /// </summary>
        private static float vortexAge;
        /// <summary>
        /// Smoothed 0..1 vortex strength. It scales the extra lift and is sent as the vapor
        /// density.
        /// </summary>
        private static float vortexWeight;

        // ---- visual plugin API (reflection) ----
        private static Type apiType;
        /// <summary>
        /// Static API members and RopeInfo fields. FixedUpdate clears all of them together when a
        /// TryGetRope call throws, which forces a rebind.
        /// </summary>
        private static MethodInfo tryGetRope;
        private static MethodInfo apiIsReady;
        private static MethodInfo apiProbe;
        private static Type ropeInfoType;
        private static FieldInfo fiPart;
        private static FieldInfo fiCandidates;
        private static FieldInfo fiGate;
        private static FieldInfo fiAnchor;
        private static FieldInfo fiLength;
        private static FieldInfo fiRadius;
        private static FieldInfo fiDeficit;

        // ---- FAR wing module (reflection) ----
        private static Type farType;
        /// <summary>
        /// Handles into one FAR module type. BindFar replaces all of them when a different type is
        /// seen, so each use is preceded by BindFar on the module being read.
        /// </summary>
        private static FieldInfo fb;
        private static FieldInfo fMac;
        private static FieldInfo fSweep;
        private static FieldInfo fTaper;
        private static FieldInfo fE;
        private static FieldInfo fLift;
        private static FieldInfo fWorld;
        private static FieldInfo fStallField;
        private static MethodInfo mAoA;
        private static MethodInfo mStall;
        private static MethodInfo mAC;

        // ---- FAR flight GUI (reflection) ----
        private static Type flightGuiType;
        /// <summary>
        /// Handles for reaching FAR's per-vessel aerodynamic center query through its flight GUI.
        /// </summary>
        private static Type physicsCalcsType;
        private static FieldInfo fgVesselDict;
        private static FieldInfo fgPhysicsCalcs;
        private static FieldInfo pcAeroForces;
        private static FieldInfo fqForce;
        private static FieldInfo fqAmount;
        private static MethodInfo mMinTorquePos;
        private static bool guiBindTried;

        /// <summary>
        /// Master switch read by ApplyVortexLift and EarlyGate. When false, both return early.
        /// </summary>
        private static readonly bool Enable = true;
        /// <summary>
        /// -1 means no readable ApiVersion, which fails the RequiredApiVersion check.
        /// </summary>
        private static int apiVersion = -1;
        /// <summary>
        /// Default breakdown table: angles 0 to 60 deg in 5 deg steps.
        /// </summary>
        private static readonly float[] DefaultBdX = new float[] { 0f, 5f, 10f, 15f, 20f, 25f, 30f, 35f, 40f, 45f, 50f, 55f, 60f };
        private static readonly float[] DefaultBdY = new float[] { 0f, 0.045f, 0.139f, 0.219f, 0.286f, 0.421f, 0.563f, 0.7f, 0.822f, 0.919f, 0.98f, 1f, 0.974f };

        /// <summary>One-time environment report. Core gain requires FAR; other mods are advisory.</summary>
        private static void CheckEnvironment()
        {
            // envChecked is static, so the report runs once per process even though Start runs on
            // every instance.
            if (envChecked) return;
            envChecked = true;
            try
            {
                // FAR is detected by its wing module type name. The result alone decides whether
                // FixedUpdate does anything.
                farPresent = AccessTools.TypeByName("ferram4.FARWingAerodynamicModel") != null;
                UnityEngine.Debug.Log(farPresent
                    ? "[VLC-GATE] FAR present"
                    : "[VLC-GATE] FAR not found; gain disabled until FAR is installed");
            }
            catch { farPresent = false; }

            try
            {
                // A leftover folder is only reported, never removed.
                string legacy = KSPUtil.ApplicationRootPath + "GameData/WingtipVortex_Tweak_lift";
                if (Directory.Exists(legacy))
                    UnityEngine.Debug.Log("[VLC-GATE] legacy folder present: " + legacy
                        + " (remove it to avoid duplicate plugins)");
            }
            catch { }

            try
            {
                // Counts loaded assemblies by simple name. self counts copies of this plugin, so
                // more than one means duplicates are loaded.
                int self = 0;
                bool hasVisual = false, hasUpstream = false, hasOldVisual = false;
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string n = a.GetName().Name;
                    if (n == "VortexLiftCoupling") self++;
                    else if (n == "WingtipVortex_Tweak") hasVisual = true;
                    else if (n == "WingtipVortex_zh") hasOldVisual = true;
                    else if (n == "WingtipVortex") hasUpstream = true;
                }
                // The checks below only write advisory log lines and change no state.
                if (hasOldVisual)
                    UnityEngine.Debug.Log("[VLC-GATE] old visual assembly WingtipVortex_zh present; "
                        + "remove Plugins/WingtipVortex_zh.dll (duplicate visual plugins)");
                if (hasVisual && hasUpstream)
                    UnityEngine.Debug.Log("[VLC-GATE] upstream WingtipVortex present; "
                        + "visual takeover active (our fork renders)");
                else if (!hasVisual && hasUpstream)
                    UnityEngine.Debug.Log("[VLC-GATE] upstream WingtipVortex present; rope effects are upstream's");
                if (self > 1)
                    UnityEngine.Debug.Log("[VLC-GATE] multiple VortexLiftCoupling assemblies loaded (" + self
                        + "); remove duplicates");
            }
            catch { }
        }

        /// <summary>
        /// Statics survive the previous instance, so every cached handle and lifecycle value is
        /// cleared before rebinding. farPresent and envChecked are kept, because CheckEnvironment
        /// runs once per process.
        /// </summary>
        private void Start()
        {
            // statics outlive the addon instance; reset them on each start
            apiType = null; tryGetRope = null; apiIsReady = null; apiProbe = null;
            ropeInfoType = null; fiDeficit = null; fiRadius = null; fiLength = null;
            fiAnchor = null; fiGate = null; fiCandidates = null; fiPart = null;
            nextLog = 0f;
            refWing = null;
            refWasSet = false;
            guiBindTried = false;
            vortexActive = false; vortexAge = 0f; vortexWeight = 0f; stateInitialized = false;
            mSetVaporScale = null; lastFailureReason = null;
            apiVersion = -1; gainOnlyWarned = false; nextApiTry = 0f;
            lastSnapshotVessel = null;
            // Paired with the Remove in OnDestroy so that handlers do not accumulate across
            // instances.
            GameEvents.onGameStateSave.Add(OnGameStateSave);
            UnityEngine.Debug.Log("[VLC] addon start, scene=" + HighLogic.LoadedScene);
            // Later calls in the same process return immediately.
            CheckEnvironment();
            UnityEngine.Debug.Log("[VLC-FAIL] vortex failure enabled (L=0 or low speed)");
            // Order matters: the table and API bind happen here, and the stall patch is retried
            // later from FixedUpdate if this first attempt fails.
            LoadBreakdownTable();
            FindApi();
            TryApplyStallPatch();
        }

        /// <summary>
        /// Cleanup runs in separate try blocks, so a failure in one step does not skip the others.
        /// </summary>
        private void OnDestroy()
        {
            // restore vanilla vapor density on the active vessel
            try {
                Vessel av = FlightGlobals.ActiveVessel;
                // Restores the vapor density to 1 on the active vessel, since this addon may have
                // left it at any weight.
                if (av != null && mSetVaporScale != null)
                    mSetVaporScale.Invoke(null, new object[] { av, 1.0f });
            } catch { }
            try { GameEvents.onGameStateSave.Remove(OnGameStateSave); } catch { }
            // Persists the current vessel's gain settings when the addon goes away.
            try { GainSettings.SaveVessel(); } catch { }
            UnityEngine.Debug.Log("[VLC] addon destroyed, scene=" + HighLogic.LoadedScene);
        }

        /// <summary>
        /// Game saves store the per-vessel settings, and write the global settings only when
        /// GainSettings reports them changed.
        /// </summary>
        private void OnGameStateSave(ConfigNode node)
        {
            try { GainSettings.SaveVessel(); } catch { }
            try { if (GainSettings.Dirty) GainSettings.Save(); } catch { }
        }

        /// <summary>
        /// Loads the breakdown table (AoA deg, gain) from PluginData/vortex_breakdown.csv next to the plugin folder.
        /// Lines starting with '#' are skipped; points are sorted by angle. Defaults are used when missing or invalid.
        /// </summary>
        private static void LoadBreakdownTable()
        {
            // Defaults are assigned first, so every early return or failure below leaves a usable
            // table.
            bdX = DefaultBdX;
            bdY = DefaultBdY;
            // Fallback path under the game root, used when the assembly location cannot be
            // resolved.
            string path = KSPUtil.ApplicationRootPath + "GameData/VortexLiftCoupling/PluginData/vortex_breakdown.csv";
            try
            {
                // The CSV is looked up one folder above the plugin's own. For example, an assembly
                // in .../VortexLiftCoupling/Plugins resolves to
                // .../VortexLiftCoupling/PluginData/vortex_breakdown.csv.
                string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string modDir = pluginDir != null ? Path.GetDirectoryName(pluginDir) : null;
                if (modDir != null)
                    path = Path.Combine(Path.Combine(modDir, "PluginData"), "vortex_breakdown.csv");
            }
            catch { }
            try
            {
                if (!File.Exists(path))
                {
                    UnityEngine.Debug.Log("[VLC] breakdown table missing, using defaults: " + path);
                    return;
                }
                List<float> xs = new List<float>();
                List<float> ys = new List<float>();
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    // Blank lines and lines starting with '#' are skipped.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    string[] cols = line.Split(',');
                    float x, y;
                    // A row needs at least two columns, both parsed with the invariant culture so
                    // a decimal point works in any locale. Extra columns are ignored, and
                    // unparsable rows are dropped silently.
                    if (cols.Length >= 2
                        && float.TryParse(cols[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        && float.TryParse(cols[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                    {
                        xs.Add(x);
                        ys.Add(y);
                    }
                }
                // With fewer than two valid points no interpolation is possible, so the defaults
                // stay.
                if (xs.Count < 2)
                {
                    UnityEngine.Debug.Log("[VLC] breakdown table too short, using defaults");
                    return;
                }
                // Sorting indices instead of the values keeps each angle paired with its gain.
                // Duplicate angles are kept in arbitrary relative order.
                List<int> order = new List<int>();
                for (int i = 0; i < xs.Count; i++) order.Add(i);
                order.Sort((a, b) => xs[a].CompareTo(xs[b]));
                bdX = new float[xs.Count];
                bdY = new float[ys.Count];
                for (int i = 0; i < order.Count; i++)
                {
                    bdX[i] = xs[order[i]];
                    bdY[i] = ys[order[i]];
                }
                UnityEngine.Debug.Log(string.Format("[VLC] breakdown table loaded: {0} points from {1}", bdX.Length, path));
            }
            catch (Exception e)
            {
                // Any exception, including one after the arrays were replaced, restores both
                // default arrays together.
                UnityEngine.Debug.Log("[VLC] breakdown table invalid, using defaults: " + e.Message);
                bdX = DefaultBdX;
                bdY = DefaultBdY;
            }
        }

        /// <summary>
        /// Default table ends at 60 deg with a gain of 0.974. Values beyond the last tabulated angle clamp to
        /// the last value instead of extrapolating. Untabulated angles interpolate linearly.
        /// </summary>
        private static double BreakdownGain(double alphaDeg)
        {
            // With no usable table the gain is the neutral 1.0.
            if (bdX == null || bdY == null || bdX.Length < 2) return 1.0;
            // Angles at or below the first point clamp to the first gain, and angles past the last
            // point clamp to the last gain.
            if (alphaDeg <= bdX[0]) return bdY[0];
            int n = bdX.Length;
            if (alphaDeg >= bdX[n - 1]) return bdY[n - 1];
            // Linear scan for the first point at or above the angle. With the defaults, 12.5 deg
            // stops at 15, t = (12.5 - 10) / 5 = 0.5, and the gain is 0.139 + 0.080 * 0.5 = 0.179.
            for (int i = 1; i < n; i++)
            {
                if (alphaDeg <= bdX[i])
                {
                    // The 1e-6 floor keeps a repeated angle from dividing by zero.
                    double t = (alphaDeg - bdX[i - 1]) / Math.Max(bdX[i] - bdX[i - 1], 1e-6);
                    return bdY[i - 1] + (bdY[i] - bdY[i - 1]) * t;
                }
            }
            // Reached only if the scan finds no bracketing point, for example when the angle is
            // NaN.
            return bdY[n - 1];
        }

        /// <summary>Pick up the vortex API together with its RopeInfo layout.</summary>
        private void FindApi()
        {
            // Already bound. FixedUpdate sets apiType back to null to force a rebind.
            if (apiType != null) return;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The API type is looked up by full name in every loaded assembly, and the first
                // match wins.
                Type t = asm.GetType("BrireRa.VortexCouplingApi", false);
                if (t == null) continue;
                apiType = t;
                tryGetRope = t.GetMethod("TryGetRope", BindingFlags.Public | BindingFlags.Static);
                apiIsReady = t.GetMethod("IsReady", BindingFlags.Public | BindingFlags.Static);
                apiProbe = t.GetMethod("Probe", BindingFlags.Public | BindingFlags.Static);
                mSetVaporScale = t.GetMethod("SetVaporScale", BindingFlags.Public | BindingFlags.Static);
                // Each RopeInfo field may be missing independently, and every reader in
                // FixedUpdate checks its handle for null.
                ropeInfoType = t.GetNestedType("RopeInfo");
                if (ropeInfoType != null)
                {
                    fiPart = ropeInfoType.GetField("Part");
                    fiCandidates = ropeInfoType.GetField("Candidates");
                    fiGate = ropeInfoType.GetField("Gate");
                    fiAnchor = ropeInfoType.GetField("LocalAnchor");
                    fiLength = ropeInfoType.GetField("LengthM");
                    fiRadius = ropeInfoType.GetField("RadiusM");
                    fiDeficit = ropeInfoType.GetField("Deficit");
                }
                try
                {
                    // A missing or non-int ApiVersion leaves the version at -1, which keeps the
                    // addon in gain-only mode.
                    FieldInfo fv = t.GetField("ApiVersion", BindingFlags.Public | BindingFlags.Static);
                    if (fv != null) { var val = fv.GetValue(null); apiVersion = val is int ? (int)val : -1; }
                }
                catch { apiVersion = -1; }
                break;
            }
        }

        /// <summary>
        /// Called from Start and from every FixedUpdate. After a failure the next attempt waits 30
        /// s, and after success it never runs again in this process.
        /// </summary>
        private static void TryApplyStallPatch()
        {
            if (stallPatchApplied || Time.time < nextStallPatchTry) return;
            // The next retry time is set before any check, so a missing FAR also waits 30 s
            // between lookups.
            nextStallPatchTry = Time.time + 30f;
            Type farWing = AccessTools.TypeByName("ferram4.FARWingAerodynamicModel");
            if (farWing == null)
            {
                if (!stallTypeWarned)
                {
                    UnityEngine.Debug.Log("[VLC-STALL] FAR wing type not found; stall AoA patch not applied");
                    stallTypeWarned = true;
                }
                return;
            }
            // The postfix targets FAR's AoA-max calculation on the wing module type.
            MethodInfo target = AccessTools.Method(farWing, "CalculateAoAmax");
            if (target == null)
            {
                if (!stallTypeWarned)
                {
                    UnityEngine.Debug.Log("[VLC-STALL] FAR CalculateAoAmax not found; stall AoA patch not applied");
                    stallTypeWarned = true;
                }
                return;
            }
            try
            {
                // The postfix body lives in FarStallAoAPatch and is found by name, with any
                // visibility.
                MethodInfo post = typeof(FarStallAoAPatch).GetMethod("Postfix",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (post == null)
                {
                    UnityEngine.Debug.Log("[VLC-STALL] postfix method missing; stall AoA patch not applied");
                    return;
                }
                stallHarmony = new HarmonyLib.Harmony("com.wingtipvortexzhplus.stallaoa");
                stallHarmony.Patch(target, postfix: new HarmonyLib.HarmonyMethod(post));
                // Set only after Patch returns without throwing.
                stallPatchApplied = true;
                UnityEngine.Debug.Log("[VLC-STALL] patched FARWingAerodynamicModel.CalculateAoAmax");
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("[VLC-STALL] patch failed: " + e.Message);
            }
        }

        /// <summary>
        /// Caches member handles for one FAR module type. Calling it with FARControllableSurface
        /// after FARWingAerodynamicModel swaps every handle, so handles must be read right after
        /// BindFar on the same module.
        /// </summary>
        private static void BindFar(Type t)
        {
            if (farType == t) return;
            farType = t;
            // GetField without flags finds public instance fields only. A missing field becomes
            // null, and readers fall back to 0 or skip.
            fb = t.GetField("b_2_actual");
            fMac = t.GetField("MAC_actual");
            fSweep = t.GetField("MidChordSweep");
            fTaper = t.GetField("TaperRatio");
            fE = t.GetField("e");
            fLift = t.GetField("liftForceWing");
            fWorld = t.GetField("worldSpaceForce");
            // stall is private, so it needs explicit NonPublic | Instance flags.
            fStallField = t.GetField("stall", BindingFlags.NonPublic | BindingFlags.Instance);
            // CalculateAoA takes the surface velocity and returns radians, which callers convert
            // with 180 / PI.
            mAoA = t.GetMethod("CalculateAoA", new Type[] { typeof(Vector3d) });
            mStall = t.GetMethod("GetStall", Type.EmptyTypes);
            mAC = t.GetMethod("GetAerodynamicCenter", Type.EmptyTypes);
        }

        // ---- FAR per-vessel GUI bind (GetFlightGui / GUID cache) ----
        private static void BindFarGui()
        {
            // One attempt per Start, because guiBindTried is reset there. A failed bind stays
            // failed until the next instance.
            if (flightGuiType != null || guiBindTried) return;
            guiBindTried = true;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type fgType = asm.GetType("FerramAerospaceResearch.FARGUI.FARFlightGUI.FlightGUI", false);
                if (fgType == null) continue;
                flightGuiType = fgType;
                // Static dictionary of per-vessel flight GUIs, keyed by Vessel.
                fgVesselDict = fgType.GetField("vesselFlightGUI", BindingFlags.Public | BindingFlags.Static);
                fgPhysicsCalcs = fgType.GetField("_physicsCalcs",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                physicsCalcsType = asm.GetType(
                    "FerramAerospaceResearch.FARGUI.FARFlightGUI.PhysicsCalcs", false);
                if (physicsCalcsType != null)
                    pcAeroForces = physicsCalcsType.GetField("aeroForces",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                // The center query type is first looked for in the same assembly as the GUI.
                Type cq = asm.GetType("ferram4.FARCenterQuery", false);
                if (cq != null)
                {
                    fqForce = cq.GetField("force");
                    fqAmount = cq.GetField("amount");
                    mMinTorquePos = cq.GetMethod("GetMinTorquePos", Type.EmptyTypes);
                }
                break;
            }
            // If the same-assembly lookup finds nothing, every assembly is searched.
            if (mMinTorquePos == null)
            {
                // FARCenterQuery may live in a different assembly; scan all assemblies
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = asm.GetType("ferram4.FARCenterQuery", false);
                    if (t != null)
                    {
                        fqForce = t.GetField("force");
                        fqAmount = t.GetField("amount");
                        mMinTorquePos = t.GetMethod("GetMinTorquePos", Type.EmptyTypes);
                        break;
                    }
                }
            }
        }

        /// <summary>Look the per-vessel FlightGUI up: managed dictionary first, then a component scan.</summary>
        private static object GetFlightGui(Vessel v)
        {
            // Tries the dictionary lookup first, then searches the vessel's children for a GUI
            // component. Returns null if both fail.
            BindFarGui();
            if (flightGuiType == null) return null;
            try
            {
                if (fgVesselDict != null)
                {
                    var d = fgVesselDict.GetValue(null) as System.Collections.IDictionary;
                    if (d != null && d.Contains(v)) return d[v];
                }
            }
            catch { }
            try
            {
                // The first matching component is taken when more than one exists.
                Component[] comps = v.gameObject.GetComponentsInChildren(flightGuiType);
                if (comps != null && comps.Length > 0) return comps[0];
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Resolve the FAR lift application status through the per-vessel FlightGUI.PhysicsCalcs.aeroForces chain,
        /// using PhysicsCalcs.aeroForces.GetMinTorquePos.
        /// </summary>
        private bool FarFocus(Vessel v, out Vector3 gm, out Vector3 fq, out double amount, out string src)
        {
            // Walks GUI → PhysicsCalcs → aeroForces → GetMinTorquePos, setting src to a tag naming
            // the first step that failed. True means only that the position call succeeded: force
            // and amount stay zero if their fields cannot be read.
            gm = Vector3.zero;
            fq = Vector3.zero;
            amount = 0;
            src = "none";
            object gui = GetFlightGui(v);
            if (gui == null) { src = "nofgui"; return false; }
            object pc = null;
            try { if (fgPhysicsCalcs != null) pc = fgPhysicsCalcs.GetValue(gui); } catch { }
            if (pc == null) { src = "nopc"; return false; }
            object q = null;
            try { if (pcAeroForces != null) q = pcAeroForces.GetValue(pc); } catch { }
            if (q == null) { src = "noq"; return false; }
            if (mMinTorquePos == null) { src = "nomt"; return false; }
            // The boxed Vector3d is unboxed and then converted to a float Vector3.
            try { gm = (Vector3d)mMinTorquePos.Invoke(q, null); }
            catch { src = "errmt"; return false; }
            try { if (fqForce != null) fq = (Vector3d)fqForce.GetValue(q); } catch { }
            // amount is what ApplyVortexLift checks (> 0.5) before trusting the position.
            try { if (fqAmount != null) amount = (double)fqAmount.GetValue(q); } catch { }
            src = "getmin";
            return true;
        }

        private double MaxAoADeg(Vessel v, Part[] parts)
        {
            // Used only for the heartbeat alpha value. It reads at most the first 12 parts and
            // returns 0 when none has a FAR module.
            if (parts == null) return 0;
            double m = 0;
            // The 12-part cap bounds the reflection calls per log line on large vessels.
            for (int i = 0; i < parts.Length && i < 12; i++)
            {
                PartModule pm = FarModule(parts[i]);
                if (pm == null) continue;
                BindFar(pm.GetType());
                try
                {
                    if (mAoA != null)
                        m = Math.Max(m, Math.Abs((double)mAoA.Invoke(pm, new object[] { v.srf_velocity })));
                }
                catch { }
            }
            // Converts the largest absolute AoA from radians to degrees.
            return m * 180.0 / Math.PI;
        }

        /// <summary>
        /// Wing AoA (deg) from FAR CalculateAoA on the wing's FAR module.
        /// Returns -1 when unavailable.
        /// </summary>
        internal static double WingAoADeg(PartModule wing)
        {
            // -1 is the "unavailable" sentinel for a missing wing, part or vessel, a missing
            // CalculateAoA, or a throwing call.
            if (wing == null || wing.part == null || wing.part.vessel == null) return -1.0;
            BindFar(wing.GetType());
            if (mAoA == null) return -1.0;
            try
            {
                double rad = Math.Abs((double)mAoA.Invoke(wing, new object[] { wing.part.vessel.srf_velocity }));
                return rad * 180.0 / Math.PI;
            }
            catch { return -1.0; }
        }

        private double RefAoADeg(Vessel v)
        {
            // -1 when there is no reference wing or it has no main wing module. ApplyVortexLift
            // treats a negative value as a failure and fades the vortex.
            if (refWing == null || refWing.partInfo == null) return -1;
            PartModule pm = MainWingModule(refWing);
            if (pm == null) return -1;
            BindFar(pm.GetType());
            try
            {
                if (mAoA != null)
                    return Math.Abs((double)mAoA.Invoke(pm, new object[] { v.srf_velocity })) * 180.0 / Math.PI;
            }
            catch { }
            return -1;
        }

        private static float LiftCoeff(Vessel v)
        {
            // K factor that multiplies the extra lift. A value of 0 makes ApplyVortexLift skip
            // with reason "lift".
            if (v == null) return 0f;
            return GainSettings.LiftCoefficientFor(v);
        }

        /// <summary>
        /// Remote-drive the visual plugin's vapor density.
        /// 1.0 = vanilla vapor; 0 hides the vapor. Never throws.
        /// </summary>
        private static void SetVaporScale(Vessel v, float scale)
        {
            // Does nothing when the visual API offers no SetVaporScale. Invoke errors are
            // swallowed.
            if (mSetVaporScale == null) return;
            try { mSetVaporScale.Invoke(null, new object[] { v, scale }); }
            catch { }
        }

        /// <summary>
        /// Signed bank: the vessel's up axis projected onto the plane normal to velocity, compared against
        /// the radial direction projected onto that plane, signed about the velocity direction.
        /// </summary>
        private static float BankDeg(Vessel v)
        {
            // Normalizing a zero vector yields zero, so the sqrMagnitude check catches a
            // stationary vessel.
            Vector3 vel = ((Vector3)v.srf_velocity).normalized;
            if (vel.sqrMagnitude < 1e-6f) return 0f;
            Vector3 radial = ((Vector3)(v.CoM - v.mainBody.position)).normalized;
            Vector3 up = v.transform.up;
            // Removes the velocity component from both the radial and up vectors, leaving their
            // projections on the plane normal to the flight path.
            Vector3 rp = radial - Vector3.Dot(radial, vel) * vel;
            Vector3 up2 = up - Vector3.Dot(up, vel) * vel;
            // If either projection vanishes (flying straight up, or up parallel to velocity), bank
            // is undefined and 0 is returned.
            if (rp.sqrMagnitude < 1e-6f || up2.sqrMagnitude < 1e-6f) return 0f;
            // Angle in -180..180 deg, positive when turning from rp to up2 is counter-clockwise
            // about the velocity direction.
            return Vector3.SignedAngle(rp, up2, vel);
        }

        /// <summary>Read-only probe of the visual plugin's state. Never affects simulation.</summary>
        private string VisualProbe(Vessel v)
        {
            // Returns a tag instead of throwing, so it can be concatenated straight into log
            // lines.
            if (apiProbe == null) return "apiProbe=missing";
            try
            {
                return (string)apiProbe.Invoke(null, new object[] { v });
            }
            catch (Exception e)
            {
                return "probeErr=" + e.Message;
            }
        }

        private static PartModule FarModule(Part p)
        {
            // Returns the first wing or control-surface FAR module, unlike MainWingModule, which
            // accepts wings only.
            if (p == null || p.Modules == null) return null;
            foreach (PartModule m in p.Modules)
            {
                if (m == null) continue;
                string n = m.moduleName;
                if (n == "FARWingAerodynamicModel" || n == "FARControllableSurface") return m;
            }
            return null;
        }

        /// <summary>Main FAR wing module (control surfaces excluded); null for other parts.</summary>
        private static PartModule MainWingModule(Part p)
        {
            if (p == null || p.Modules == null) return null;
            foreach (PartModule m in p.Modules)
                if (m != null && m.moduleName == "FARWingAerodynamicModel") return m;
            return null;
        }

        /// <summary>
        /// L is the magnitude of the FAR worldSpaceForce component perpendicular to the
        /// airflow. Missing FAR internal fields return 0.
        /// </summary>
        private double WingLift(Vessel v, Part p, Vector3 velDir, out Vector3 dir)
        {
            // dir stays zero unless a nonzero perpendicular force exists. Callers then reject the
            // wing through their dir.sqrMagnitude > 0.5 test.
            dir = Vector3.zero;
            PartModule m = MainWingModule(p);
            if (m == null) return 0d;
            BindFar(m.GetType());
            if (fWorld == null) return 0d;
            try
            {
                Vector3 wsf = (Vector3)fWorld.GetValue(m);
                // Subtracts the component along the flight direction, leaving the lift part of
                // FAR's force. Its magnitude is always nonnegative.
                Vector3 perp = wsf - Vector3.Dot(wsf, velDir) * velDir;
                double lp = perp.magnitude;
                if (lp > 1e-6) dir = perp / (float)lp;
                return lp;
            }
            catch { return 0d; }
        }

        /// <summary>Span and efficiency of the one selected reference wing. Efficiency falls back to 0.9.</summary>
        private bool RefSpanE(out double b, out double e)
        {
            // b comes from b_2_actual and e from FAR's e field. A missing or tiny e (< 0.05) falls
            // back to 0.9.
            b = 0; e = 0.9;
            PartModule pm = MainWingModule(refWing);
            if (pm == null) return false;
            BindFar(pm.GetType());
            try
            {
                if (fb != null) b = (double)fb.GetValue(pm);
                if (fE != null) e = (double)fE.GetValue(pm);
            }
            catch { return false; }
            if (e < 0.05) e = 0.9;
            // Succeeds only with a span above 0.1, which keeps the induced drag formula away from
            // division by a near-zero b².
            return b > 0.1;
        }

        private void FixedUpdate()
        {
            // Runs before the scene check, so the patch can be applied outside flight.
            TryApplyStallPatch();
            if (!HighLogic.LoadedSceneIsFlight) return;
            // Decided once per step, so every log written in this step belongs to the same 3 s
            // burst.
            bool logNow = Time.time >= nextLog;
            if (logNow) nextLog = Time.time + LogInterval;

            Vessel v = FlightGlobals.ActiveVessel;
            if (!FlightGlobals.ready)
            {
                if (logNow) UnityEngine.Debug.Log("[VLC-HB] stage=game probe=n/a (FlightGlobals.ready=false)");
                return;
            }
            if (v == null || v.rootPart == null)
            {
                if (logNow) UnityEngine.Debug.Log("[VLC-HB] stage=vessel probe=n/a (no active vessel)");
                return;
            }
            // Every gate and force reads FAR fields, so the addon stays inert for the whole
            // session without FAR.
            if (!farPresent) return; // every gate depends on FAR fields; stay inert

            // per-vessel gain settings: ensured once whenever the active vessel name changes
            if (v.vesselName != lastSnapshotVessel)
            {
                // Keyed by name. Switching to another vessel with the same name does not call
                // EnsureVessel again.
                lastSnapshotVessel = v.vesselName;
                try { GainSettings.EnsureVessel(v); }
                catch (Exception e) { UnityEngine.Debug.Log("[VLC-GAIN] snapshot failed: " + e.Message); }
            }

            // retry the API bind: the visual plugin may load after this plugin
            if (apiType == null && Time.time >= nextApiTry)
            {
                // The visual plugin may bind after this one, so binding is retried every 2 s until
                // apiType is set.
                nextApiTry = Time.time + 2f;
                FindApi();
            }
            // older API versions are not bound: gain-only mode.
            bool hasRopes = apiType != null && tryGetRope != null && ropeInfoType != null
                && apiVersion >= RequiredApiVersion;
            // Logged once per Start. Without ropes the lift path still runs, with the gate taken
            // from EarlyGate alone.
            if (!hasRopes && !gainOnlyWarned)
            {
                gainOnlyWarned = true;
                UnityEngine.Debug.Log("[VLC-GATE] visual not available; gain-only mode (no rope sync)");
            }

            // Defaults to ready, so a visual API without IsReady does not block the step.
            bool apiReady = true;
            if (hasRopes && apiIsReady != null)
            {
                try { apiReady = (bool)apiIsReady.Invoke(null, new object[] { v }); }
                catch { apiReady = false; }
            }
            // While the visual side is not ready, the whole step returns and no extra lift is
            // applied.
            if (hasRopes && !apiReady)
            {
                if (logNow)
                    UnityEngine.Debug.Log("[VLC-HB] stage=visual vessel=" + v.vesselName
                        + " probe=" + VisualProbe(v));
                return;
            }
            // A packed vessel has no live physics, so no forces are applied.
            if (v.packed)
            {
                if (logNow)
                    UnityEngine.Debug.Log("[VLC-HB] stage=packed vessel=" + v.vesselName
                        + " probe=" + VisualProbe(v));
                return;
            }
            // dynamic pressure; the gate is the max over both sides.
            double q = 0.5 * v.atmDensity * v.srfSpeed * v.srfSpeed;
            // Dynamic pressure q = 0.5 ρ V². At ρ = 1.225 and 28 m/s, q is about 480 Pa, which is
            // below ApplyVortexLift's 500 Pa floor.
            float gateX = 0f;
            if (hasRopes)
            {
                // Side -1 and +1 are the two wingtips. gateX keeps the larger gate of the two.
                for (int side = -1; side <= 1; side += 2)
                {
                    // The third slot receives TryGetRope's out parameter and is read back after
                    // Invoke.
                    object[] args = { v, side, null };
                    bool ok;
                    try { ok = (bool)tryGetRope.Invoke(null, args); }
                    catch (Exception e)
                    {
                        // A throwing API call drops every API handle at once. hasRopes becomes
                        // false, FindApi retries after 2 s, and this step returns before
                        // ApplyVortexLift.
                        UnityEngine.Debug.Log("[VLC] API call failed, resetting reflection cache: " + e.Message);
                        apiType = null;
                        tryGetRope = null;
                        apiIsReady = null;
                        apiProbe = null;
                        ropeInfoType = null;
                        fiDeficit = null;
                        fiRadius = null;
                        fiLength = null;
                        fiAnchor = null;
                        fiGate = null;
                        fiCandidates = null;
                        fiPart = null;
                        return;
                    }

                    Part[] allParts;
                    // EarlyGate is computed for both sides even when the rope call succeeded, and
                    // the larger of the early and rope gates is kept.
                    float early = EarlyGate(v, side, out allParts);

                    // Without a rope for this side, only the early gate counts toward gateX.
                    if (!ok || args[2] == null)
                    {
                        gateX = Mathf.Max(gateX, early);
                        continue;
                    }
                    object info = args[2];
                    Part part = fiPart != null ? fiPart.GetValue(info) as Part : null;
                    float gate = fiGate != null ? (float)fiGate.GetValue(info) : 0f;
                    gateX = Mathf.Max(gateX, Mathf.Max(gate, early));
                    Vector3 anchor = fiAnchor != null ? (Vector3)fiAnchor.GetValue(info) : Vector3.zero;
                    float len = fiLength != null ? (float)fiLength.GetValue(info) : 0f;
                    float rad = fiRadius != null ? (float)fiRadius.GetValue(info) : 0f;
                    float def = fiDeficit != null ? (float)fiDeficit.GetValue(info) : 0f;

                    PartModule pm = FarModule(part);
                    string farLine = "far=no";
                    if (pm != null)
                    {
                        BindFar(pm.GetType());
                        // The FAR wing values read below feed only the diagnostic line and do not
                        // affect the forces.
                        double b = fb != null ? (double)fb.GetValue(pm) : 0.0;
                        double mac = fMac != null ? (double)fMac.GetValue(pm) : 0.0;
                        double sweep = fSweep != null ? (double)fSweep.GetValue(pm) : 0.0;
                        double taper = fTaper != null ? (double)fTaper.GetValue(pm) : 0.0;
                        double e = fE != null ? (double)fE.GetValue(pm) : 0.0;
                        Vector3 f = fWorld != null ? (Vector3)fWorld.GetValue(pm) : Vector3.zero;
                        Vector3 vd = ((Vector3)v.srf_velocity).normalized;
                        float force = f.magnitude;
                        float lift = (f - Vector3.Dot(f, vd) * vd).magnitude;
                        double stall = 0;
                        try { if (mStall != null) stall = (double)mStall.Invoke(pm, null); } catch { }
                        double aoa = 0;
                        try { if (mAoA != null) aoa = (double)mAoA.Invoke(pm, new object[] { v.srf_velocity }); } catch { }
                        // Area as span times mean chord and aspect ratio as their quotient. With b
                        // = 6 and mac = 1.5, S = 9 and AR = 4.
                        double S = b * mac;
                        double AR = mac > 1e-6 ? b / mac : 0.0;
                        farLine = string.Format(
                            "far=yes b={0:F2} mac={1:F2} S={2:F2} AR={3:F2} sweep={4:F1}deg taper={5:F2} e={6:F2} "
                            + "aoa={7:F1}deg F={8:F2} L={9:F2}kN stall={10:F2}",
                            b, mac, S, AR, sweep, taper, e, aoa * 180.0 / Math.PI, force, lift, stall);
                    }

                    Part[] cand = fiCandidates != null ? fiCandidates.GetValue(info) as Part[] : null;
                    string candSum = "";
                    if (cand != null)
                    {
                        // At most 6 candidate parts are summarized, to keep each log line bounded.
                        int show = Math.Min(6, cand.Length);
                        for (int i = 0; i < show; i++)
                        {
                            Part cp = cand[i];
                            PartModule cpm = FarModule(cp);
                            if (cpm == null) { candSum += string.Format(" [{0}:{1} nofar]", i, cp != null && cp.partInfo != null ? cp.partInfo.name : "none"); continue; }
                            BindFar(cpm.GetType());
                            double cb = fb != null ? (double)fb.GetValue(cpm) : 0.0;
                            double cmac = fMac != null ? (double)fMac.GetValue(cpm) : 0.0;
                            Vector3 cf = fWorld != null ? (Vector3)fWorld.GetValue(cpm) : Vector3.zero;
                            Vector3 cvd = ((Vector3)v.srf_velocity).normalized;
                            float cForce = cf.magnitude;
                            float cLift = (cf - Vector3.Dot(cf, cvd) * cvd).magnitude;
                            double cstall = 0;
                            try { if (mStall != null) cstall = (double)mStall.Invoke(cpm, null); } catch { }
                            candSum += string.Format(" [{0}:{1} b={2:F1} S={3:F1} F={4:F1} L={5:F1} stall={6:F2}]",
                                i, cp != null && cp.partInfo != null ? cp.partInfo.name : "none", cb, cb * cmac, cForce, cLift, cstall);
                        }
                    }

                    if (logNow)
                    {
                        UnityEngine.Debug.Log(string.Format(
                            "[VLC] side={0} gate={1:F2} early={2:F2} part={3} ",
                            side, gate, early, part != null && part.partInfo != null ? part.partInfo.name : "none")
                            + string.Format("anchor=({0:F2},{1:F2},{2:F2}) len={3:F2} rad={4:F2} def={5:F2} q={6:F0}Pa {7}{8}",
                            anchor.x, anchor.y, anchor.z, len, rad, def, q, farLine, candSum));
                    }
                }
            }

            // Runs whether or not ropes are available.
            ApplyVortexLift(v, q, gateX, logNow);

            if (logNow)
            {
                Part[] wl = AllWingParts(v);
                int wingN = wl.Length;
                Part[] wg;
                // The heartbeat uses side +1 only, and a landed vessel gets a gate of 0 without
                // calling EarlyGate.
                float gx = v.LandedOrSplashed ? 0f : EarlyGate(v, 1, out wg);
                // Stage names the first blocking condition: landed, then no main wings, then an
                // early gate under 0.02.
                string stage = v.LandedOrSplashed ? "landed"
                    : wingN == 0 ? "wings0"
                    : gx < 0.02f ? "gate0"
                    : "ok";
                double hbq = 0.5 * v.atmDensity * v.srfSpeed * v.srfSpeed;
                UnityEngine.Debug.Log(string.Format(
                    "[VLC-HB] stage={0} vessel={1} wings={2} load={3:F2} early={4:F2} ",
                    stage, v.vesselName, wingN, FarLiftG(v), gx)
                    + string.Format("landed={0} q={1:F0} alpha={2:F1} bank={3:F0} probe={4}",
                    v.LandedOrSplashed, hbq, MaxAoADeg(v, wl), BankDeg(v), VisualProbe(v)));
            }
        }

        /// <summary>
        /// Reference wing is the main-wing part with the largest lift; it is only replaced when another
        /// wing lifts more than 25% more. Extra lift C*K*L_ref is applied along the reference wing's lift
        /// direction, 2 m ahead of FAR's minimum-torque point, together with the matching induced drag.
        /// </summary>
        private void ApplyVortexLift(Vessel v, double q, float gateX, bool logNow)
        {
            // Dedupes the vessel's main-wing parts, picks the reference wing by perpendicular
            // lift, then updates the vortex state.
            if (!Enable) return;
            List<Part> list = new List<Part>();
            // The HashSet drops repeated parts, so each wing is measured once.
            HashSet<Part> seen = new HashSet<Part>();
            foreach (Part a in AllWingParts(v))
            {
                if (a == null) continue;
                if (MainWingModule(a) == null) continue;
                if (seen.Add(a)) list.Add(a);
            }

            Vector3 velDir = ((Vector3)v.srf_velocity).normalized;
            Part best = null;
            double Lbest = 0;
            Vector3 dirBest = Vector3.zero;
            // The best wing is the one with the largest perpendicular lift. Ties keep the earlier
            // part, because only a strictly larger value replaces it.
            for (int i = 0; i < list.Count; i++)
            {
                Vector3 dir;
                double l = WingLift(v, list[i], velDir, out dir);
                if (l > Lbest) { best = list[i]; Lbest = l; dirBest = dir; }
            }

            // A candidate must lift above MinLiftKN and have a real lift direction (unit dir, so
            // sqrMagnitude is 1 or 0).
            bool bestOk = best != null && Lbest > MinLiftKN && dirBest.sqrMagnitude > 0.5f;

            // The current reference is kept only if it still has partInfo and a main wing module,
            // for example it has not been destroyed.
            bool refMain = refWing != null && refWing.partInfo != null && MainWingModule(refWing) != null;
            double Lref = 0;
            Vector3 dirRef = Vector3.zero;
            if (refMain) Lref = WingLift(v, refWing, velDir, out dirRef);

            string switched;
            // With no valid reference, the best wing is taken outright if it qualifies. Otherwise
            // the reference is cleared.
            if (!refMain)
            {
                if (refWasSet) UnityEngine.Debug.Log("[VLC-REF] lost");
                if (bestOk)
                {
                    refWing = best;
                    Lref = Lbest;
                    dirRef = dirBest;
                    switched = "take";
                    UnityEngine.Debug.Log("[VLC-REF] take=" + PartKey(best) + " L=" + Lbest.ToString("F2"));
                }
                else { refWing = null; switched = "none"; }
            }
            else if (best == null || best == refWing)
            {
                switched = "same";
            }
            else
            {
                // Relative margin of the best wing over the reference. Lref = 8 and Lbest = 10.5
                // give d = 0.3125 and a switch, while Lbest = 9.5 gives 0.1875 and a hold. A
                // near-zero Lref counts as a 100% margin when best qualifies.
                double d = Lref > 1e-3 ? (Lbest - Lref) / Lref : (bestOk ? 1.0 : 0.0);
                if (bestOk && d > SwitchFrac)
                {
                    UnityEngine.Debug.Log("[VLC-SWITCH] from=" + PartKey(refWing) + " L=" + Lref.ToString("F2") +
                        " to=" + PartKey(best) + " L=" + Lbest.ToString("F2") +
                        " dPct=" + d.ToString("F2") + " thr=" + SwitchFrac.ToString("F2"));
                    refWing = best;
                    Lref = Lbest;
                    dirRef = dirBest;
                    switched = "switch";
                }
                else switched = "hold";
            }

            // Recorded so that the next step can log "lost" if this reference disappears.
            refWasSet = refWing != null;

            // vortex lifecycle on the reference wing
            double aoA = RefAoADeg(v);
            // A missing AoA reading (-1) becomes 0 here, but anyFail below still catches it
            // through aoA < 0.
            float absAoA = aoA >= 0 ? (float)Math.Abs(aoA) : 0f;
            float strakeLen = GetStrakeLength(v);
            float speed = (float)v.srfSpeed;
            float vortexThresh = GetVortexThreshold(v);
            // Deactivation threshold, floored at 0 so that a threshold under 2 deg cannot give a
            // negative bound.
            float failThresh = Mathf.Max(0.0f, vortexThresh - VortexThresholdHysteresisDeg);

            // first run: seed the hysteresis state from the current AoA
            if (!stateInitialized)
            {
                // Seeds the state from the current AoA on the first call after Start, with age 0.
                stateInitialized = true;
                vortexActive = absAoA >= vortexThresh;
                vortexAge = 0f;
            }
            // Activation and deactivation use different thresholds. AoA between failThresh and
            // vortexThresh keeps the current state, and each transition restarts the age.
            if (!vortexActive && absAoA >= vortexThresh)
            {
                vortexActive = true;
                vortexAge = 0f;
            }
            else if (vortexActive && absAoA <= failThresh)
            {
                vortexActive = false;
                vortexAge = 0f;
            }
            // A zero strake length overrides the hysteresis and hard-resets the state and weight
            // each step.
            if (strakeLen <= 0.001f)
            {
                vortexActive = false;
                vortexAge = 0f;
                vortexWeight = 0f;
            }
            // age counts strake lengths travelled while active
            else if (vortexActive && speed > 0.01f)
            {
                // Age grows by the distance flown divided by strake length. At 50 m/s, a 0.02 s
                // step and a 4 m strake, it gains 0.25 per step and reaches VortexBuildTau after 4
                // steps.
                vortexAge += speed * Time.fixedDeltaTime / strakeLen;
            }

            bool vortexBuilt = vortexActive && vortexAge >= VortexBuildTau;
            bool L0Fail = strakeLen <= 0.001f;
            bool speedFail = speed < VortexFailureMinSpeed;
            // aoA < 0 means the reference AoA could not be read.
            bool anyFail = L0Fail || speedFail || aoA < 0;
            bool isSuccess = vortexBuilt && !anyFail;
            float targetW = isSuccess ? 1f : 0f;
            float rampSec = isSuccess ? VortexRampInS : VortexRampOutS;
            // MoveTowards caps the change per step. At a 0.02 s step, ramping in adds 0.05 per
            // step and ramping out removes 0.02, so the vortex fades more slowly than it builds.
            vortexWeight = Mathf.MoveTowards(vortexWeight, targetW, Time.fixedDeltaTime / rampSec);

            // drive the visual plugin's vapor density (ramp + cutoff); physics above is untouched
            SetVaporScale(v, vortexWeight);

            // log fail reason on change only
            string failReason = L0Fail ? "L=0" : speedFail ? "speed"
                : !vortexActive ? "below" : !vortexBuilt ? "building" : isSuccess ? "ok" : "none";
            // failReason checks in priority order, and a line is logged only when the reason
            // changes, so a steady state writes nothing.
            if (failReason != lastFailureReason)
            {
                lastFailureReason = failReason;
                UnityEngine.Debug.Log(string.Format(
                    "[VLC-FAIL] reason={0} a={1:F1} thr={2:F1} age={3:F2} L={4:F2} U={5:F1}",
                    failReason, absAoA, vortexThresh, vortexAge, strakeLen, speed));
            }

            // Without an AoA reading the breakdown gain stays 1.0. The weight is already forced to
            // fade by anyFail in that case.
            double fLoss = aoA >= 0 ? BreakdownGain(aoA) : 1.0;
            // K factor from the per-vessel settings.
            float kFact = LiftCoeff(v);

            // Skip reasons in priority order: no valid reference, q under 500 Pa, landed, K of
            // zero, a faded weight. An empty string means lift is applied.
            string skip = !(refWing != null && refWing.partInfo != null && Lref > MinLiftKN && dirRef.sqrMagnitude > 0.5f) ? "ref" :
                (q < 500.0 ? "q" :
                (v.LandedOrSplashed ? "landed" : (Mathf.Approximately(kFact, 0f) ? "lift" : (vortexWeight <= 1e-4f ? "fail" : ""))));
            // With the default table at 30 deg (gain 0.563) and full weight, extraC = 0.85 * 0.563
            // ≈ 0.479.
            float extraC = MaxC * (float)(fLoss * vortexWeight);
            if (skip.Length == 0 && extraC < 1e-4f) skip = "gain";

            if (skip.Length == 0)
            {
                // Extra lift is proportional to the reference wing's own lift. Lref = 20 kN,
                // extraC = 0.595 and K = 0.5 give dL = 5.95 kN.
                double dL = Lref * extraC * kFact;

                // vertical center: FAR PhysicsCalcs.aeroForces.GetMinTorquePos
                Vector3 gmPos;
                Vector3 fqForceV;
                double fqAmt;
                string focusSrc;
                // FAR's minimum-torque point is trusted only when its query carries more than 0.5
                // of weight, has no NaN coordinate, and lies within 250 m of the CoM.
                bool farOk = FarFocus(v, out gmPos, out fqForceV, out fqAmt, out focusSrc);
                bool useGm = farOk && fqAmt > 0.5 && !float.IsNaN(gmPos.x + gmPos.y + gmPos.z)
                             && (gmPos - v.CoM).magnitude < FocusMaxDistM;
                // Otherwise the lift-weighted aerodynamic center is used. With a null module that
                // ends at the CoM when no wing lifts.
                Vector3 colFM = useGm ? gmPos : LiftFocusWorld(v, null);
                string focus = !useGm ? (farOk ? "fallback" : focusSrc) : "gm";

                // lift application point: fixed 2 m forward of the focus
                Vector3 pt = colFM + v.rootPart.transform.forward * FixedOffsetM;

                // forces go to the reference wing's rigidbody, else the root part
                Part colPart = (refWing.Rigidbody != null) ? refWing : v.rootPart;

                // induced drag from (L_ref + dL)^2 - L_ref^2 = 2 L_ref dL + dL^2
                double dD = 0;
                // Drag stays 0 when the reference span cannot be read.
                double bRef = 0, eRef = 0;
                if (RefSpanE(out bRef, out eRef))
                {
                    // Induced drag L²/(π q b² e) is evaluated only for the added part, (Lref +
                    // dL)² - Lref². The 1000 factor converts kN² over Pa·m² back to kN. Lref = 20,
                    // dL = 5, q = 6125, b = 10 and e = 0.9 give about 0.13 kN.
                    double D0 = 2.0 * Lref * dL + dL * dL;
                    dD = 1000.0 * D0 / (Math.PI * q * bRef * bRef * eRef);
                    // Guards against q or b combinations that yield NaN or infinity, so no invalid
                    // force reaches the rigidbody.
                    if (double.IsNaN(dD) || double.IsInfinity(dD)) dD = 0;
                }

                // extra lift along the reference wing's lift direction
                colPart.AddForceAtPosition(dirRef * (float)dL, pt);
                // induced drag against the velocity at the focus
                if (dD != 0) colPart.AddForceAtPosition(-velDir * (float)dD, colFM);
                // The lift goes to the offset point and the drag to the focus itself, both on the
                // reference wing's rigidbody, or on the root part when it has none.
                if (logNow)
                {
                    // The up-axis dot products in the log show how much of each lift direction
                    // points away from the planet.
                    Vector3 up = v.upAxis;
                    UnityEngine.Debug.Log(
                    string.Format("[VLC-APPLY] q={0:F0} X={1:F2} T={2:F2} C={3:F3} K={4:F3} a={5:F1} fail={6} w={7:F2} active={8} age={9:F2} ",
                    q, gateX, fLoss, extraC, kFact, aoA, anyFail ? 1 : 0, vortexWeight, vortexActive ? 1 : 0, vortexAge)
                    + string.Format("ref={0} Lref={1:F2} refUp={2:F2} ",
                    PartKey(refWing), Lref, Vector3.Dot(dirRef, up))
                    + string.Format("best={0} Lbest={1:F2} bestUp={2:F2} sw={3} dL={4:F2}kN ",
                    PartKey(best), Lbest, Vector3.Dot(dirBest, up), switched, dL)
                    + string.Format("dD={0:F2}kN bD={1:F2} eD={2:F2} ",
                    dD, bRef, eRef)
                    + string.Format("focus={0} amt={1:F0} col=({2:F2},{3:F2},{4:F2}) ",
                    focus, fqAmt, colFM.x, colFM.y, colFM.z)
                    + string.Format("pt=({0:F2},{1:F2},{2:F2}) ptRel={3:F2} rb={4} parts={5}",
                    pt.x, pt.y, pt.z, (pt - v.CoM).magnitude, colPart != v.rootPart, list.Count));
                }
            }
            else if (logNow)
            {
                // The skip log includes the reason and the inputs that produced it, but no forces.
                UnityEngine.Debug.Log(
                string.Format("[VLC-APPLY] skip={0} q={1:F0} X={2:F2} T={3:F2} C={4:F3} K={5:F3} a={6:F1} fail={7} w={8:F2} active={9} age={10:F2} ",
                skip, q, gateX, fLoss, extraC, kFact, aoA, anyFail ? 1 : 0, vortexWeight, vortexActive ? 1 : 0, vortexAge)
                + string.Format("ref={0} Lref={1:F2} sw={2} parts={3}",
                PartKey(refWing), Lref, switched, list.Count));
            }
        }

        /// <summary>
        /// Clamps to the 0..1 range.
        /// </summary>
        private static double Clamp01(double x) { if (x < 0) return 0; if (x > 1) return 1; return x; }

        private static double Smoothstep(double a, double b, double x)
        {
            // Cubic smoothstep between a and b. With a = 0.5, b = 2 and x = 1.25, t = 0.5 and the
            // result is 0.5. A 1e-6 floor keeps a degenerate interval from dividing by zero.
            double t = Clamp01((x - a) / Math.Max(b - a, 1e-6));
            return t * t * (3.0 - 2.0 * t);
        }

        private static string PartKey(Part p)
        {
            // name#flightID, so two copies of the same part type stay distinguishable in logs.
            if (p == null) return "none";
            return (p.partInfo != null ? p.partInfo.name : p.name) + "#" + p.flightID;
        }

        /// <summary>
        /// Lift-weighted mean of the FAR aerodynamic centers of all wing and control-surface modules.
        /// Falls back to the given module's aerodynamic center, then to the vessel CoM.
        /// </summary>
        private Vector3 LiftFocusWorld(Vessel v, PartModule fallback)
        {
            // Weights each wing or control surface by its perpendicular lift. Modules under 0.01
            // are ignored, so that near-zero lift cannot pull the focus.
            Vector3 vd = ((Vector3)v.srf_velocity).normalized, sum = Vector3.zero;
            double tw = 0;
            foreach (Part p in v.parts)
            {
                if (p.Modules == null) continue;
                foreach (PartModule m in p.Modules)
                {
                    if (m == null) continue;
                    string n = m.moduleName;
                    if (n != "FARWingAerodynamicModel" && n != "FARControllableSurface") continue;
                    BindFar(m.GetType());
                    // BindFar just ran on this module's type, so the handles checked here belong
                    // to m.
                    if (fWorld == null || mAC == null) continue;
                    Vector3 wsf = (Vector3)fWorld.GetValue(m);
                    Vector3 perp = wsf - Vector3.Dot(wsf, vd) * vd;
                    double w = perp.magnitude;
                    if (w < 0.01) continue;
                    Vector3d ac;
                    try { ac = (Vector3d)mAC.Invoke(m, null); }
                    catch { continue; }
                    // Accumulated in world space. Dividing by the total weight gives the
                    // lift-weighted mean point.
                    sum += (Vector3)ac * (float)w;
                    tw += w;
                }
            }
            if (tw > 0.01) return sum / (float)tw;
            if (fallback != null)
            {
                BindFar(fallback.GetType());
                try { if (mAC != null) return (Vector3)mAC.Invoke(fallback, null); }
                catch { }
            }
            // With no lifting surface and no usable module, the vessel's center of mass is the
            // focus.
            return v.CoM;
        }

        private static Part[] AllWingParts(Vessel v)
        {
            List<Part> list = new List<Part>();
            // A null vessel or part list yields an empty array, never null.
            if (v == null || v.parts == null) return list.ToArray();
            for (int i = 0; i < v.parts.Count; i++)
            {
                Part p = v.parts[i];
                if (p != null && MainWingModule(p) != null) list.Add(p);
            }
            return list.ToArray();
        }

        private float EarlyGate(Vessel v, int side, out Part[] candidates)
        {
            // Candidates are always filled, even when the gate returns 0 early. side is not used
            // in the computation.
            candidates = AllWingParts(v);
            if (!Enable || v == null || v.LandedOrSplashed || candidates.Length == 0) return 0f;
            double aoaX = 0;
            // Takes the largest absolute AoA over at most the first 12 main-wing parts.
            for (int i = 0; i < candidates.Length && i < 12; i++)
            {
                PartModule pm = FarModule(candidates[i]);
                if (pm == null) continue;
                BindFar(pm.GetType());
                try
                {
                    if (mAoA != null)
                        aoaX = Math.Max(aoaX, Math.Abs((double)mAoA.Invoke(pm, new object[] { v.srf_velocity })));
                }
                catch { }
            }
            double loadG = FarLiftG(v);
            // Product of a load factor term (0 at 0.5 g, 1 at 2 g) and an AoA term saturating at 4
            // deg. At 1.25 g and 2 deg, the gate is 0.5 * 0.5 = 0.25.
            return (float)Clamp01(Smoothstep(0.5, 2.0, loadG)
                                           * Clamp01(aoaX / (4.0 * Math.PI / 180.0)));
        }

        private double FarLiftG(Vessel v)
        {
            // Weight is total mass times local gravity magnitude, with gravity evaluated at the
            // CoM.
            Vector3 gee = FlightGlobals.getGeeForceAtPosition(v.CoM);
            float w = v.GetTotalMass() * gee.magnitude;
            // A massless or gravity-free case returns 0 rather than dividing by zero.
            if (w <= 0.001f) return 0;
            Vector3 vd = ((Vector3)v.srf_velocity).normalized;
            double l = 0; bool anyWing = false;
            foreach (Part p in v.parts)
            {
                if (p.Modules == null) continue;
                foreach (PartModule m in p.Modules)
                {
                    if (m == null) continue;
                    string n = m.moduleName;
                    // Both main wings and control surfaces count toward total lift here, unlike
                    // AllWingParts.
                    if (n != "FARWingAerodynamicModel" && n != "FARControllableSurface") continue;
                    BindFar(m.GetType());
                    if (fWorld == null) continue;
                    Vector3 f = (Vector3)fWorld.GetValue(m);
                    Vector3 perp = f - Vector3.Dot(f, vd) * vd;
                    // Summed as magnitudes, so lift in opposite directions adds up rather than
                    // cancelling.
                    l += perp.magnitude;
                    anyWing = true;
                }
            }
            if (!anyWing) return 0;
            // Ratio of summed lift to weight, clamped to ±20, or 0 when no FAR surface exists.
            return Math.Min(Math.Max(l / w, -20), 20);
        }
    }
}

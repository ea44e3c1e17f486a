/*
 * Keeps a raymarched wing-vapor effect in step with one vessel. Each Request runs Prepare, which
 * rebuilds, remeasures or collects a finished measure as the craft's parts and wing pose change,
 * and then hooks Camera.onPreCull so that the main flight camera's callback steps and draws the
 * VaporDriver once per frame. A measure reads lifting outlines, flag silhouettes, part boxes and
 * meshes on the main thread into a MeasureJob. Compute turns that job into an airframe and cover,
 * either at once in Rebuild or on a worker task in Remeasure, and Apply installs the result.
 * Between measures, MeasureFlex fits a rigid shift, a turn and a bend to the measured points; the
 * fit feeds the frame input and the drift residual that starts the next remeasure, while
 * CarryShape extrapolates the last two shapes. A static table maps each registered vessel to its
 * instance, and the public queries return the outlined parts nearest the edge rope.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using BrireRa.Aeronautic;
using Debug = UnityEngine.Debug;

namespace BrireRa
{
    // Wing vapor for one aircraft, drawn by the raymarch shader. The airframe
    // is read from the vessel itself: lifting outlines for the wings, part
    // boxes for the body and the nose and tail, the craft's meshes for the
    // cover. It is measured again when the wings move off the measured pose,
    // and rebuilt when the vessel's parts change.
    public class RaymarchVapor
    {
        /// <summary>
        /// Set false at the start of every Request and true only after OnPreCull has drawn, so it
        /// tells whether this frame's vapor reached the screen; Clear resets it as well.
        /// </summary>
        public bool Drawing { get; private set; }

        /// <summary>
        /// When the raymarch shader is missing, Prepare and Request both return at once, so nothing
        /// is built or drawn.
        /// </summary>
        public static bool Available { get { return VaporShaders.Raymarch != null; } }

        // Angle of attack in the wake's frame, radians; zero when the craft is
        // down or barely moving.
        public double AngleOfAttack(Vessel v)
        {
            // The frame comes from the last applied measure, so a query for another vessel, or one
            // made before any build, gets zero.
            if (!built || v != vessel || v.LandedOrSplashed) return 0;
            Vector3 vel = v.GetSrfVelocity();
            // Under 1 m/s (squared speed below 1) the angle is not taken and zero is returned.
            if (vel.sqrMagnitude < 1f) return 0;
            // Same wake frame Inputs uses: the root part's rotation composed with the root-local
            // frame from the measure.
            Quaternion q = v.rootPart.transform.rotation * frameLocal;
            Vector3 velC = -vel.normalized;
            // The oncoming flow is the reversed velocity; atan2 of its components on the frame's
            // up and right axes gives the angle in the plane where x runs nose to tail. For
            // example, components up 0.1 and right 1 give about 0.0997 rad.
            return Math.Atan2(Vector3.Dot(velC, q * Vector3.up), Vector3.Dot(velC, q * Vector3.right));
        }

        // Everything thicker than this, as a fraction of the outline's shorter
        // side, is a body part that wings hang off rather than a wing.
        private const float BodyThickness = 0.35f;

        // The aircraft that owns this instance, and the parts it was built
        // from.
        private VaporDriver driver;
        /// <summary>
        /// Null until the first Rebuild and again after Clear; Prepare compares each request's
        /// vessel against it.
        /// </summary>
        private Vessel vessel;
        public bool Primary = true;   // the first vessel; only it logs, probes and marks canard parts
        /// <summary>
        /// A value of -1 makes the first Prepare count as a change and rebuild.
        /// </summary>
        private int partCount = -1;
        /// <summary>
        /// Order-independent hash over every part's flightID; a different value means the craft's
        /// structure changed.
        /// </summary>
        private uint partSignature;
        /// <summary>
        /// Same hash over only the vapor-shaping parts; Prepare compares it to tell a structural
        /// change that leaves the vapor's inputs alone.
        /// </summary>
        private uint vaporSignature;
        /// <summary>
        /// True once an Apply has succeeded. Request draws nothing while it is false, and a failed
        /// remeasure clears it until the next rebuild.
        /// </summary>
        private bool built;
        /// <summary>
        /// True when the last measure was taken landed, splashed or under 30 m/s, when up was taken
        /// from the sky rather than the root part.
        /// </summary>
        private bool measuredGrounded;
        /// <summary>
        /// Set when that grounded measure had to reverse the up axis; on takeoff Prepare then
        /// rebuilds instead of reusing the airframe.
        /// </summary>
        private bool groundFrameFlipped;
        // The frame the wake was measured in, root-part local. Airframe
        // coordinates go through it on the way to world space.
        private Quaternion frameLocal;
        // Lifting outlines from the last measure and the parts that own them:
        // ropeOwners[i] owns outline i; the flag silhouettes listed after the
        // owned outlines have no owner.
        private List<SurfacePolygon> ropePolys;
        private List<Part> ropeOwners;
        // Part the rope was last read out on, and when to log it next.
        private Part lastLoggedRopePart;
        /// <summary>
        /// The rope probe logs at most once every 3 s.
        /// </summary>
        private float nextRopeLogTime;
        /// <summary>
        /// Read by For. RegisterLive overwrites the entry on every Request, and UnregisterLive
        /// removes it only while it still points at this instance.
        /// </summary>
        private static readonly Dictionary<Vessel, RaymarchVapor> live = new Dictionary<Vessel, RaymarchVapor>();
        /// <summary>
        /// flightIDs of the outlined parts that lie under the canard; only the primary instance
        /// clears and refills the set, on each Apply.
        /// </summary>
        public static readonly HashSet<uint> CanardParts = new HashSet<uint>();
        /// <summary>
        /// Stock lifting modules gathered in Rebuild. MeasureLoad sums their lift, and turns to FAR
        /// only when this list is empty.
        /// </summary>
        private readonly List<ModuleLiftingSurface> liftSurfaces = new List<ModuleLiftingSurface>();
        /// <summary>
        /// FAR's wing type and its force field, looked up by reflection once per process; farInit
        /// stops a repeat scan even when nothing was found.
        /// </summary>
        private static Type farWingType;
        private static System.Reflection.FieldInfo farWorldForce;
        private static bool farInit;
        // Measured points on the outlined parts: the part, the point in the
        // part's own frame, and where it sat in airframe axes at the measure.
        private readonly List<Part> flexParts = new List<Part>();
        private readonly List<Vector3> flexLocal = new List<Vector3>();
        private readonly List<Vector3> flexRest = new List<Vector3>();
        /// <summary>
        /// Normal equations for MeasureFlex's 8 unknowns: three shift terms, three turn terms and
        /// two bend terms. They are kept as fields so that every frame reuses the same arrays.
        /// </summary>
        private readonly double[,] flexNormal = new double[8, 8];
        private readonly double[] flexRight = new double[8];
        private readonly double[] flexRow = new double[8];
        private readonly double[] flexFit = new double[8];
        /// <summary>
        /// Linear and quadratic bend coefficients over the distance outboard of the wing root,
        /// eased toward each frame's fit and passed on as WingFlex.
        /// </summary>
        private Vector2 wingFlex;
        // The measured pose, in airframe axes around the root: a shift and a
        // small rotation vector, fitted over the measured points by least
        // squares. Zero on the ground, where the wings cannot move.
        private Vector3 flexShift;
        /// <summary>
        /// A rotation vector: its length is the angle in radians and its direction is the axis.
        /// </summary>
        private Vector3 flexTurn;
        /// <summary>
        /// Time constant of the exponential ease that moves the shown flex toward each new fit.
        /// </summary>
        private const float FlexEaseS = 0.08f;
        /// <summary>
        /// The smallest motion in metres that the flex may show; fits below it snap to zero.
        /// </summary>
        private const float FlexMinM = 0.01f;
        /// <summary>
        /// Handed to VaporMaterial before each draw as its step-scale cap.
        /// </summary>
        private const float GameStepScaleCap = 1.5f;
        /// <summary>
        /// Keeps the onPreCull handler from being added more than once; Destroy removes it.
        /// </summary>
        private bool hooked;
        private bool camerasLogged;
        private float nextLog;
        /// <summary>
        /// Frame of the last Request; OnPreCull draws only in that frame.
        /// </summary>
        private int requestedFrame = -1;
        /// <summary>
        /// Frame that last stepped the driver, so that several cameras or repeated culls in one
        /// frame advance the simulation once.
        /// </summary>
        private int steppedFrame = -1;
        /// <summary>
        /// A value of -1 makes the next StepDelta use Time.deltaTime; Rebuild sets it back to that.
        /// </summary>
        private float lastStepTime = -1f;
        // Pose drift gate: off when the swing fix is off. The residual is
        // measured either way and logged at the pulse.
        private float poseDriftSince = -1f;
        /// <summary>
        /// Worst distance in metres between a measured point's current place and the fitted model;
        /// Apply zeroes it.
        /// </summary>
        private float poseResidual;
        /// <summary>
        /// Static copy of the last residual, refreshed by each PoseMoved call, for readouts outside
        /// this instance.
        /// </summary>
        public static float PoseDriftNow;
        // How far the real wings have to move off the last measured pose
        // before the vapor is measured again, and for how long; shortly after
        // an apply a smaller residual is followed at once.
        private const float PoseDriftM = 0.1f;
        private const float PoseHoldS = 0.05f;
        private const float PoseFollowM = 0.03f;
        private const float PoseFollowS = 0.4f;
        /// <summary>
        /// Both times start 10 s in the past, so the follow window is closed before the first
        /// apply.
        /// </summary>
        private float lastMeasureTime = -10f;
        private float lastApplyTime = -10f;
        /// <summary>
        /// Off turns off the drift gate in PoseMoved and the shape carry in CarryShape.
        /// </summary>
        public static bool SwingFix = true;
        /// <summary>
        /// Off makes BrokenOff return false, so debris and uncommanded vessels get vapor too.
        /// </summary>
        public static bool HideBrokenOff = true;
        /// <summary>
        /// Per-request values kept from Request and passed through Inputs into the step.
        /// </summary>
        private float daylight;
        private float opacity;
        private float reachScale;
        // Cost of the last measure's stages, ms.
        private readonly double[] stageMs = new double[5];
        // Each side's wing reach at the last measure, and how the two compared
        // at the first one.
        private static string lastSideReach = "";
        /// <summary>
        /// A value of -1 means that no ratio has been taken for ratioVessel yet; SideToKeep records
        /// the first ratio it sees as the reference.
        /// </summary>
        private double firstRatio = -1d;
        /// <summary>
        /// The side currently in force: 0 for both, or +1 or -1 for one side only.
        /// </summary>
        private double loggedSideKeep;
        /// <summary>
        /// A side change seen once on a remeasure and waiting for confirmation; NaN when there is
        /// none.
        /// </summary>
        private double pendingSide = double.NaN;
        /// <summary>
        /// In SideToKeep, both sides are kept while the shorter reach is at least 45% of the
        /// longer, and at least 85% of the first build's ratio.
        /// </summary>
        private const float LostSideShare = 0.45f;
        private const float StumpShare = 0.85f;
        private Vessel ratioVessel;
        private bool remeasuring;           // inside a measure that read the real wings
        private float pendingMoved;         // distance that triggered the current run
        private float pendingStart;
        /// <summary>
        /// The background measure in flight. There is at most one, since Prepare starts a remeasure
        /// only when this is null, and Rebuild drops it.
        /// </summary>
        private MeasureJob pending;
        // The last two measured shapes, carried forward between measures.
        private const float CarryMaxS = 0.25f;
        /// <summary>
        /// CarryMaxM caps each extrapolated edge move; CarryMinM is the smallest deviation worth
        /// showing; CarryBlendS is the decay time of the jump offset.
        /// </summary>
        private const float CarryMaxM = 0.6f;
        private const float CarryMinM = 0.004f;
        private const float CarryBlendS = 0.06f;
        private WingShape lastShape;
        private WingShape prevShape;
        private float lastShapeAt;
        private float prevShapeAt;
        /// <summary>
        /// True while the shape last sent to the driver was an extrapolation rather than a measured
        /// shape.
        /// </summary>
        private bool carried;
        /// <summary>
        /// Set by Apply so that the next CarryShape captures an offset between the shown shape and
        /// the new reference.
        /// </summary>
        private bool newMeasure;
        /// <summary>
        /// The extrapolated arrays last sent to the driver; the next new measure is lined up
        /// against them.
        /// </summary>
        private float[] shownL;
        private float[] shownC;
        private float[] shownM;
        /// <summary>
        /// Offsets between the shown shape and the new extrapolation, decayed to zero over a few
        /// frames.
        /// </summary>
        private float[] offL;
        private float[] offC;
        private float[] offM;
        private bool haveOffset;
        /// <summary>
        /// Largest gap in metres between the carried shape and the measured one, for readouts
        /// outside this instance.
        /// </summary>
        public static float CarriedM;
        /// <summary>
        /// A flag whose largest triangle faces less than this much upward is skipped.
        /// </summary>
        private const float FlagMinNormalY = 0.5f;
        /// <summary>
        /// Meshes gathered once per airframe; cleared on a rebuild and whenever the part count
        /// changes while the vapor parts stay the same.
        /// </summary>
        private List<CraftMeshes.Cached> meshCache;

        /// <summary>
        /// Called by Request before drawing. Each call does at most one of these, in order: a
        /// rebuild, collecting a finished background measure, starting a remeasure, or the takeoff
        /// check.
        /// </summary>
        public void Prepare(Vessel v)
        {
            if (!Available || v == null || v.rootPart == null) return;
            // A different vessel, part count or whole-craft signature counts as a change.
            bool changed = v != vessel || v.parts.Count != partCount || PartSignature(v) != partSignature;
            // When only parts that do not shape the vapor changed, such as a dropped fuel tank,
            // the built airframe is kept.
            if (changed && v == vessel && built && VaporPartSignature(v) == vaporSignature)
            {
                partCount = v.parts.Count; partSignature = PartSignature(v);
                // The vapor's own lifting surfaces, command parts and flags are
                // unchanged, so every index stays; only the whole-craft count
                // and signature moved.
                meshCache = null;
                changed = false;
            }
            // Rebuild measures at once on this thread, so the rest of the decision waits for the
            // next call.
            if (changed) { Rebuild(v); return; }
            // A finished worker job is applied here on the main thread; while it runs, no new
            // remeasure starts and the takeoff check does not run.
            if (pending != null) { if (pending.Task.IsCompleted) FinishPending(); }
            else if (built && PoseMoved()) Remeasure(v);
            else if (measuredGrounded && !v.LandedOrSplashed && v.srfSpeed >= 30)
            {
                // A grounded measure whose up axis was turned to face the sky does not match the
                // flying frame, so the airframe is built from scratch.
                if (groundFrameFlipped) Rebuild(v);
                else
                {
                    // Clearing the flag stops this check from running again until the next
                    // grounded measure.
                    measuredGrounded = false;
                    Debug.Log("[VORTEX] wing vapor: takeoff reused unchanged airframe for " + v.vesselName);
                }
            }
        }
        /// <summary>
        /// Adds up every flightID times a fixed multiplier in unchecked uint arithmetic, which
        /// wraps on overflow. The result does not depend on part order.
        /// </summary>
        static uint PartSignature(Vessel v)
        {
            uint s = 0;
            for (int i = 0; i < v.parts.Count; i++) s += v.parts[i].flightID * 2654435761u;
            return s;
        }
        // Signature over only the parts that shape the vapor: lifting
        // surfaces, command parts and flags.
        static uint VaporPartSignature(Vessel v)
        {
            uint s = 0;
            for (int i = 0; i < v.parts.Count; i++)
            {
                var p = v.parts[i];
                // Uses the same multiplier as PartSignature, but adds only lifting surfaces,
                // command parts and flags.
                if (WingtipVortex.IsAeroSurface(p)
                    || p.FindModuleImplementing<ModuleCommand>() != null
                    || IsFlag(p))
                    s += p.flightID * 2654435761u;
            }
            return s;
        }

        // True once the vapor should remeasure: a residual past the follow
        // floor shortly after the last apply, or past the drift threshold for
        // the hold time. No drift gate with the swing fix off.
        bool PoseMoved()
        {
            // Published before the gate, so the readout follows the residual even with the swing
            // fix off.
            PoseDriftNow = poseResidual;
            float now = Time.time;
            if (!SwingFix) { poseDriftSince = -1; return false; }
            // Right after an apply, the smaller follow floor counts at once: 0.03 m of residual
            // within 0.4 s of the apply is enough, with no hold.
            if (now - lastApplyTime < PoseFollowS && poseResidual >= PoseFollowM) return true;
            // Any dip below 0.1 m clears the hold timer, so the drift has to build up again.
            if (poseResidual < PoseDriftM) { poseDriftSince = -1; return false; }
            // The first frame over the threshold stamps the time. A later call returns true once
            // 0.05 s have passed with no dip in between.
            if (poseDriftSince < 0) poseDriftSince = now;
            return now - poseDriftSince >= PoseHoldS;
        }

        /// <summary>
        /// Returns the elapsed milliseconds and restarts the watch, so consecutive calls time
        /// consecutive stages.
        /// </summary>
        static double Lap(Stopwatch w) { double ms = w.Elapsed.TotalMilliseconds; w.Restart(); return ms; }
        // How far the wing outlines reach either side, ahead of the last
        // quarter of the craft's length. Compared against what the first
        // build had rather than against one good wing: a vessel that begins
        // life with a folded wing and unfolds it has to keep the unfolded one.
        double SideToKeep(List<SurfacePolygon> surfaces, double noseX, double tailX)
        {
            // mid lies three quarters of the way from nose to tail; for nose 0 m and tail 12 m it
            // is 9 m.
            double pos = 0, neg = 0, mid = noseX + 0.75 * (tailX - noseX);
            foreach (var s in surfaces)
            {
                double sx = 0; for (int i = 0; i < s.X.Length; i++) sx += s.X[i] / s.X.Length;
                if (sx > mid) continue;   // tails are their own geometry
                for (int i = 0; i < s.Z.Length; i++)
                {
                    // pos and neg hold the farthest reach toward +z and toward -z among the
                    // outlines that are not skipped.
                    pos = Math.Max(pos, s.Z[i]);
                    neg = Math.Max(neg, -s.Z[i]);
                }
            }
            // Kept in a static string for Apply's log line.
            lastSideReach = pos.ToString("F1") + "/" + neg.ToString("F1");
            double big = Math.Max(pos, neg);
            // Ratio of the shorter reach to the longer one; it is 1 when no outline reaches either
            // side.
            double ratio = big > 0 ? Math.Min(pos, neg) / big : 1;
            if (firstRatio < 0) firstRatio = ratio;
            // With a first ratio of 0.9, both sides stay while the ratio is at least 0.765. A
            // later ratio of 0.6 falls under that, so only one side is kept.
            if (ratio >= LostSideShare && ratio >= StumpShare * firstRatio) return 0;
            // Keeps the longer side: +1 when +z reaches farther, otherwise -1.
            return neg < pos ? 1 : -1;
        }
        // Measures again in the background; FinishPending applies the result.
        void Remeasure(Vessel v)
        {
            // pendingMoved and pendingStart are read only by FinishPending's log line.
            pendingMoved = poseResidual;
            pendingStart = Time.time;
            remeasuring = true;
            // Only the main-thread reading runs here. The airframe keeps drawing as it was until
            // FinishPending applies the worker's result.
            try { Measure(v, true); }
            catch (Exception e) { pending = null; Debug.Log("[VORTEX] wing vapor: raymarch remeasure failed: " + e.Message); }
            finally { remeasuring = false; }
        }
        /// <summary>
        /// Extrapolates the drawn shape between measures from the last two measured shapes, so the
        /// vapor keeps moving at the rate the wings moved. A jump at each new measure is hidden by
        /// a decaying offset.
        /// </summary>
        void CarryShape()
        {
            // Needs a co-moving pair, and Apply keeps prevShape only for a quick remeasure.
            if (lastShape == null || prevShape == null || !SwingFix) return;
            float dt = lastShapeAt - prevShapeAt;
            // k is the time since the last measure, capped at 0.25 s, over the interval between
            // the two measures. With measures 0.1 s apart and 0.05 s elapsed, k is 0.5, so half of
            // the last change is added. Intervals of 0.02 s or less give k = 0.
            float k = dt > 0.02f ? Mathf.Min(Time.time - lastShapeAt, CarryMaxS) / dt : 0f;
            // The shape arrays are read at 64 stations.
            int n = 64;
            float[] L = new float[n], C = new float[n], M = new float[n];
            for (int i = 0; i < n; i++)
            {
                // The leading and trailing edges are extrapolated separately and the chord is
                // rebuilt from them. Each move is clamped to ±0.6 m.
                float lead = lastShape.LeadingM[i], tail = lead + lastShape.ChordM[i];
                float mid = lastShape.MidM[i];
                float le = Mathf.Clamp((lead - prevShape.LeadingM[i]) * k, -CarryMaxM, CarryMaxM);
                float te = Mathf.Clamp((tail - prevShape.LeadingM[i] - prevShape.ChordM[i]) * k, -CarryMaxM, CarryMaxM);
                float md = Mathf.Clamp((mid - prevShape.MidM[i]) * k, -CarryMaxM, CarryMaxM);
                L[i] = lead + le;
                // The chord floor of 0.05 m keeps the trailing edge behind the leading edge.
                C[i] = Mathf.Max(tail + te - L[i], 0.05f);
                M[i] = mid + md;
            }
            // New reference must line up with the previous output so the blend
            // doesn't jump: capture the offset once now and decay it.
            if (newMeasure)
            {
                newMeasure = false;
                // An offset is needed only if the previous frame showed a carried shape; otherwise
                // the new measure is shown as it is.
                haveOffset = carried && shownL != null;
                if (haveOffset)
                {
                    offL = new float[n]; offC = new float[n]; offM = new float[n];
                    for (int i = 0; i < n; i++) { offL[i] = shownL[i] - L[i]; offC[i] = shownC[i] - C[i]; offM[i] = shownM[i] - M[i]; }
                }
            }
            if (haveOffset)
            {
                // At 60 fps (dt about 0.0167 s) the decay factor is about 0.757 per frame.
                float decay = Mathf.Exp(-Time.deltaTime / CarryBlendS), max = 0f;
                for (int i = 0; i < n; i++)
                {
                    L[i] += offL[i]; C[i] = Mathf.Max(C[i] + offC[i], 0.05f); M[i] += offM[i];
                    offL[i] *= decay; offC[i] *= decay; offM[i] *= decay;
                    max = Mathf.Max(max, Mathf.Abs(offL[i]), Mathf.Abs(offC[i]), Mathf.Abs(offM[i]));
                }
                // The offset is dropped once every element is below 2 mm.
                if (max < 0.002f) haveOffset = false;
            }
            float extra = 0f;
            for (int i = 0; i < n; i++)
                extra = Mathf.Max(extra, Mathf.Abs(L[i] - lastShape.LeadingM[i]), Mathf.Abs(C[i] - lastShape.ChordM[i]), Mathf.Abs(M[i] - lastShape.MidM[i]));
            // extra is the largest deviation of the result from the last measured shape.
            CarriedM = extra;

            // Below 4 mm the measured shape is shown. It is sent once when leaving a carried
            // state, and shownL is cleared so that the next new measure gets no offset.
            if (extra < CarryMinM) { if (carried) { driver.SetShape(lastShape); carried = false; shownL = null; } return; }
            // A copy, so that lastShape stays the unaltered reference for later frames.
            var s = lastShape.Copy();
            s.LeadingM = L; s.ChordM = C; s.MidM = M;
            driver.SetShape(s);
            carried = true; shownL = L; shownC = C; shownM = M;
        }
        void FinishPending()
        {
            // pending is cleared before Apply, so an exception cannot leave the same job to be
            // applied again.
            MeasureJob j = pending; pending = null;
            var w = Stopwatch.StartNew();
            remeasuring = true;
            // With remeasuring set, Apply uses the remeasure rules: a side change must be
            // confirmed, the co-moving shape pair is kept, and logging happens only in verbose
            // mode. A failure clears built, and Request draws nothing until a later rebuild.
            try { built = Apply(j); }
            catch (Exception e) { built = false; Debug.Log("[VORTEX] wing vapor: raymarch remeasure failed: " + e.Message); }
            finally { remeasuring = false; }
            if (VortexLiftVaporAddon.Verbose)
                Debug.Log(string.Format("[VORTEX] wing vapor: wings moved {0:F2} m off the measured pose, airframe again {1:F0} ms later; main thread {2:F1} ms (read {3:F1}: outlines {4:F1}, body {5:F1}, meshes {6:F1}; apply {7:F1}), worker {8:F0} ms (airframe {9:F0} incl. flatten {10:F0}, cover {11:F0}, size {12:F0}, body {13:F0}, prepare {14:F0}) for {15}",
                    pendingMoved, (Time.time - pendingStart) * 1000, j.MainMs + w.Elapsed.TotalMilliseconds, j.MainMs, j.OutlineMs, j.BodyMs, j.MeshMs, w.Elapsed.TotalMilliseconds,
                    j.BuildMs + j.CoverMs + j.FinishMs, j.BuildMs, j.FlattenMs, j.CoverMs, j.SizeMs, j.BodyBuildMs, j.PrepareMs, j.V.vesselName));
        }
        // Debris and the like the game keeps alive: those vessel types, or
        // anything without a command part.
        public static bool BrokenOff(Vessel v)
        {
            if (!HideBrokenOff) return false;
            var t = v.vesselType;
            if (t == VesselType.Debris || t == VesselType.SpaceObject || t == VesselType.Unknown ||
                t == VesselType.EVA || t == VesselType.Flag || t == VesselType.DroppedPart) return true;
            // Any part with a command module keeps the vessel; a vessel with none counts as broken
            // off.
            for (int i = 0; i < v.parts.Count; i++)
                if (v.parts[i] != null && v.parts[i].Modules.Contains("ModuleCommand")) return false;
            return true;
        }
        public void Request(Vessel v, float daylight, float opacity, float reachScale)
        {
            // Cleared first, so every early return reports that nothing was drawn.
            Drawing = false;
            if (!Available || v == null || v.rootPart == null || BrokenOff(v)) return;
            // Registered before Prepare, so For finds this instance even when no airframe is
            // built.
            RegisterLive(v);
            Prepare(v);
            if (!built) return;
            this.daylight = daylight;
            this.opacity = opacity;
            this.reachScale = reachScale;
            // Only this frame's camera callbacks draw, so a stale request
            // never does.
            requestedFrame = Time.frameCount;
            // The handler runs for every camera; OnPreCull filters the calls down to one per
            // frame.
            if (!hooked) { Camera.onPreCull += OnPreCull; hooked = true; }
        }
        void OnPreCull(Camera cam)
        {
            // Draws only for a request made in this same frame.
            if (requestedFrame != Time.frameCount || vessel == null || vessel.rootPart == null) return;
            var main = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            if (cam != main) return;       // draws only under the main flight camera
            // Further culls in the same frame return here, so the driver takes one time step per
            // frame.
            if (steppedFrame == Time.frameCount) return;
            steppedFrame = Time.frameCount;   // one step per frame whatever the draw count is
            var input = Inputs();
            // The driver settings are set again before every step: only the wing effect is on,
            // with no upstream mapping, and baseline humidity and offset.
            driver.MaxSteps = VaporQuality.MaxSteps(3);
            driver.Effects.TipVortices = false;
            driver.Effects.Cone = false;
            driver.Effects.Wing = true;
            driver.UpstreamMapping = false;
            driver.Humidity = KspBaseline.Humidity;
            driver.OffsetK = KspBaseline.OffsetK;
            // The carried shape has to be set before Step so that this step uses it.
            CarryShape();
            driver.Step(input);
            if (Primary) LogRopeProbe();
            if (driver.Visible)
            {
                if ((cam.depthTextureMode & DepthTextureMode.Depth) == 0) cam.depthTextureMode |= DepthTextureMode.Depth;
                VaporMaterial.StepScaleCap = GameStepScaleCap;
                driver.Draw(cam, vessel.rootPart.gameObject.layer);
                Drawing = true;
                Log(cam);
            }
        }
        Vector3 SunTint() { return Sunlight.Tint(SunElevation()); }
        float SunElevation()
        {
            float e; Sunlight.Fraction(vessel, out e); return e;
        }
        /// <summary>
        /// Builds the step input. The pose comes from the root part and the measured frame,
        /// corrected by the fitted flex; the sun direction runs from the vessel's centre of mass to
        /// the planetarium's sun, or straight up when there is none.
        /// </summary>
        VaporFrameInput Inputs()
        {
            var t = vessel.rootPart.transform;
            var q = t.rotation * frameLocal;
            Vector3 sun = Vector3.up;
            var body = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            if (body != null)
            {
                var d = (Vector3)(body.position - vessel.CoMD);
                sun = d.normalized;
            }
            // Must run before the pose below, because it updates flexShift and flexTurn.
            MeasureFlex(t.position, q);
            // Turns the rotation vector into a quaternion, with its length as the angle in degrees
            // about its own axis; a zero vector gives identity.
            Quaternion twist = flexTurn == Vector3.zero ? Quaternion.identity : Quaternion.AngleAxis(flexTurn.magnitude * Mathf.Rad2Deg, flexTurn);
            return new VaporFrameInput
            {
                Position = t.position + q * flexShift, Attitude = q * twist,
                Velocity = vessel.GetSrfVelocity(),
                RawLoadG = MeasureLoad(q * Vector3.up),
                AltitudeM = vessel.altitude,
                SunDirection = sun, Daylight = daylight, SunTint = SunTint(),
                SkyScale = Sunlight.Slant(SunElevation()),
                Opacity = opacity, ReachScale = reachScale, Dt = StepDelta(),
                Grounded = vessel.LandedOrSplashed, GearDown = vessel.ActionGroups[KSPActionGroup.Gear],
                WingFlex = wingFlex,
            };
        }
        float StepDelta()
        {
            // Every callback's own delta, unfiltered: pauses and speed-ups are
            // the game's time and are meant to show.
            float now = Time.time;
            // The first step after a rebuild uses Time.deltaTime. Steps at 10.00 s and 10.05 s
            // give 0.05 s.
            float dt = lastStepTime < 0 ? Time.deltaTime : now - lastStepTime;
            lastStepTime = now;
            return dt;
        }
        // The aircraft's motion off its measured form: a least-squares fit over
        // the measured points of a rigid shift and turn, plus a bend that grows
        // outboard of the wing root.
        void MeasureFlex(Vector3 origin, Quaternion attitude)
        {
            var shape = driver != null ? driver.Shape : null;
            // With fewer than 8 measured points, or while landed or splashed, all flex is zeroed.
            if (shape == null || flexParts.Count < 8 || vessel.LandedOrSplashed) { wingFlex = Vector2.zero; flexShift = flexTurn = Vector3.zero; return; }
            var toCanonical = Quaternion.Inverse(attitude);
            var centre = Vector3.zero;
            for (int i = 0; i < flexRest.Count; i++) centre += flexRest[i];
            centre /= flexRest.Count;
            const int U = 8;
            Array.Clear(flexNormal, 0, U * U);
            Array.Clear(flexRight, 0, U);
            for (int i = 0; i < flexParts.Count; i++)
            {
                if (flexParts[i] == null) continue;
                var restPt = flexRest[i];
                var armFit = restPt - centre;
                // The point's displacement from its rest place, in airframe axes.
                var cur = toCanonical * (flexParts[i].transform.TransformPoint(flexLocal[i]) - origin) - restPt;
                // Distance outboard of the wing root; the bend terms act on y only. A point at z =
                // 5 m with a 1 m root span has past = 4, so its bend is a·4 + b·16.
                double past = Math.Max(Math.Abs(restPt.z) - shape.RootSpanM, 0.0);
                for (int c = 0; c < 3; c++)
                {
                    Array.Clear(flexRow, 0, U);
                    flexRow[c] = 1.0;
                    // The rows follow the small-rotation model displacement = shift + turn × arm.
                    // For example, the x row is turn.y·arm.z − turn.z·arm.y.
                    if (c == 0) { flexRow[4] = armFit.z; flexRow[5] = -armFit.y; }
                    else if (c == 1) { flexRow[3] = -armFit.z; flexRow[5] = armFit.x; flexRow[6] = past; flexRow[7] = past * past; }
                    else { flexRow[3] = armFit.y; flexRow[4] = -armFit.x; }
                    for (int a = 0; a < U; a++)
                    {
                        // Zero entries add nothing to the sums, so they are skipped.
                        if (flexRow[a] == 0) continue;
                        flexRight[a] += flexRow[a] * cur[c];
                        for (int b = 0; b < U; b++)
                            flexNormal[a, b] += flexRow[a] * flexRow[b];
                    }
                }
            }
            // For a degenerate point set the solve fails, and the previous pose and residual stay
            // as they were.
            if (!Solve(flexNormal, flexRight, flexFit)) return;
            // Uses the raw fit rather than the eased values, so the drift gate sees the real
            // wings.
            poseResidual = FlexResidual(toCanonical, origin, centre);
            var twistT = new Vector3((float)flexFit[3], (float)flexFit[4], (float)flexFit[5]);
            // The fit is s + ω×(r − c), which is the same as (s − ω×c) + ω×r, so the shift about
            // the root is s − ω×c.
            var shiftT = new Vector3((float)flexFit[0], (float)flexFit[1], (float)flexFit[2]) - Vector3.Cross(twistT, centre);
            var waveT = new Vector2((float)flexFit[6], (float)flexFit[7]);
            float semispan = (float)Math.Max(shape.SemispanM - shape.RootSpanM, 0.0);
            float armSpan = Mathf.Max(semispan + (float)shape.RootSpanM, 1f);
            // Tip bend is (a + b·semispan)·semispan. With a = 0.001, b = 0 and a 5 m semispan it
            // is 5 mm, under 1 cm, so the bend is dropped.
            if (Mathf.Abs((waveT.x + waveT.y * semispan) * semispan) < FlexMinM) waveT = Vector2.zero;
            // The turn is judged by the motion it gives at the wingtip, |ω|·armSpan.
            if (shiftT.magnitude < FlexMinM && twistT.magnitude * armSpan < FlexMinM)
            { shiftT = Vector3.zero; twistT = Vector3.zero; }
            // ease = 1 − exp(−dt/0.08); at dt = 0.02 s that is about 0.22 of the way per frame.
            float ease = 1 - Mathf.Exp(-Time.deltaTime / FlexEaseS);
            wingFlex = Vector2.Lerp(wingFlex, waveT, ease);
            flexShift = Vector3.Lerp(flexShift, shiftT, ease);
            flexTurn = Vector3.Lerp(flexTurn, twistT, ease);
        }
        /// <summary>
        /// Returns the largest distance between any live point's actual displacement and the fitted
        /// model. PoseMoved compares it with 0.1 m and, right after an apply, with 0.03 m.
        /// </summary>
        float FlexResidual(Quaternion toCanonical, Vector3 origin, Vector3 centre)
        {
            var shape = driver.Shape;
            var twist = new Vector3((float)flexFit[3], (float)flexFit[4], (float)flexFit[5]);
            var shift = new Vector3((float)flexFit[0], (float)flexFit[1], (float)flexFit[2]);
            float worst = 0f;
            for (int i = 0; i < flexParts.Count; i++)
            {
                if (flexParts[i] == null) continue;
                var rest = flexRest[i];
                var arm = rest - centre;
                var cur = toCanonical * (flexParts[i].transform.TransformPoint(flexLocal[i]) - origin) - rest;
                double past = Math.Max(Math.Abs(rest.z) - shape.RootSpanM, 0.0);
                var model = shift + Vector3.Cross(twist, arm) + new Vector3(0f, (float)((flexFit[6] + flexFit[7] * past) * past), 0f);
                worst = Mathf.Max(worst, (cur - model).magnitude);
            }
            return worst;
        }
        // Gaussian elimination with partial pivoting on copies; fails closed on
        // a singular system rather than guessing a rigid fix.
        static bool Solve(double[,] m, double[] rhs, double[] x)
        {
            // The size comes from rhs, so m must be at least k by k. A pivot below 1e-9 returns
            // false and leaves x partly written.
            int k = rhs.Length;
            var a = (double[,])m.Clone();
            var b = (double[])rhs.Clone();
            for (int i = 0; i < k; i++)
            {
                int p = i;
                for (int r = i + 1; r < k; r++) if (Math.Abs(a[r, i]) > Math.Abs(a[p, i])) p = r;
                if (Math.Abs(a[p, i]) < 1e-9) return false;
                if (p != i)
                {
                    for (int c = 0; c < k; c++) { var t = a[i, c]; a[i, c] = a[p, c]; a[p, c] = t; }
                    var tb = b[i]; b[i] = b[p]; b[p] = tb;
                }
                for (int r = i + 1; r < k; r++)
                {
                    double f = a[r, i] / a[i, i];
                    for (int c = i; c < k; c++) a[r, c] -= f * a[i, c];
                    b[r] -= f * b[i];
                }
            }
            // Back substitution over the upper-triangular system.
            for (int i = k - 1; i >= 0; i--)
            {
                double s = b[i];
                for (int c = i + 1; c < k; c++) s -= a[i, c] * x[c];
                x[i] = s / a[i, i];
            }
            return true;
        }
        static void InitFar()
        {
            // Runs once; if FAR is not loaded at the first call, it is never looked up again.
            if (farInit) return;
            farInit = true;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The false argument makes GetType return null rather than throw when the type is
                // absent.
                var t = a.GetType("ferram4.FARWingAerodynamicModel", false);
                if (t == null) continue;
                farWingType = t;
                farWorldForce = t.GetField("worldSpaceForce");
                return;
            }
        }
        // What the wings lift along the wake's up, in g: the stock lifting
        // surfaces' forces, else FAR's wing forces, else the vessel's own
        // acceleration with gravity taken out.
        float MeasureLoad(Vector3 up)
        {
            var g = (Vector3)FlightGlobals.getGeeForceAtPosition(vessel.CoM);
            // Lift is divided by weight, so the ratio is in g.
            float weight = vessel.GetTotalMass() * g.magnitude;
            float raw;
            if (liftSurfaces.Count > 0)
            {
                float load = 0f;
                for (int i = 0; i < liftSurfaces.Count; i++)
                    if (liftSurfaces[i] != null) load += Vector3.Dot(liftSurfaces[i].liftForce, up);
                // Zero weight gives a load of zero.
                raw = weight > 0.001f ? load / weight : 0f;
            }
            else
            {
                InitFar();
                // FAR's own model state, the same records its surfaces apply
                // to the rigidbodies.
                float load = 0f; bool found = false;
                if (farWingType != null && farWorldForce != null)
                    foreach (var p in vessel.parts)
                    {
                        if (p.Modules == null) continue;
                        foreach (var m in p.Modules)
                        {
                            if (m == null || !farWingType.IsInstanceOfType(m)) continue;
                            var w = (Vector3)farWorldForce.GetValue(m);
                            load += Vector3.Dot(w, up);
                            found = true;
                        }
                    }
                // The fallback is the vessel's acceleration minus gravity, along up, over g. In
                // level flight with no acceleration that is 9.81/9.81, or 1 g.
                raw = found && weight > 0.001f ? load / weight : Vector3.Dot((Vector3)vessel.acceleration - g, up) / Mathf.Max(g.magnitude, 0.01f);
            }
            return Mathf.Clamp(raw, -50f, 50f);  // a spike has no business here
        }
        void Log(Camera cam)
        {
            // The camera list is logged once per primary instance.
            if (Primary && !camerasLogged)
            {
                camerasLogged = true;
                Debug.Log("[VORTEX] wing vapor: colour space " + QualitySettings.activeColorSpace);
                foreach (var c in Camera.allCameras)
                    Debug.Log(string.Format("[VORTEX] wing vapor: camera {0}: near {1} far {2} depth {3} mask 0x{4:X} {5}",
                        c.name, c.nearClipPlane, c.farClipPlane, c.depth, c.cullingMask, c == cam ? "(vapor drawn here)" : ""));
            }
            // The verbose status line is logged at most every 2 s.
            if (!Primary || !VortexLiftVaporAddon.Verbose || Time.time < nextLog) return;
            nextLog = Time.time + 2f;
            var field = driver.State.Field;
            var ext = driver.BoxMax - driver.BoxMin;
            Debug.Log(string.Format("[VORTEX] wing vapor: raymarch: {0:F0} m/s alpha {1:F1} lift {2:F1} g (field {3:F1} g at {4:F1} deg) ",
                    driver.Speed, driver.Alpha * 180 / Math.PI, driver.LoadG, KspBaseline.FieldLoad(driver.EffectiveLoad), driver.Flight.AngleOfAttackRad * 180 / Math.PI) +
                string.Format("beta {0:F1} roll {1:F2} rad/s, alt {2:F0} m, ", driver.Beta * 180 / Math.PI, driver.RollRate, driver.Altitude) +
                string.Format("pose drift {0:F2} m, ", poseResidual) +
                string.Format("bounds wing {0:F2} edge {1:F2} cone {2:F2} m, box {3}, step x{4:F2} detail {5}, steps {6}",
                    field.WingBoundM, field.EdgeBoundM, field.ConeBoundM, ext, driver.StepScale, driver.Detail, driver.MaxSteps));
        }
        // A fresh airframe for the vessel: signatures, the driver and the
        // lifting surfaces read again, then measured on the spot.
        void Rebuild(Vessel v)
        {
            var sw = Stopwatch.StartNew();
            // Drops any worker job in flight; that job may still finish, but it is never applied.
            pending = null;
            meshCache = null; lastShape = prevShape = null;
            vessel = v; partCount = v.parts.Count;
            partSignature = PartSignature(v); vaporSignature = VaporPartSignature(v); built = false;
            if (driver == null) driver = new VaporDriver(VaporShaders.Raymarch);
            // The driver is reset at every rebuild, and created only once.
            driver.Reset();
            lastStepTime = -1f;
            liftSurfaces.Clear();
            foreach (var p in v.parts)
            {
                var lss = p.FindModuleImplementing<ModuleLiftingSurface>();
                if (lss != null) liftSurfaces.Add(lss);
            }
            // Measures synchronously. A failure leaves built false, so nothing is drawn until the
            // next change.
            try { built = Measure(v); }
            catch (Exception e) { Debug.Log("[VORTEX] wing vapor: raymarch airframe failed: " + e.Message); }
            Debug.Log(string.Format("[VORTEX] wing vapor: airframe build {0:F1} ms for {1}, {2} parts, grounded {3}",
                sw.Elapsed.TotalMilliseconds, v.vesselName, partCount, measuredGrounded));
        }
        /// <summary>
        /// Runs on a worker for a remeasure, or inline for a rebuild. It writes only into the job.
        /// </summary>
        static void Compute(MeasureJob j)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                // Flattening runs on a task of its own alongside AirframeBuilder.Build; the two
                // are joined through Result before the cover is built.
                var fTask = Task.Run(() => { var w = Stopwatch.StartNew(); var f = Flatten(j.Meshes, j.ToCanonical, j.Origin); j.FlattenMs = w.Elapsed.TotalMilliseconds; return f; });
                j.Ok = AirframeBuilder.Build(j.Surfaces, j.NoseX, j.TailX, j.Radius, j.Height, j.MassKg, out j.Airframe, out j.Shape);
                j.BuildMs = Lap(sw);
                // The join comes before the Ok check, so the flatten task never outlives Compute;
                // Meshes is cleared after it.
                var tris = fTask.Result; j.Meshes = null;
                if (!j.Ok) return;
                j.Shape.Cover = WingCover.Build(tris, j.Surfaces, j.Airframe.RootSpanM, 0.7);
                j.CoverMs = Lap(sw);
                WingCover.SizeBody(j.Shape.Cover, j.Airframe);
                j.SizeMs = Lap(sw);
                if (j.Shape.Cover != null) j.Shape.Cover.BuildBody(j.Shape);
                j.BodyBuildMs = Lap(sw);
                KspBaseline.Prepare(j.Shape);
                j.PrepareMs = Lap(sw);
                j.FinishMs = j.SizeMs + j.BodyBuildMs + j.PrepareMs;
            }
            catch (Exception e) { j.Error = e; }
        }
        // One measuring pass: the axes, the wing outlines, the body and the
        // meshes are read on the main thread; the airframe is built here or,
        // for a remeasure, on a worker.
        bool Measure(Vessel v, bool background = false)
        {
            var sw = Stopwatch.StartNew(); float at = Time.time;
            var root = v.rootPart.transform;
            // The mean of all part positions, used only to judge where the command parts lie.
            Vector3 c = Vector3.zero;
            foreach (var p in v.parts) c += p.transform.position;
            c /= Mathf.Max(v.parts.Count, 1);
            // Forward is the root's forward when the parts spread along it at least 95% as far as
            // along the root's up; otherwise it is the root's up.
            Vector3 fwd = Spread(v, root.forward) >= 0.95f * Spread(v, root.up) ? Vector3.forward : Vector3.up;
            float commandLean = 0f; int cmds = 0;
            foreach (var p in v.parts)
            {
                if (p.FindModuleImplementing<ModuleCommand>() == null) continue;
                commandLean += Vector3.Dot(p.transform.position - c, root.TransformDirection(fwd));
                cmds++;
            }
            // Forward is flipped so that the command parts, taken together, lie ahead of the
            // centre.
            if (cmds > 0 && commandLean < 0) fwd = -fwd;
            // For fwd = forward this gives +y; for fwd = up it gives −z.
            Vector3 up = Vector3.Cross(fwd, Vector3.right).normalized;
            // Speeds under 30 m/s count as grounded here even in the air.
            bool grounded = v.LandedOrSplashed || v.srfSpeed < 30;
            // A grounded frame whose up points into the ground is turned to face the sky.
            bool flipped = grounded && Vector3.Dot(root.TransformDirection(up), v.upAxis) < 0;
            if (flipped) up = -up;
            var localFrame = CanonicalFrame.FromAxes(fwd, up);
            var frame = root.rotation * localFrame;
            var inv = Quaternion.Inverse(frame);
            Vector3 origin = root.position, upNow = frame * Vector3.up;
            var job = new MeasureJob { At = at, V = v, Frame = localFrame, Grounded = grounded, Flipped = flipped };
            // Stamped when the main-thread reading starts, not when the result is applied.
            lastMeasureTime = Time.time;
            var stage = Stopwatch.StartNew();
            var outlines = new List<SurfacePolygon>();
            var owners = new List<Part>();
            var inHull = new HashSet<Part>();
            var aero = AeroState.Read(v, -upNow);
            foreach (var ps in aero)
            {
                if (BDArmoryCraft.IsWingStore(ps.part, upNow)) continue;   // stores hung on a wing
                var box = ps.box;
                if (box == null || box.planform == null || box.planform.hull == null || box.planform.hull.Length < 3) continue;
                var pf = box.planform;
                // An outline 4 m by 1 m with a thickness of 0.5 m exceeds 0.35 m, so it is treated
                // as body.
                float span = Mathf.Min(pf.gridMax.x - pf.gridMin.x, pf.gridMax.y - pf.gridMin.y);
                if (pf.thickness > BodyThickness * span) continue;   // a body part that wings hang off, not a wing
                inHull.Add(ps.part);
                var boxFrame = box.Frame();
                int hn = pf.hull.Length;
                var poly = new SurfacePolygon
                {
                    X = new double[hn], Y = new double[hn], Z = new double[hn],
                    ThicknessM = pf.thickness,
                };
                for (int k = 0; k < hn; k++)
                {
                    var w = boxFrame.ToWorld(pf.hull[k]);
                    var p = inv * (w - origin);   // root-local, the drawing frame's own reference
                    poly.X[k] = p.x; poly.Y[k] = p.y; poly.Z[k] = p.z;
                    // Every hull vertex becomes a flex point: its part, its place in the part's
                    // frame, and its rest place in airframe axes.
                    job.FlexParts.Add(ps.part);
                    job.FlexLocal.Add(ps.part.transform.InverseTransformPoint(w));
                    job.FlexRest.Add(p);
                }
                // How flat to the wake the outline lies: 1 when its normal is along up.
                poly.NormalY = Mathf.Abs(Vector3.Dot(boxFrame.n, upNow));
                outlines.Add(poly);
                // owners[i] owns outlines[i]; the flags appended below get no entry.
                owners.Add(ps.part);
            }
            // Flags are appended after the owned outlines, so owners stays shorter than outlines.
            int flags = AddWingFlags(v, inHull, outlines, inv, origin);
            stageMs[0] = Lap(stage);
            double noseX = double.PositiveInfinity, tailX = double.NegativeInfinity;
            double radius = 0, height = 0, wsum = 0;
            foreach (var p in v.parts)
            {
                if (BDArmoryCraft.IsWingStore(p, upNow)) continue;   // stores hung on a wing
                var box = AeroState.GetBox(p);
                if (box == null || box.t == null) continue;
                var lmin = Vector3.positiveInfinity; var lmax = Vector3.negativeInfinity;
                // The bits of i pick the sign of each extent, giving the 8 box corners.
                for (int i = 0; i < 8; i++)
                {
                    var l = box.center + Vector3.Scale(box.extents, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
                    var a = inv * (box.t.TransformPoint(l) - origin);
                    lmin = Vector3.Min(lmin, a); lmax = Vector3.Max(lmax, a);
                }
                noseX = Math.Min(noseX, lmin.x); tailX = Math.Max(tailX, lmax.x);   // every part counts, wings and nacelles included
                if (inHull.Contains(p)) continue;   // the wings themselves are flat, not a fuselage
                float lz = (lmin.z + lmax.z) / 2f;
                float hz = (lmax.z - lmin.z) / 2f;
                // Only parts on the centreline count toward the body section,
                // so off-axis pods and drop tanks stay out.
                if (Mathf.Abs(lz) > Mathf.Max(hz, 0.5f)) continue;
                // The body radius is half the smaller cross-section side of the widest centreline
                // part.
                radius = Math.Max(radius, 0.5 * Math.Min(lmax.y - lmin.y, lmax.z - lmin.z));
                // Body height as the box-volume-weighted mean of the parts'
                // centres.
                double w = (lmax.x - lmin.x) * (lmax.y - lmin.y) * (lmax.z - lmin.z);
                height += w * (lmin.y + lmax.y) / 2; wsum += w;
            }
            // No part had a box, so nothing is measured and no job is made.
            if (double.IsInfinity(noseX)) return false;
            if (wsum > 0) height /= wsum;
            stageMs[1] = Lap(stage);
            job.OutlineMs = stageMs[0]; job.BodyMs = stageMs[1];
            job.Surfaces = outlines; job.Owners = owners; job.Flags = flags; job.Pods = cmds;
            job.NoseX = noseX; job.TailX = tailX; job.Radius = radius; job.Height = height;
            // The vessel's mass is in tonnes, so it is converted to kg.
            job.MassKg = v.GetTotalMass() * 1000;
            // The meshes are read here; the worker only sees the snapshot.
            var msw = Stopwatch.StartNew(); job.Meshes = Triangles(v, inv); job.MeshMs = msw.Elapsed.TotalMilliseconds;
            job.ToCanonical = inv; job.Origin = origin;
            job.MainMs = sw.Elapsed.TotalMilliseconds;
            if (background)
            {
                // The airframe stays as it was, so the vapor keeps drawing until FinishPending
                // applies the job.
                job.Task = Task.Run(() => Compute(job));
                pending = job;
                return built;
            }
            Compute(job);
            return Apply(job);
        }
        bool Apply(MeasureJob job)
        {
            Vessel v = job.V;
            // Exceptions from Compute are rethrown here, for the caller's catch to log.
            if (job.Error != null) throw job.Error;
            if (!job.Ok)
            {
                Debug.Log(string.Format("[VORTEX] wing vapor: raymarch: no wing found on {0} ({1} lifting outlines)", v.vesselName, job.Surfaces.Count));
                return false;
            }
            var airframe = job.Airframe;
            var shape = job.Shape;
            var polys = job.Surfaces;
            var owners = job.Owners;
            // The rope and wing-part queries switch to the new outlines from here on.
            ropePolys = polys; ropeOwners = owners;
            frameLocal = job.Frame;
            measuredGrounded = job.Grounded;
            groundFrameFlipped = job.Flipped;
            flexParts.Clear();
            flexLocal.Clear();
            flexRest.Clear();
            flexParts.AddRange(job.FlexParts);
            flexLocal.AddRange(job.FlexLocal);
            flexRest.AddRange(job.FlexRest);
            // The new points define a new rest pose, so the fit and its residual start from zero.
            poseResidual = 0f; poseDriftSince = -1; wingFlex = Vector2.zero; flexShift = flexTurn = Vector3.zero;
            stageMs[0] = job.MainMs; stageMs[1] = 0; stageMs[2] = job.BuildMs;
            stageMs[3] = job.CoverMs; stageMs[4] = job.FinishMs;
            // SideToKeep's reference ratio belongs to one vessel; a different vessel starts over.
            if (ratioVessel != v) { ratioVessel = v; firstRatio = -1; }
            double sideKeep = SideToKeep(polys, job.NoseX, job.TailX);
            // On a remeasure a new side has to come out twice in a row before
            // it is taken.
            if (remeasuring && sideKeep != loggedSideKeep)
            {
                if (sideKeep != pendingSide) { pendingSide = sideKeep; sideKeep = loggedSideKeep; }
            }
            else pendingSide = double.NaN;
            airframe.SideKeep = sideKeep;
            // Logs whenever the side changes, and always on a full measure.
            if (!remeasuring || airframe.SideKeep != loggedSideKeep)
            {
                loggedSideKeep = airframe.SideKeep;
                if (airframe.SideKeep != 0)
                    Debug.Log("[VORTEX] wing vapor: one wing is gone on " + v.vesselName + ", vapor kept on the " + (airframe.SideKeep > 0 ? "+" : "-") + " side only (reach " + lastSideReach + " m)");
                else
                    Debug.Log("[VORTEX] wing vapor: side reach " + lastSideReach + " m on " + v.vesselName);
            }
            if (Primary) CanardParts.Clear();
            if (Primary && shape.Canard != null)
            {
                for (int i = 0; i < owners.Count; i++)
                    if (UnderCanard(shape.Canard, polys[i])) CanardParts.Add(owners[i].flightID);
            }
            driver.SetAirframe(airframe, shape);
            lastApplyTime = Time.time;
            // Keep the pre-apply shape for co-moving carry blend.
            bool comove = lastShape != null && remeasuring && Math.Abs(lastShape.SemispanM - shape.SemispanM) < 0.05
                && job.At - lastShapeAt < CarryMaxS;
            prevShape = comove ? lastShape : null; prevShapeAt = lastShapeAt;
            lastShape = shape; lastShapeAt = job.At;
            newMeasure = true;
            // Remeasures stop here unless verbose logging is on.
            if (remeasuring && !VortexLiftVaporAddon.Verbose) return true;

            Debug.Log(string.Format("[VORTEX] wing vapor: raymarch airframe for {0}: span {1:F1} m, root chord {2:F1} m, ",
                    v.vesselName, airframe.SpanM, airframe.RootChordM) +
                string.Format("tip chord {0:F1} m, sweep {1:F0} deg, root at {2:F2} m, ", airframe.TipChordM, airframe.LeadingEdgeSweepRad * 180 / Math.PI, airframe.RootSpanM) +
                "secondary " + (shape.Secondary == null ? "none" : (shape.Secondary.IsCanard ? "canard" : "tail") + string.Format(" {0:F1} m", shape.Secondary.SemispanM * 2)) + ", " +
                string.Format("body {0:F1} m x {1:F2} m, {2} outlines ({3} of them flags on a wing), ", airframe.FuselageLengthM, airframe.FuselageRadiusM, polys.Count, job.Flags) +
                "axes nose=" + (job.Pods > 0 ? "pod" : "guess") + " up=" + (job.Grounded ? "sky" : "frame"));
            return true;
        }
        // Centroid inside the canard's span, and its chordwise station between
        // the canard's leading and trailing edges at that span, with a margin.
        static bool UnderCanard(SecondarySurface c, SurfacePolygon poly)
        {
            // Uses the outline's mean x and its mean distance from the centreline.
            double cx = 0, meanAbsZ = 0;
            for (int i = 0; i < poly.X.Length; i++) { cx += poly.X[i]; meanAbsZ += Math.Abs(poly.Z[i]); }
            cx /= poly.X.Length; meanAbsZ /= poly.X.Length;
            // t is the spanwise fraction: root 0.5 m, semispan 2.5 m and a mean |z| of 1.5 m give
            // t = 0.5. Values from −0.2 to 1.05 pass and are then clamped.
            double t = (meanAbsZ - c.RootSpanM) / Math.Max(c.SemispanM - c.RootSpanM, 1e-3);
            if (t < -0.2 || t > 1.05) return false;
            t = Math.Min(Math.Max(t, 0), 1);
            double leading = c.RootLeadingM + (c.TipLeadingM - c.RootLeadingM) * t;
            double chord = c.RootChordM + (c.TipChordM - c.RootChordM) * t;
            // The centroid must lie within 0.2 m of the canard's chord at that span.
            return cx >= leading - 0.2 && cx <= leading + chord + 0.2;
        }
        /// <summary>
        /// Matches by the prefix of the part's name, case-sensitive.
        /// </summary>
        static bool IsFlag(Part p) { return p.partInfo != null && p.partInfo.name.StartsWith("flagPart", StringComparison.Ordinal); }

        // Flags stuck on a wing carry no lifting module, so the lifting-outline
        // path above never sees them; their plan silhouette is added as an
        // outline of its own.
        static int AddWingFlags(Vessel v, HashSet<Part> lifting, List<SurfacePolygon> surfaces, Quaternion toCanonical, Vector3 origin)
        {
            int added = 0;
            foreach (var p in v.parts)
            {
                if (!IsFlag(p)) continue;
                // Climbs past any flags, so that a flag hung on another flag counts for the wing
                // beneath.
                Part host = p.parent;
                while (host != null && IsFlag(host)) host = host.parent;
                if (host == null || !lifting.Contains(host)) continue;
                var pts = new List<Vector3>();
                var normal = Vector3.zero; float best = 0f;
                foreach (var mf in p.GetComponentsInChildren<MeshFilter>(false))
                {
                    var m = mf.sharedMesh;
                    var rend = mf.GetComponent<MeshRenderer>();
                    // Meshes that are hidden, missing or not readable are skipped.
                    if (m == null || rend == null || !rend.enabled || !m.isReadable) continue;
                    var vs = m.vertices;
                    for (int i = 0; i < vs.Length; i++)
                        vs[i] = toCanonical * (mf.transform.TransformPoint(vs[i]) - origin);
                    pts.AddRange(vs);
                    var tris = m.triangles;
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        var n = Vector3.Cross(vs[tris[i + 1]] - vs[tris[i]], vs[tris[i + 2]] - vs[tris[i]]);
                        // The normal of the largest triangle stands for the flag's face, since a
                        // longer cross product means a bigger triangle.
                        if (n.magnitude > best) { best = n.magnitude; normal = n.normalized; }
                    }
                }
                // Only flags lying flat enough, with a normal's y of at least 0.5, are added.
                if (pts.Count < 3 || best <= 0f || Mathf.Abs(normal.y) < FlagMinNormalY) continue;
                var hull = HullXZ(pts);
                if (hull.Count < 3) continue;
                float lo = float.MaxValue, hi = float.MinValue;
                // Thickness is the spread of the points along the normal, at least 2 cm.
                foreach (var pt in pts) { float d = Vector3.Dot(pt, normal); lo = Mathf.Min(lo, d); hi = Mathf.Max(hi, d); }
                var poly = new SurfacePolygon { X = new double[hull.Count], Y = new double[hull.Count], Z = new double[hull.Count],
                    ThicknessM = Mathf.Max(hi - lo, 0.02f), NormalY = Mathf.Abs(normal.y) };
                for (int i = 0; i < hull.Count; i++) { poly.X[i] = hull[i].x; poly.Y[i] = hull[i].y; poly.Z[i] = hull[i].z; }
                surfaces.Add(poly); added++;
            }
            return added;
        }

        // Cross-product monotone chain, plan view.
        internal static List<Vector3> HullXZ(List<Vector3> points)
        {
            var sorted = new List<Vector3>(points);
            // Sorted by x, then by z.
            sorted.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.z.CompareTo(b.z));
            var h = new List<Vector3>();
            // The first pass walks forward and the second walks backward, each building one chain
            // of the hull.
            for (int pass = 0; pass < 2; pass++)
            {
                int start = h.Count;
                for (int i = 0; i < sorted.Count; i++)
                {
                    var p = pass == 0 ? sorted[i] : sorted[sorted.Count - 1 - i];
                    while (h.Count >= start + 2)
                    {
                        var a = h[h.Count - 2]; var b = h[h.Count - 1];
                        // Points are kept only where the turn is positive; collinear and reflex
                        // points are dropped.
                        if ((b.x - a.x) * (p.z - a.z) - (b.z - a.z) * (p.x - a.x) > 1e-6f) break;
                        h.RemoveAt(h.Count - 1);
                    }
                    h.Add(p);
                }
                // The last point of each chain starts the other one, so it is removed. One point,
                // or all points identical, gives an empty hull, which callers reject.
                h.RemoveAt(h.Count - 1);
            }
            return h;
        }

        // The craft's visible meshes, collected once per airframe and
        // snapshotted for each measure.
        List<CraftMeshes.Raw> Triangles(Vessel v, Quaternion toCanonical)
        {
            // Collected once per airframe; later measures only take new snapshots.
            if (meshCache == null) meshCache = CraftMeshes.Collect(v);
            return CraftMeshes.Snapshot(meshCache, Quaternion.Inverse(toCanonical) * Vector3.up);
        }
        private static float[] Flatten(List<CraftMeshes.Raw> meshes, Quaternion toCanonical, Vector3 origin)
        {
            var outPts = new List<float>();
            foreach (var r in meshes)
            {
                var world = new Vector3[r.Local.Length];
                // Vertices are moved into airframe axes about the root.
                for (int i = 0; i < world.Length; i++) world[i] = toCanonical * (r.ToWorld.MultiplyPoint3x4(r.Local[i]) - origin);
                // The output is a flat list of 9 floats per triangle, three xyz corners in index
                // order.
                Array.ForEach(r.Triangles, i => { outPts.Add(world[i].x); outPts.Add(world[i].y); outPts.Add(world[i].z); });
            }
            return outPts.ToArray();
        }

        static float Spread(Vessel v, Vector3 direction)
        {
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var p in v.parts)
            {
                float dd = Vector3.Dot(p.transform.position, direction);
                lo = Mathf.Min(lo, dd); hi = Mathf.Max(hi, dd);
            }
            // The spread of the part positions along the direction; a craft with no parts gives 0.
            return hi >= lo ? hi - lo : 0f;
        }

        // The entering rope on one side, in airframe axes, and the outlined
        // part nearest its anchor: first among the outlines on that side,
        // then among all of them.
        public bool TryGetRopeInfo(int sideSign, out Part part, out float gate, out Vector3 localAnchor, out float lengthM, out float radiusM, out float deficit)
        {
            part = null;
            gate = 0f;
            localAnchor = Vector3.zero;
            lengthM = radiusM = deficit = 0f;
            // Needs a built driver state and outlines from an applied measure.
            if (driver == null || ropePolys == null || ropeOwners == null) return false;
            var state = driver.State;
            if (state == null) return false;
            var field = state.Field;
            // A rope thinner than 1 cm or shorter than 10 cm reports nothing.
            if (field == null || field.EdgeRopeM <= 0.01 || field.EdgeRopeLengthM <= 0.1) return false;
            double anchorX = field.EdgeApexM + field.RopeStartM;
            double anchorZ = sideSign * field.RopeSpanM;
            localAnchor = new Vector3((float)anchorX, (float)field.RopeHeightM, (float)anchorZ);
            lengthM = (float)field.EdgeRopeLengthM;
            radiusM = (float)field.EdgeRopeM;
            deficit = (float)field.EdgeRopeDeficit;
            // A gain of 0.8 with a 2.5 m rope gives 0.8 × 0.5 = 0.4; ropes 5 m or longer take the
            // full gain.
            gate = Mathf.Clamp01((float)field.RopeGain01) * Mathf.Clamp01(lengthM / 5f);
            float best = float.MaxValue;
            // Outlines past the owners list are flags with no owner, so they are not searched.
            int count = Math.Min(ropePolys.Count, ropeOwners.Count);
            for (int pass = 0; pass < 2 && part == null; pass++)
            {
                for (int i = 0; i < count; i++)
                {
                    var owner = ropeOwners[i];
                    var poly = ropePolys[i];
                    if (owner == null || poly == null || poly.X == null || poly.X.Length == 0) continue;
                    double meanZ = 0;
                    for (int k = 0; k < poly.X.Length; k++) meanZ += poly.Z[k];
                    meanZ /= poly.X.Length;
                    // The first pass skips outlines clearly on the other side, with a mean |z|
                    // over 0.25 m; centreline outlines stay in. The second pass, over all
                    // outlines, runs only when the first finds nothing.
                    if (pass == 0 && sideSign != 0 && Math.Sign(meanZ) != Math.Sign(sideSign) && Math.Abs(meanZ) > 0.25) continue;
                    for (int k = 0; k < poly.X.Length; k++)
                    {
                        double dx = poly.X[k] - anchorX;
                        double dz = poly.Z[k] - anchorZ;
                        // Distance is measured in plan view, in x and z only.
                        float d2 = (float)(dx * dx + dz * dz);
                        if (d2 < best) { best = d2; part = owner; }
                    }
                }
            }
            return part != null;
        }

        // The same rope, with up to twelve outlined parts ordered by how near
        // they come to its anchor.
        public bool TryGetRopeCandidates(int sideSign, out Vector3 localAnchor, out float gate, out float lengthM, out float radiusM, out float deficit, out Part[] candidates)
        {
            localAnchor = Vector3.zero;
            gate = 0f;
            lengthM = radiusM = deficit = 0f;
            candidates = null;
            if (driver == null || ropePolys == null || ropeOwners == null) return false;
            var state = driver.State;
            if (state == null) return false;
            var field = state.Field;
            if (field == null || field.EdgeRopeM <= 0.01 || field.EdgeRopeLengthM <= 0.1) return false;
            double anchorX = field.EdgeApexM + field.RopeStartM;
            double anchorZ = sideSign * field.RopeSpanM;
            localAnchor = new Vector3((float)anchorX, (float)field.RopeHeightM, (float)anchorZ);
            lengthM = (float)field.EdgeRopeLengthM;
            radiusM = (float)field.EdgeRopeM;
            deficit = (float)field.EdgeRopeDeficit;
            gate = Mathf.Clamp01((float)field.RopeGain01) * Mathf.Clamp01(lengthM / 5f);
            var nearest = new Dictionary<Part, float>();
            int count = Math.Min(ropePolys.Count, ropeOwners.Count);
            for (int pass = 0; pass < 2 && nearest.Count == 0; pass++)
            {
                for (int i = 0; i < count; i++)
                {
                    var owner = ropeOwners[i];
                    var poly = ropePolys[i];
                    if (owner == null || poly == null || poly.X == null || poly.X.Length == 0) continue;
                    double meanZ = 0;
                    for (int k = 0; k < poly.X.Length; k++) meanZ += poly.Z[k];
                    meanZ /= poly.X.Length;
                    if (pass == 0 && sideSign != 0 && Math.Sign(meanZ) != Math.Sign(sideSign) && Math.Abs(meanZ) > 0.25) continue;
                    float best = float.MaxValue;
                    for (int k = 0; k < poly.X.Length; k++)
                    {
                        double dx = poly.X[k] - anchorX;
                        double dz = poly.Z[k] - anchorZ;
                        float d2 = (float)(dx * dx + dz * dz);
                        if (d2 < best) best = d2;
                    }
                    float known;
                    // A part that owns several outlines keeps its nearest vertex from any of them.
                    if (!nearest.TryGetValue(owner, out known) || best < known) nearest[owner] = best;
                }
            }
            if (nearest.Count == 0) return false;
            var ranked = new List<KeyValuePair<float, Part>>(nearest.Count);
            foreach (var kv in nearest) ranked.Add(new KeyValuePair<float, Part>(kv.Value, kv.Key));
            ranked.Sort((a, b) => a.Key.CompareTo(b.Key));
            // At most 12 are returned, nearest first.
            int n = Math.Min(12, ranked.Count);
            candidates = new Part[n];
            for (int i = 0; i < n; i++) candidates[i] = ranked[i].Value;
            return true;
        }

        // Up to twelve outlined parts on one side, or on either side when that
        // side has none.
        public bool TryGetWingParts(int sideSign, out Part[] candidates)
        {
            candidates = null;
            if (ropeOwners == null || ropePolys == null) return false;
            var found = new List<Part>();
            int count = Math.Min(ropePolys.Count, ropeOwners.Count);
            for (int pass = 0; pass < 2 && found.Count == 0; pass++)
            {
                for (int i = 0; i < count; i++)
                {
                    var owner = ropeOwners[i];
                    var poly = ropePolys[i];
                    if (owner == null || poly == null || poly.Z == null || poly.Z.Length == 0) continue;
                    double meanZ = 0;
                    for (int k = 0; k < poly.Z.Length; k++) meanZ += poly.Z[k];
                    meanZ /= poly.Z.Length;
                    if (pass == 0 && sideSign != 0 && Math.Sign(meanZ) != Math.Sign(sideSign) && Math.Abs(meanZ) > 0.25) continue;
                    // Parts keep the order of the outlines and are not ranked by distance.
                    if (!found.Contains(owner)) found.Add(owner);
                }
            }
            if (found.Count == 0) return false;
            int n = Math.Min(12, found.Count);
            candidates = new Part[n];
            for (int i = 0; i < n; i++) candidates[i] = found[i];
            return true;
        }

        // Logs the entering rope every few seconds with the part nearest its
        // anchor, but touches no visibility or renderer.
        private void LogRopeProbe()
        {
            if (driver == null || driver.State == null) return;
            float now = Time.time;
            if (now < nextRopeLogTime) return;
            Part owner;
            float gate, lengthM, radiusM, deficit;
            Vector3 anchorLocal;
            // Always probes the +1 side. A failed query returns before the next time is set, so it
            // is tried again on the next step.
            if (!this.TryGetRopeInfo(+1, out owner, out gate, out anchorLocal, out lengthM, out radiusM, out deficit)) return;
            Debug.Log(string.Format("[VORTEX] coupling probe: part={0} gate={1:F2} ", owner != null ? owner.partInfo.name : "none", gate) + string.Format("anchor=({0:F2},{1:F2},{2:F2}) len={3:F2} rad={4:F2} def={5:F2}", anchorLocal.x, anchorLocal.y, anchorLocal.z, lengthM, radiusM, deficit));
            lastLoggedRopePart = owner;
            nextRopeLogTime = now + 3f;
        }

        private void RegisterLive(Vessel v)
        {
            if (v != null) live[v] = this;
        }

        private void UnregisterLive(Vessel v)
        {
            RaymarchVapor rm;
            // Removes the entry only while it points at this instance, so another instance
            // registered for the same vessel stays.
            if (v != null && live.TryGetValue(v, out rm) && object.ReferenceEquals(rm, this)) live.Remove(v);
        }

        // Whether outlines and their owners have been read.
        public bool IsReady
        {
            // False when no measure has been applied, or when it outlined no parts.
            get { return ropeOwners != null && ropePolys != null && ropeOwners.Count > 0; }
        }

        public string Probe(Vessel v)
        {
            int owners = ropeOwners != null ? ropeOwners.Count : -1;
            int polys = ropePolys != null ? ropePolys.Count : -1;
            int alive = 0;
            if (ropeOwners != null)
            {
                for (int i = 0; i < ropeOwners.Count; i++)
                {
                    var p = ropeOwners[i];
                    // alive counts owners still on v, or every non-null owner when v is null.
                    if (p != null && (v == null || p.vessel == v)) alive++;
                }
            }
            bool haveState = driver != null && driver.State != null;
            Part part;
            float gate, lengthM, radiusM, deficit;
            Vector3 anchor;
            bool rope = TryGetRopeInfo(1, out part, out gate, out anchor, out lengthM, out radiusM, out deficit);
            Part[] wings;
            bool haveWings = TryGetWingParts(1, out wings);
            return string.Format("primary={0} vmatch={1} built={2} ", Primary, v != null && vessel == v, built) +
                string.Format("owners={0} alive={1} polys={2} driver={3} state={4} ", owners, alive, polys, driver != null, haveState) +
                string.Format("rope={0} gate={1:F2} wings={2}", rope ? 1 : 0, rope ? gate : 0f, haveWings && wings != null ? wings.Length : 0);
        }

        public static RaymarchVapor For(Vessel v)
        {
            RaymarchVapor rm;
            if (v == null || !live.TryGetValue(v, out rm)) return null;
            return rm;
        }

        /// <summary>
        /// Forgets the vessel, so the next Request rebuilds; the driver and the camera hook stay.
        /// </summary>
        public void Clear()
        {
            UnregisterLive(vessel);
            vessel = null;
            partCount = -1;
            built = false;
            Drawing = false;
            requestedFrame = -1;
        }

        public void Destroy()
        {
            // After Clear, the instance drops its hook and driver; only the primary instance
            // releases the shared volume pass.
            Clear();
            if (hooked) Camera.onPreCull -= OnPreCull;
            hooked = false;
            if (driver != null) driver.Destroy(false);
            driver = null;
            if (Primary) VaporVolumePass.Release();
        }

        /// <summary>
        /// Carries a measure from the main thread to Compute and back: the read inputs, the built
        /// outputs and the stage timings. Compute writes only into it.
        /// </summary>
        private class MeasureJob
        {
            public Vessel V;
            public List<SurfacePolygon> Surfaces;
            public List<Part> Owners;
            public double NoseX;
            public double TailX;
            public double Radius;
            public double Height;
            public double MassKg;
            public List<CraftMeshes.Raw> Meshes;
            public Quaternion ToCanonical;
            public Vector3 Origin;
            public Quaternion Frame;
            public bool Grounded;
            public bool Flipped;
            public int Flags;
            public int Pods;
            public VaporAirframe Airframe;
            public WingShape Shape;
            /// <summary>
            /// False when AirframeBuilder found no wing; Apply then logs and returns false.
            /// </summary>
            public bool Ok;
            public Exception Error;
            public double BuildMs;
            public double CoverMs;
            public double FinishMs;
            public double MainMs;
            public double OutlineMs;
            public double BodyMs;
            public double MeshMs;
            /// <summary>
            /// Time.time when the reading started; Apply uses it to judge whether the shapes
            /// co-move.
            /// </summary>
            public float At;
            public double FlattenMs;
            public double SizeMs;
            public double BodyBuildMs;
            public double PrepareMs;
            /// <summary>
            /// The worker task; Prepare polls IsCompleted before calling FinishPending.
            /// </summary>
            public Task Task;
            public readonly List<Part> FlexParts = new List<Part>();
            public readonly List<Vector3> FlexLocal = new List<Vector3>();
            public readonly List<Vector3> FlexRest = new List<Vector3>();
        }
    }
}

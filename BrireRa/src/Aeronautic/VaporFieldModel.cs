/*
 * Estimates, for any point in airframe axes, how far the air's pressure falls below ambient as a
 * share of static pressure, and sums six sources in Deficit: tip and second-surface trailing
 * vortices, the leading-edge vortex or its rope, the upper-surface sheet, the nose cone, the body
 * top and a canard. Compute turns airframe, flight, air, look and shape into a VaporField, reusing
 * the field and state passed in. It places the rope and lays out the trails, then samples the same
 * deficit functions to grow axis-aligned bounds wherever a source can beat the condensation
 * threshold, and sets Visible. The deficit functions read Field, Shape, Path and the trail paths
 * from the geometry they are given, so a field must be complete before any sampling. Constants
 * repacks the field for the shader. The edge-path cache and the two tip scratch arrays are static
 * and shared by every call.
 */
using System;
using System.Runtime.CompilerServices;

namespace BrireRa.Aeronautic
{
    // What makes this craft make vapor, and where.
    //
    // Each source comes from the same physics: a region of air
    // that is dropping in pressure, clipped to the volume where the air is already near saturation.
    //
    //   tip trailing vortices   one strong circulation, wound up into a core that feeds on it
    //   edge vortex             a weaker circulation over a much longer line, which separation bursts
    //   wing surface            the suction on the upper surface, growing downstream
    //   the cone                the suction off the nose, fading out once the flight is supersonic
    //   body and canard         the suction over the fuselage top and over a forward surface
    //
    // Plain doubles, so the same formulas can sit in a shader later and have their limits tested here.
    public static class VaporFieldModel
    {
        // How much of the craft's lift a secondary surface takes, by its share of the area:
        // a canard loads more than its area, a conventional stab much less.
        public const double CanardLoading = 1.2;
        public const double TailLoading = 0.15;

        /// <summary>
        /// The strake leading edge must sit at least this far ahead of the root leading edge before
        /// the edge root moves inboard, and before the forebody check runs.
        /// </summary>
        const double LerxMinM = 0.3;
        /// <summary>
        /// RollBias and SlipBias are each clamped to ±0.7, so one side never loses more than 70% of
        /// its loading to either bias alone.
        /// </summary>
        const double MaxBias = 0.7;
        /// <summary>
        /// SideLoading clamps its result into [0.2, 1.8], so the sum of a large roll and slip bias
        /// still leaves both sides loaded.
        /// </summary>
        const double SideLoadingMin = 0.2, SideLoadingMax = 1.8;
        /// <summary>
        /// The condensation threshold used for bounds is never taken below this, so very dry air
        /// cannot push bounds out toward infinity.
        /// </summary>
        public const double BoundFloor = 0.003;
        /// <summary>
        /// Caps the second surface's share of the lift: a canard at half the main area gives 0.5 ×
        /// 1.2 = 0.6, capped to 0.4, which leaves the main wing 0.6 of the tip circulation.
        /// </summary>
        const double MaxSecondShare = 0.4;
        public const double VortexEddyViscosity = 0.0002;
        /// <summary>
        /// Rollup length in spans is 0.28·b²/S/|CL|, clamped to [0.5, 4]: b = 10 m, S = 20 m², CL =
        /// 0.5 gives 2.8 spans, so TipRollupM is 28 m.
        /// </summary>
        public const double RollupCoefficient = 0.28;
        const double RollupSpansMin = 0.5, RollupSpansMax = 4.0;

        /// <summary>
        /// Used in several roles: the start core as a share of tip chord, the smallest chord and
        /// Cos2Sweep allowed, and a small pad on the wing and canard bounds.
        /// </summary>
        public const double TipStartCore = 0.05;
        /// <summary>
        /// A trail starts with 40% of its circulation and rolls up toward 100% (0.4 + 0.6·rolled);
        /// the bound vortex over the tip reaches the same 40% at the trailing edge.
        /// </summary>
        public const double TipStartShare = 0.4;
        /// <summary>
        /// Caps how far downstream a visible tip trail is followed, whatever its core growth says.
        /// </summary>
        public const double MaxTrailM = 400.0;
        /// <summary>
        /// EdgeHeight is this times max(sin α, 0), and the vortex rises EdgeHeight times the local
        /// reach above the path surface.
        /// </summary>
        public const double LeadingEdgeVortexHeight = 1.0;
        /// <summary>
        /// The edge path surface sits at mid-line plus 0.375 × thickness × chord at the vortex
        /// span.
        /// </summary>
        public const double EdgeSurface = 0.375;
        /// <summary>
        /// Breakdown ramps in over 8% of the edge length past EdgeBurstM; a fully burst core is
        /// three times wider (1 + 2·burst).
        /// </summary>
        public const double BurstLength = 0.08, BurstSwell = 2.0;
        const double Degree = Math.PI / 180.0;

        public const double EvaporationS = 0.003; // far from saturation, a 1 um core is gone within the length
        /// <summary>
        /// Doubles as the reference droplet radius for EvaporationM and as the floor on every
        /// squared-radius denominator, so a point exactly on a vortex axis with a zero core gives a
        /// finite deficit.
        /// </summary>
        const double ReferenceDropletM = 1.0e-6;
        public const double MaxLocalMach = 1.4;

        public const double RootFade = 0.12, RootBlur = 1.0;
        /// <summary>
        /// Trail blends from this fade length outboard of the root to BodyTrailM inside it.
        /// </summary>
        public const double CoverTrailM = 1.2;
        public const double FrontRiseM = 0.1;

        /// <summary>
        /// Without a walk, the rope is RopeChords root chords long, shortened by up to 25% as α
        /// rises; past its end it decays over 0.6 rope lengths; it sits at root + 0.47 × reach.
        /// </summary>
        public const double RopeChords = 1.0, RopeBurstShare = 0.25, RopeTrail = 0.6, RopeOut = 0.47;
        /// <summary>
        /// Rope length is stretched by up to 1 + 1.5 = 2.5 times as the flow angle goes from 5° to
        /// 30°.
        /// </summary>
        public const double RopeLoadStretch = 1.5;
        /// <summary>
        /// RopeGain01 is the flight's rope gain over 18, clamped to [0, 1].
        /// </summary>
        public const double RopeGainRef = 18.0;
        public const double RopeLengthScale = 0.78125;
        /// <summary>
        /// Rope radius scales by sqrt(semispan × root chord / 36 m²), clamped to [0.5, 2.5]; a 6 m
        /// semispan with a 6 m root chord gives exactly 1.
        /// </summary>
        public const double RopeSizeRefAreaM2 = 36.0;

        // A quiet rope reaches about RopeQuietSpread rope lengths past the seed.
        public const double RopeQuietSpread = 4.5;

        public const double RopeStart = 0.02;

        /// <summary>
        /// The rope sits above its surface by the larger of 0.10 × EdgeHeight × reach and 0.32 rope
        /// radii.
        /// </summary>
        public const double RopeLift = 0.10, RopeClear = 0.32;
        /// <summary>
        /// Rope rise per metre is tan(min(0.35·α, 3°)), so it stops flaring past about 8.6° of α.
        /// </summary>
        public const double RopeFlareDeg = 3.0, RopeFlareShare = 0.35;
        /// <summary>
        /// Decay length, in rope lengths, past the rope's end when the vortex has walked along a
        /// swept edge; 0.1 makes it end far more abruptly than RopeTrail's 0.6.
        /// </summary>
        public const double RopeBreak = 0.10;

        /// <summary>
        /// Rope radius is EdgeRopeM × (0.12 + 0.88 × share^2.6): 12% at the seed, full size at the
        /// far end; share 0.5 gives about 0.26.
        /// </summary>
        public const double RopeNoseShare = 0.12;
        public const double RopeTaperExp = 2.6;
        /// <summary>
        /// RopeSlopeZ is tan 6°, about 0.105 m outboard per metre aft.
        /// </summary>
        public const double RopeSplayDeg = 6.0;

        public const double RopeTailPeakShare = 0.55, RopeTailPow = 1.5;
        public const double RopeEndCloseShare = 0.25, RopeDiffuse = 0.35;

        /// <summary>
        /// FrontTaper rises from 0.35 at the leading edge to 1.0 at 45% chord.
        /// </summary>
        public const double FrontShare = 0.35, FrontGrowth = 0.45;
        /// <summary>
        /// StrakeRamp stays at zero for the first 30% of the strake length at the centreline, with
        /// its start moved aft by a further 40% of the length at the root span.
        /// </summary>
        public const double StrakeQuiet = 0.3;
        /// <summary>
        /// RootInside is 1 inside root − 0.6 m and 0 outside root + 0.6 m.
        /// </summary>
        public const double RootBlendM = 0.6;
        public const double StrakeSweepShare = 0.4;

        /// <summary>
        /// NoseReach gives (xi + 0.03)/0.3, so the sheet stands at 10% of its reach at the leading
        /// edge and at full reach from 27% chord.
        /// </summary>
        public const double NoseRadius = 0.03;
        public const double NoseReachChords = 0.3;
        /// <summary>
        /// In WingDeficit the nose and front builds cover at most 0.6 m and 1.0 m, so on large
        /// chords they scale with metres rather than with chord share.
        /// </summary>
        public const double NoseBuildM = 0.6;
        public const double FrontBuildM = 1.0;

        /// <summary>
        /// BodyDeficit also samples the body 3 m aft for each metre of height, so the sheet over
        /// the body leans downstream.
        /// </summary>
        public const double BodyAftSlope = 3.0;

        /// <summary>
        /// Sheet reach is 0.1 × ReachScale × min(chord, ReachChordM) divided by max(β, 0.4).
        /// </summary>
        public const double WingFieldHeight = 0.1;

        /// <summary>
        /// Keeps the reach from blowing up near sonic: β is never taken below 0.4, so reach grows
        /// at most 2.5 times.
        /// </summary>
        const double WingHeightMinBeta = 0.4;

        /// <summary>
        /// Past normal Mach 0.75 the shock moves toward the trailing edge, covering 85% of the
        /// remaining chord by Mach 1.
        /// </summary>
        public const double ShockTravel = 0.85;
        /// <summary>
        /// The wing shock ramps over ±1.5% of chord around its station.
        /// </summary>
        public const double ShockWidth = 0.015;

        /// <summary>
        /// Cone strength is 4·ε²·ln(1/ε) for slenderness ε; cone reach is 0.25 body lengths over β.
        /// </summary>
        public const double ConeStrengthFactor = 4.0, ConeReach = 0.25;

        /// <summary>
        /// Cone shock positions as shares of body length: 0.55 below the critical Mach, 0.92 by
        /// Mach 1.01, 0.98 by Mach 1.06.
        /// </summary>
        public const double ConeShockSubsonic = 0.55;
        public const double ConeShockSonic = 0.92;
        public const double ConeShockSupersonic = 0.98;
        // Fades the whole cone out once the flight is past the speed of sound.
        public const double SupersonicFadeLow = 1.03, SupersonicFadeHigh = 1.15;
        /// <summary>
        /// The cone shock moves aft by 0.08 × r / L, so it lies further back away from the body
        /// axis.
        /// </summary>
        public const double ConeShockLean = 0.08, PocketGrowth = 0.03;
        public const double ConeRecompression = 0.30;
        /// <summary>
        /// Width of the leading side of the cone shock ramp; ConeShockWidth narrows from 0.3 toward
        /// this once the cone is past critical.
        /// </summary>
        public const double ConeShockThickness = 0.01;

        /// <summary>
        /// The suction pocket builds over the 0.45 body lengths just ahead of the shock.
        /// </summary>
        public const double ConePocketLength = 0.45;

        /// <summary>
        /// A leading-edge segment counts toward the rope walk when it runs aft at least tan 65° ≈
        /// 2.14 m for each metre outboard.
        /// </summary>
        public const double RopeSweepDeg = 65.0;

        /// <summary>
        /// An exposed root found more than 0.4 m outboard of the wing root gives way to a strake
        /// root found inboard of it.
        /// </summary>
        public const double LerxJumpM = 0.40;
        /// <summary>
        /// A seated rope may sit on cover tops up to this far above the station's upper surface.
        /// </summary>
        public const double RopeStepM = 0.45;
        /// <summary>
        /// SeatRope searches at most 3 m aft of the seed.
        /// </summary>
        public const double RopeSeatReachM = 3.0;
        /// <summary>
        /// SeatRope gives up when the rope walk already exceeds a quarter of the station chord.
        /// </summary>
        public const double RopeFilletShare = 0.25;
        /// <summary>
        /// A seated rope is at least 0.6 of the station chord long.
        /// </summary>
        public const double RopeSeatedChords = 0.6;

        public const double RaiseFrontShare = 0.12;
        public const double ForwardBodyCut = 0.60;

        /// <summary>
        /// Fixed relative thickness for the canard section; it is also the fade length in chords
        /// behind the trailing edge when the wing has no cover.
        /// </summary>
        const double KspCanardThickness = 0.06;
        /// <summary>
        /// The canard's sheet fades out over this distance, starting at the main wing's leading
        /// edge.
        /// </summary>
        public const double CanardWakeMarginM = 1.2;

        /// <summary>
        /// Returns 1 where there is no strake or the point is outboard of the root blend, so
        /// callers can always multiply by it. Inside the root, it is 0 until apex + (0.3 +
        /// 0.4·spanShare)·length and then rises to 1 at StrakeEndM. With apex 0, end 4 and span 0,
        /// it holds at 0 up to 1.2 m and reaches 1 at 4 m.
        /// </summary>
        public static double StrakeRamp(VaporField f, double x, double span)
        {
            double inside = RootInside(f, span);
            if (f.StrakeEndM <= f.StrakeApexM || inside <= 0)
                return 1;
            double spanShare = Math.Min(Math.Max(span / Math.Max(f.RootSpanM, 0.001), 0), 1);
            double length = f.StrakeEndM - f.StrakeApexM;
            double ramp = Smoothstep(f.StrakeApexM + (StrakeQuiet + StrakeSweepShare * spanShare) * length, f.StrakeEndM, x);
            // Lerp from 1 toward the ramp by how far inside the root the point lies.
            return 1 + (ramp - 1) * inside;
        }

        /// <summary>
        /// Uses |span|, so both sides match; callers may pass signed spans.
        /// </summary>
        public static double RootInside(VaporField f, double span)
        {
            return 1 - Smoothstep(f.RootSpanM - RootBlendM, f.RootSpanM + RootBlendM, Math.Abs(span));
        }

        public static double FrontTaper(double along)
        {
            return FrontShare + 0.65 * Smoothstep(0, FrontGrowth, along);
        }

        /// <summary>
        /// Weight of the forebody shield: ForeEnabled (0 or 1 from Compute) at and ahead of
        /// ForeStartM within the root span, fading to 0 by ForeEndM and by 0.4 m outboard of the
        /// root.
        /// </summary>
        public static double ForeWeight(VaporField f, double x, double span)
        {
            if (f.ForeEnabled <= 0 || f.ForeEndM <= f.ForeStartM)
                return 0;
            return f.ForeEnabled * (1 - Smoothstep(f.ForeStartM, f.ForeEndM, x)) * (1 - Smoothstep(f.RootSpanM, f.RootSpanM + 0.4, Math.Abs(span)));
        }

        /// <summary>
        /// Removes the shield's share of the deficit only near and above the forebody top: at or
        /// below ForeTopM − 0.2 m it returns 1.
        /// </summary>
        public static double ForeMask(VaporField f, double x, double y, double span)
        {
            if (f.ForeEnabled <= 0)
                return 1;
            return 1 - ForeWeight(f, x, span) * Smoothstep(f.ForeTopM - 0.2, f.ForeTopM, y);
        }

        /// <summary>
        /// Holds at 1 up to the trailing edge (xi = 1), then fades to 0 over the trail length in
        /// chords when covered, or over 0.06 chords when bare.
        /// </summary>
        static double TrailFade(double xi, double chord, bool covered, VaporField f, double span)
        {
            return 1 - Smoothstep(1, 1 + (covered ? Trail(f, span) / chord : KspCanardThickness), xi);
        }

        /// <summary>
        /// Blends from BodyTrailM at the root to CoverTrailM at root + 0.5 m; span is expected to
        /// be non-negative.
        /// </summary>
        static double Trail(VaporField f, double span)
        {
            return CoverTrailM + (f.BodyTrailM - CoverTrailM) * (1 - Smoothstep(f.RootSpanM, f.RootSpanM + 0.5, span));
        }

        /// <summary>
        /// Cubic Hermite step: value at or below low gives 0, at or above high gives 1, and halfway
        /// gives 0.5. With low above high the step runs downward.
        /// </summary>
        public static double Smoothstep(double low, double high, double value)
        {
            double t = Math.Min(Math.Max((value - low) / (high - low), 0), 1);
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Vortex deficit K·Γ²/(r² + rc²), where K = ρ/(8π²p) from Compute. ρΓ²/(8π²r²) is the
        /// pressure drop of a potential vortex, so dividing by p gives a share of static pressure;
        /// the core term keeps the axis finite.
        /// </summary>
        static double VortexDeficit(VaporField f, double circulation, double radius2, double core2)
        {
            return f.VortexK * circulation * circulation / Math.Max(radius2 + core2, ReferenceDropletM);
        }

        /// <summary>
        /// Example: RollBias 0.2 and SlipBias 0.1 give 1 + 0.2 + 0.1 = 1.3 at the positive tip and
        /// 0.7 at the negative one. At span 0 Math.Sign is 0, so the slip term drops out and roll
        /// adds nothing.
        /// </summary>
        public static double SideLoading(VaporField f, double span)
        {
            return Math.Min(Math.Max(1 + f.RollBias * span / Math.Max(f.SemispanM, 0.001) + f.SlipBias * Math.Sign(span), SideLoadingMin), SideLoadingMax);
        }

        /// <summary>
        /// Copies either the main-wing or the second-surface fields into one struct, so
        /// SideDeficit, the trail layout and the bounds pass treat both surfaces alike. Positive
        /// and Negative are the side loadings at the two tips.
        /// </summary>
        static TipSource TipSourceOf(VaporField f, bool second)
        {
            if (!second)
            {
                return new TipSource
                {
                    LeadingM = f.TipLeadingM,
                    ChordM = f.TipChordM,
                    HeightM = f.TipHeightM,
                    SemispanM = f.SemispanM,
                    Circulation = f.TipCirculation,
                    Core2M2 = f.TipCore2M2,
                    Start2M2 = f.TipStart2M2,
                    RollupM = f.TipRollupM,
                    GrowthM = f.TipGrowthM,
                    Descent = f.TipDescent,
                    ReachM = f.TipReachM,
                    VortexK = f.VortexK,
                    CosAlpha = f.CosAlpha,
                    SinAlpha = f.SinAlpha,
                    FlowZ = f.FlowZ,
                    Positive = SideLoading(f, f.SemispanM),
                    Negative = SideLoading(f, -f.SemispanM)
                };
            }
            return new TipSource
            {
                LeadingM = f.SecondTipLeadingM,
                ChordM = f.SecondTipChordM,
                HeightM = f.SecondTipHeightM,
                SemispanM = f.SecondSemispanM,
                Circulation = f.SecondCirculation,
                Core2M2 = f.SecondCore2M2,
                Start2M2 = f.SecondStart2M2,
                RollupM = f.SecondRollupM,
                GrowthM = f.SecondGrowthM,
                Descent = f.SecondDescent,
                ReachM = f.SecondReachM,
                VortexK = f.VortexK,
                CosAlpha = f.CosAlpha,
                SinAlpha = f.SinAlpha,
                FlowZ = f.FlowZ,
                Positive = SideLoading(f, f.SecondSemispanM),
                Negative = SideLoading(f, -f.SecondSemispanM)
            };
        }

        /// <summary>
        /// Trails start at the tip trailing edge (leading + chord) at tip height. LengthM is at
        /// least 1 m, because Compute lays out trails while ReachM is still 0.
        /// </summary>
        static TrailLayout SourceLayout(TipSource tip)
        {
            return new TrailLayout
            {
                TipX = tip.LeadingM + tip.ChordM,
                TipY = tip.HeightM,
                SemispanM = tip.SemispanM,
                CosAlpha = tip.CosAlpha,
                SinAlpha = tip.SinAlpha,
                FlowZ = tip.FlowZ,
                Descent = tip.Descent,
                RollupM = tip.RollupM,
                LengthM = Math.Max(tip.ReachM, 1)
            };
        }

        public static TrailLayout TrailLayoutOf(VaporField f, bool second = false)
        {
            return SourceLayout(TipSourceOf(f, second));
        }

        /// <summary>
        /// Sums both sides of the main and second surfaces, skipping a surface whose circulation is
        /// 0 or less. The paths come from the geometry, so they must already be laid out.
        /// </summary>
        public static double TipDeficit(VaporGeometry g, double x, double y, double z)
        {
            double total = 0;
            for (int i = 0; i < 2; i++)
            {
                TipSource source = TipSourceOf(g.Field, i == 1);
                TrailPaths paths = i == 1 ? g.SecondTrails : g.Trails;
                if (source.Circulation <= 0)
                    continue;
                total += SideDeficit(source, paths.Positive, paths.SpacingM, 1, x, y, z) + SideDeficit(source, paths.Negative, paths.SpacingM, -1, x, y, z);
            }
            return total;
        }

        /// <summary>
        /// Finds the point's station along the trail by NearestAlong. Upstream of the trail start
        /// it models the bound vortex over the tip chord; downstream it uses the trail point at
        /// that station, with strength and core growing by rollup. At along 0 the trail branch
        /// gives 0.4Γ with core² Start2M2, which is what the bound branch gives at the trailing
        /// edge, so the field is continuous there.
        /// </summary>
        static double SideDeficit(TipSource tip, float[] points, double spacing, int side, double x, double y, double z)
        {
            double leading = tip.LeadingM;
            double trailing = leading + tip.ChordM;
            double along = Trails.NearestAlong(points, spacing, tip.CosAlpha, tip.SinAlpha, tip.FlowZ, x, y, z);
            double circulation = tip.Circulation * (side > 0 ? tip.Positive : tip.Negative);
            if (along < 0)
            {
                // Still over the tip: the bound part of the vortex, growing along the tip chord.
                double share = Math.Min(Math.Max((x - leading) / Math.Max(tip.ChordM, 0.001), 0), 1);
                // Distance is taken to the nearest point on the tip chord segment at z = side ×
                // semispan, so points ahead of or behind the tip see its end.
                double nearX = Math.Min(Math.Max(x, leading), trailing);
                double dz = z - side * tip.SemispanM;
                double near2 = (x - nearX) * (x - nearX) + (y - tip.HeightM) * (y - tip.HeightM) + dz * dz;
                double bound = circulation * TipStartShare * share;
                return tip.VortexK * bound * bound / Math.Max(near2 + tip.Start2M2, ReferenceDropletM);
            }
            double px, py, pz;
            Trails.Point(points, spacing, along, out px, out py, out pz);
            double distance2 = (x - px) * (x - px) + (y - py) * (y - py) + (z - pz) * (z - pz);
            // Rollup fraction: at along = RollupM it is 1 − e⁻¹ ≈ 0.632, giving strength Γ(0.4 +
            // 0.379) = 0.779Γ.
            double rolled = 1 - Math.Exp(-along / Math.Max(tip.RollupM, 0.001));
            double strength = circulation * (TipStartShare + 0.6 * rolled);
            // Core² goes from the start core to the full core as the vortex rolls up, then keeps
            // widening linearly by GrowthM per metre, so far trails fade.
            double core2 = tip.Start2M2 + (tip.Core2M2 - tip.Start2M2) * rolled + tip.GrowthM * along;
            return tip.VortexK * strength * strength / Math.Max(distance2 + core2, ReferenceDropletM);
        }

        /// <summary>
        /// Zero ahead of the apex or when the edge carries no circulation. Along the edge,
        /// circulation grows linearly (EdgeGradient × along) around a line sampled from the edge
        /// path; past the edge end the line follows the free stream upward and fades. When a rope
        /// exists, a Gaussian tube along the rope line replaces the whole vortex.
        /// </summary>
        public static double EdgeDeficit(VaporGeometry g, double x, double y, double z)
        {
            VaporField f = g.Field;
            double past = x - f.EdgeApexM;
            if (past <= 0 || f.EdgeGradient <= 0)
                return 0;
            double along = Math.Min(past, f.EdgeLengthM);
            double beyond = past - along;
            double spanM, surfaceM, reachM;
            EdgeAt(g.Path, along / Math.Max(f.EdgeLengthM, 0.001), out spanM, out surfaceM, out reachM);
            // Past the edge end, the line rises by tan α per metre (cos floored at 0.1).
            double height = surfaceM + f.EdgeHeight * reachM + beyond * (f.SinAlpha / Math.Max(f.CosAlpha, 0.1));
            double side = Math.Abs(z) - spanM;
            double radius2 = (y - height) * (y - height) + side * side;
            // burst goes 0→1 over 8% of the edge length after EdgeBurstM; it widens the core by up
            // to 3 times and weakens circulation by up to 30%.
            double burst = Smoothstep(f.EdgeBurstM, f.EdgeBurstM + BurstLength * f.EdgeLengthM, past);
            double core = Math.Max(f.EdgeCore * reachM, 0.02) * (1 + BurstSwell * burst);
            // Beyond the edge end, circulation decays with e-folding length 0.3 edge lengths.
            double fade = Math.Exp(-beyond / (0.3 * f.EdgeLengthM));
            if (f.EdgeRopeM > 0)
            {
                double ropeLength = Math.Max(f.EdgeRopeLengthM, 0.1);
                double start = f.RopeStartM;
                // share is 0 at the seed and 1 at the rope's far end; it is negative ahead of the
                // seed, where Smoothstep(0, 0.2, share) zeroes the result.
                double share = (past - start) / ropeLength;
                double run = Math.Max(past - start, 0);
                double splay = f.RopeSlopeZ * run;
                double sign = z >= 0 ? 1 : -1;
                // The rope is mirrored by the sign of z; z = 0 counts as the positive side.
                spanM = sign * (f.RopeSpanM + splay);
                double taper = Math.Min(Math.Max(share, 0), 1);
                double ropeRadius = f.EdgeRopeM * (RopeNoseShare + 0.88 * Math.Pow(taper, Math.Max(RopeTaperExp, 1)));
                height = f.RopeHeightM + f.RopeSlopeY * run;
                side = z - spanM;
                radius2 = (y - height) * (y - height) + side * side;
                double spread = radius2 / (ropeRadius * ropeRadius);
                // Fades in over the first 20% of the rope, then decays past its end: at share 1.6
                // this is e⁻⁶ ≈ 0.0025 with a walk and e⁻¹ ≈ 0.37 without. exp(−r²/R²) gives e⁻¹
                // one rope radius off the line.
                return f.EdgeRopeDeficit * SideLoading(f, sign * f.RopeSpanM) * Smoothstep(0, 0.2, share)
                    * Math.Exp(-Math.Max(share - 1, 0) / (f.EdgeRopeWalkM > 0 ? RopeBreak : RopeTrail)) * Math.Exp(-spread);
            }
            // Math.Sign(z)·spanM picks the loading of the point's side; on z = 0 the loading is 1.
            return VortexDeficit(f, f.EdgeGradient * SideLoading(f, Math.Sign(z) * spanM) * along * (1 - 0.3 * burst) * fade, radius2, core * core);
        }

        // How far along the edge the vortex stays on the swept part of the leading edge.
        static double RopeWalk(EdgePath path, double lengthM, double outM)
        {
            // Path stations are spaced lengthM/63 apart in x; the loop stops once the reach passes
            // half of outM. walk records the last qualifying station, so unswept gaps between
            // swept segments do not end it; it stays 0 if none qualifies.
            double step = lengthM / 63.0;
            double walk = 0;
            for (int i = 1; i < 64 && path.ReachM[i] <= 0.5 * outM; i++)
            {
                if (Math.Atan2(step, Math.Max(path.ReachM[i] - path.ReachM[i - 1], ReferenceDropletM)) >= RopeSweepDeg * Degree)
                    walk = i * step;
            }
            return walk;
        }

        /// <summary>
        /// Places the rope from the seed: span, slopes, and a base height clear of the edge surface
        /// and any cover roof. With a cover it tries SeatRope, then raises the base height so the
        /// rope clears what lies under it along its length on both sides. Must run after the edge,
        /// rope length, walk and flare fields are set.
        /// </summary>
        public static void PlaceRope(VaporField f, WingShape shape, EdgePath path)
        {
            double ropeLength = Math.Max(f.EdgeRopeLengthM, 0.1);
            // Without a walk the rope seeds at the apex; with one it ends at the walk's end.
            f.RopeStartM = Math.Max(f.EdgeRopeWalkM - ropeLength, 0);
            double spanM, surfaceM, reachM;
            EdgeAt(path, f.RopeStartM / Math.Max(f.EdgeLengthM, 0.001), out spanM, out surfaceM, out reachM);
            // Path spans sit at root + LeadingEdgeVortexSpan·reach, so adding
            // (RopeOut - LeadingEdgeVortexSpan)·reach puts the rope at root + RopeOut·reach.
            f.RopeSpanM = spanM + (RopeOut - Aerodynamics.LeadingEdgeVortexSpan) * reachM;
            if (f.EdgeRopeWalkM <= 0)
                f.RopeSpanM = Math.Max(f.RopeSpanM, f.BodyRadiusM + f.EdgeRopeM);
            f.RopeSlopeY = f.EdgeRopeFlare;
            f.RopeSlopeZ = Math.Tan(RopeSplayDeg * Degree);
            double roof = shape.Cover != null ? shape.Cover.SampleRawRoof(f.EdgeApexM + f.RopeStartM, Math.Abs(f.RopeSpanM)) : -10000;
            // Roof samples at or below −100 are treated as no surface and ignored.
            if (roof > -100)
                surfaceM = Math.Min(surfaceM, roof);
            f.RopeHeightM = surfaceM + Math.Max(RopeLift * f.EdgeHeight * reachM, RopeClear * f.EdgeRopeM);
            if (shape.Cover == null)
                return;
            bool seated = SeatRope(f, shape);
            // Seating may lengthen EdgeRopeLengthM, so the length for the lift check is read
            // again.
            if (seated)
                ropeLength = Math.Max(f.EdgeRopeLengthM, 0.1);
            // Lift the rope clear of whatever lies under it along its whole length.
            for (int i = 0; i <= 16; i++)
            {
                double run = ropeLength * i / 16.0;
                double share = i / 16.0;
                double radius = f.EdgeRopeM * (RopeNoseShare + 0.88 * Math.Pow(share, RopeTaperExp));
                for (int side = -1; side <= 1; side += 2)
                {
                    double span = Math.Abs(side * (f.RopeSpanM + f.RopeSlopeZ * run));
                    double x = f.EdgeApexM + f.RopeStartM + run;
                    double under = shape.Cover.SampleRawRoof(x, span);
                    // An unseated rope over a cover built from another shape also clears the edge
                    // path surface, using the lower of the two.
                    if (!seated && shape.Cover.SourceShape != null)
                    {
                        double edgeSpan, edgeSurface, edgeReach;
                        EdgeAt(path, (f.RopeStartM + run) / Math.Max(f.EdgeLengthM, 0.001), out edgeSpan, out edgeSurface, out edgeReach);
                        under = under > -100 ? Math.Min(under, edgeSurface) : edgeSurface;
                    }
                    // Rope height at run is RopeHeightM + RopeSlopeY·run, so requiring it to clear
                    // under + 0.32·radius bounds the base height by that clearance less the rise.
                    // Example: under 1.0 m, clearance 0.1 m, slope 0.05 at run 4 m gives a base of
                    // at least 0.9 m.
                    f.RopeHeightM = Math.Max(f.RopeHeightM, under + RopeClear * radius - f.RopeSlopeY * run);
                }
            }
        }

        /// <summary>
        /// Returns false without moving anything when the rope has walked far along a swept edge,
        /// or when it already lies on the wing top where it is. Otherwise it scans aft first, then
        /// outboard, in cover-cell steps of at least 0.1 m. On the first placement whose nine
        /// samples all lie on the wing top it moves the seed, span, length and height there and
        /// returns true.
        /// </summary>
        static bool SeatRope(VaporField f, WingShape shape)
        {
            WingCover cover = shape.Cover;
            WingShape.Station station = shape.At(Math.Max(f.RopeSpanM, shape.RootSpanM));
            double length = Math.Max(f.EdgeRopeLengthM, Math.Max(RopeSeatedChords * station.ChordM, 0.1));
            double step = Math.Max(cover.CellM, 0.1);
            // Highest top the rope may rest on: station upper surface (mid + half thickness ×
            // chord) plus RopeStepM.
            double limit = station.MidM + 0.5 * station.Thickness * station.ChordM + RopeStepM;
            double x = f.EdgeApexM + f.RopeStartM;
            if (f.EdgeRopeWalkM > RopeFilletShare * station.ChordM)
                return false;
            if (RopeOnWing(cover, x, f.RopeSpanM, f.RopeSlopeZ, length, limit))
                return false;
            // Outboard search limit: body radius 1 m and rope span 1.5 m give 0.5 × (1 + 6) = 3.5
            // m.
            double maxSpan = Math.Max(f.RopeSpanM, 0.5 * (f.BodyRadiusM + Math.Abs(f.RopeSpanM) * 4));
            for (double aft = 0; aft <= RopeSeatReachM; aft += step)
            {
                for (double span = f.RopeSpanM; span <= maxSpan; span += step)
                {
                    if (RopeOnWing(cover, x + aft, span, f.RopeSlopeZ, length, limit))
                    {
                        f.RopeStartM += aft;
                        f.RopeSpanM = span + 0.5 * f.EdgeRopeM;
                        f.EdgeRopeLengthM = length;
                        // The seated rope rides on the station's upper surface plus at least 0.1
                        // m.
                        f.RopeHeightM = station.MidM + 0.5 * station.Thickness * station.ChordM + Math.Max(RopeClear * f.EdgeRopeM, 0.1);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True only when all nine samples from x to x + length, following the splay, find a top (a
        /// value below −100 counts as none) no higher than limit.
        /// </summary>
        static bool RopeOnWing(WingCover cover, double x, double span, double slopeZ, double length, double limit)
        {
            for (int i = 0; i <= 8; i++)
            {
                double run = length * i / 8.0;
                double top = cover.SampleRawTop(x + run, Math.Abs(span + slopeZ * run));
                if (top < -100 || top > limit)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Linear interpolation in the 64-station path, with share clamped to [0, 1]. share 0.5
        /// gives position 31.5, index 31 and t 0.5; index is capped at 62, so share 1 lands on
        /// station 63 with t = 1.
        /// </summary>
        public static void EdgeAt(EdgePath path, double share, out double spanM, out double surfaceM, out double reachM)
        {
            double position = Math.Min(Math.Max(share, 0), 1) * 63.0;
            int index = Math.Min((int)Math.Floor(position), 62);
            double t = position - index;
            // The path stores floats; the casts keep the difference in double.
            spanM = path.SpanM[index] + ((double)path.SpanM[index + 1] - path.SpanM[index]) * t;
            surfaceM = path.SurfaceM[index] + ((double)path.SurfaceM[index + 1] - path.SurfaceM[index]) * t;
            reachM = path.ReachM[index] + ((double)path.ReachM[index + 1] - path.ReachM[index]) * t;
        }

        /// <summary>
        /// One cached path per shape, rebuilt when apex, length or root differ by any amount, since
        /// they are compared exactly. The weak table lets an entry go when its shape is collected.
        /// The old entry is removed first because Add throws on an existing key. Repeated calls
        /// return the same EdgePath object.
        /// </summary>
        static EdgePath CachedEdgePath(WingShape shape, double apexM, double lengthM, double rootM)
        {
            EdgeCache cached;
            if (edgeCaches.TryGetValue(shape, out cached) && cached.ApexM == apexM && cached.LengthM == lengthM && cached.RootM == rootM)
                return cached.Path;
            EdgePath path = EdgePathOf(shape, apexM, lengthM, rootM);
            edgeCaches.Remove(shape);
            edgeCaches.Add(shape, new EdgeCache { ApexM = apexM, LengthM = lengthM, RootM = rootM, Path = path });
            return path;
        }

        /// <summary>
        /// Samples 64 stations in x from apex to apex + lengthM. At each it finds how far outboard
        /// of root the leading edge has reached, puts the vortex at LeadingEdgeVortexSpan of that
        /// reach, and records the surface under it. For a near-zero length the reach grows linearly
        /// in share instead. A station behind every leading edge keeps the full exposed reach.
        /// </summary>
        public static EdgePath EdgePathOf(WingShape shape, double apexM, double lengthM, double rootM = -1)
        {
            EdgePath path = new EdgePath();
            int count = 64;
            double root = rootM >= 0 ? rootM : shape.RootSpanM;
            double exposed = Math.Max(shape.SemispanM - root, 0.001);
            for (int i = 0; i < count; i++)
            {
                double share = (double)i / (count - 1);
                double x = apexM + share * lengthM;
                double reach = share * exposed;
                if (lengthM > 0.001)
                {
                    // Find how far out the leading edge has reached at this station.
                    reach = exposed;
                    // Walks station segments outboard, skipping those wholly inboard of root, and
                    // stops at the first whose outer leading edge lies at or behind x; the reach
                    // is interpolated in that segment, or taken at its inner end when the edge
                    // does not move aft there.
                    for (int j = 1; j < count; j++)
                    {
                        double inner = shape.StationSpan(j - 1);
                        double outer = shape.StationSpan(j);
                        if (outer <= root)
                            continue;
                        double from = Math.Max(inner, root);
                        double fromLeading = shape.At(from).LeadingM;
                        double toLeading = shape.LeadingM[j];
                        if (x <= toLeading)
                        {
                            double t = toLeading > fromLeading ? Math.Min(Math.Max((x - fromLeading) / (toLeading - fromLeading), 0), 1) : 0;
                            reach = from + (outer - from) * t - root;
                            break;
                        }
                    }
                }
                double span = root + Aerodynamics.LeadingEdgeVortexSpan * reach;
                WingShape.Station station = shape.At(span);
                path.SpanM[i] = (float)span;
                double surface = station.MidM + EdgeSurface * station.Thickness * station.ChordM;
                if (shape.Cover != null)
                    surface = Math.Max(surface, Math.Min(shape.Cover.SampleMantle(x, root + RopeOut * reach), surface + 1.2));
                path.SurfaceM[i] = (float)surface;
                path.ReachM[i] = (float)Math.Max(reach, 0);
            }
            return path;
        }

        /// <summary>
        /// Suction of the upper-surface sheet at a point: finds the local station, lifts the floor
        /// over any cover, takes the pressure coefficient at the point's chord share after leaning
        /// the sheet downstream, and limits suction behind a shock. It then multiplies the capped
        /// deficit by a height profile and by the nose, tip, trail, strake, forebody and floor
        /// weights. Zero outside the semispan and below the surface or floor.
        /// </summary>
        public static double WingDeficit(VaporGeometry g, double x, double y, double z)
        {
            VaporField f = g.Field;
            double span = Math.Abs(z);
            if (span >= f.SemispanM)
                return 0;
            WingCover cover = g.Shape.Cover;
            bool covered = cover != null;
            double floorWeight = 1;
            double spanShare = span / f.SemispanM;
            WingShape.Station station = g.Shape.At(span);
            // Chord is floored at 0.05 m. The surface is the mid-line plus a parabolic hump
            // peaking at thickness × chord / 2 at mid-chord: thickness 0.1 on a 2 m chord gives
            // 0.1 m.
            double chord = Math.Max(station.ChordM, TipStartCore);
            double xi = (x - station.LeadingM) / chord;
            double along = Math.Min(Math.Max(xi, 0), 1);
            double surface = station.MidM + 2 * station.Thickness * chord * along * (1 - along);
            double noseRise = 0.1 + ForeWeight(f, x, span) * 0.5;
            // With a cover the sheet builds over noseRise metres behind the leading edge (0.1 m,
            // up to 0.6 under the forebody); without one it builds over the 4% of chord ahead of
            // it.
            double nose = covered ? Smoothstep(0, noseRise / chord, xi) : Smoothstep(-0.04, 0, xi);
            double coverage = 1;
            // Local lift coefficient: SectionLiftM, the mean-chord lift from Compute, scaled by
            // the station loading and the side loading, divided by local chord.
            double section = f.SectionLiftM * station.Loading * SideLoading(f, z) / chord;
            double mach = f.NormalMach;
            // Coefficient at 10% chord; it tests for a supersonic pocket and sizes the sheet top.
            double noseCp = NormalCoefficient(0.1, section, station.Thickness, f, mach);
            double sheet = FrontSheetScale(f, x, span);
            if (covered)
                sheet *= 1 - 0.55 * (1 - cover.CraftFlat) * (1 - Smoothstep(f.RootSpanM, f.RootSpanM + 0.8, span)) * (1 - Smoothstep(0.15, 0.55, along));
            double reach = sheet * WingFieldHeight * f.ReachScale * Math.Min(chord, f.ReachChordM) / Math.Max(Aerodynamics.CompressibilityBeta(mach), WingHeightMinBeta);
            if (covered)
                reach = RoundedRootReach(f, cover.CraftFlat, span, along, reach, cover.BodyRadiusM);
            double height = y - surface;
            if (height < 0)
                return 0;
            if (covered)
            {
                coverage = cover.Sample(x, span);
                double shoulder = RoundedShoulder(cover.CraftFlat, cover.BodyRadiusM, f.RootSpanM, span, along);
                coverage = Math.Max(coverage, shoulder);
                if (cover.CraftFlat > 0.5 && span < f.RootSpanM)
                {
                    floorWeight = BodyFloorWeight(g, x, y, span);
                    if (floorWeight <= 0)
                        return 0;
                }
                // Height at which the profile of the nose deficit falls to the saturation
                // threshold; the cover's floor uses it.
                double topReach = reach * WingCover.ProfileTop(CappedDeficit(-0.7 * mach * mach * noseCp, mach) / Math.Max(f.SaturationDeficit, 1e-9), true);
                double floor = cover.Base(surface, coverage, topReach, x, span, 1.2 * sheet);
                // The floor eases in from the bare surface over the first 12% of chord.
                floor = surface + (floor - surface) * Smoothstep(0, 0.12, along);
                double mantle = Math.Max(surface, Math.Min(cover.SampleMantle(x, span), surface + 1.2));
                floor += (mantle - floor) * shoulder;
                double rounded = (1 - cover.CraftFlat) * (1 - Smoothstep(f.RootSpanM - 0.15, f.RootSpanM + 0.25, span));
                double top = Math.Max(surface, cover.SampleTop(x, span)) + 0.1;
                // On rounded bodies near the root the floor is held at most 0.1 m over the cover
                // top.
                floor += (Math.Min(floor, top) - floor) * rounded;
                if (shoulder > 0.5 && y < floor)
                    return 0;
                if (y < floor && cover.SampleTop(x, span) < -100)
                    return 0;
                height = Math.Max(y - floor, 0);
                double lean = WingCover.FlowLean + ForeWeight(f, x, span) * Math.Max(1.6 - WingCover.FlowLean, 0);
                // The sheet leans downstream with height: xi is measured from a point lean ×
                // height further forward, so higher points see an earlier chord share.
                xi = (x - lean * height - station.LeadingM) / chord;
                along = Math.Min(Math.Max(xi, 0), 1);
                nose = Smoothstep(0, noseRise / chord, xi);
            }
            double cp = NormalCoefficient(along, section, station.Thickness, f, mach);
            double sonic = Aerodynamics.CriticalPressure(mach);
            // A nose coefficient below critical means the flow is already sonic there.
            if (noseCp < sonic)
            {
                // Supersonic at the nose: the suction holds until the shock, then recovers.
                double shock = ShockStation(f, section, sonic, mach);
                double ahead = Math.Max(1 - Smoothstep(shock - ShockWidth, shock + ShockWidth, along), Math.Exp(-Math.Max(along - shock, 0) * chord / Math.Max(f.EvaporationM, 0.001)));
                // Ahead of the shock suction is at least the nose value; behind it, suction is
                // limited to sonic. The exponential term lets condensed vapor persist past the
                // shock for EvaporationM before it blends.
                cp = Math.Min(cp, noseCp) * ahead + Math.Max(cp, sonic) * (1 - ahead);
            }
            double strake = StrakeRamp(f, x, span);
            if (covered)
                strake += (1 - strake) * RoundedShoulder(cover.CraftFlat, cover.BodyRadiusM, f.RootSpanM, span, along);
            double noseLength = Math.Min(NoseReachChords, NoseBuildM / chord);
            double frontLength = Math.Min(FrontGrowth, FrontBuildM / chord);
            // Sheet reach builds from the nose and, when covered, along the front taper, and is
            // cut by the strake ramp.
            double sheetReach = reach * Math.Min((along + NoseRadius) / noseLength, 1) * (covered ? FrontShare + 0.65 * Smoothstep(0, frontLength, along) : 1) * strake;
            // Inboard of the root the reach is cut by up to 60%, recovering by 1 m outboard.
            sheetReach *= 1 - 0.6 * (1 - Smoothstep(f.RootSpanM, f.RootSpanM + 1, span));
            double spread = height / f.SemispanM;
            // Bare wings fade in from the inner span, blurred by height; every wing fades from 90%
            // to 100% semispan and past the trailing edge.
            double weight = (covered ? 1 : Smoothstep(f.InnerSpanM / f.SemispanM - spread, f.InnerSpanM / f.SemispanM + 0.12 + spread, spanShare))
                * (1 - Smoothstep(0.9, 1, spanShare)) * nose * TrailFade(xi, chord, covered, f, span);
            if (covered)
            {
                weight *= 1 - (1 - coverage) * (1 - cover.CraftFlat) * (1 - Smoothstep(f.RootSpanM - 0.3, f.RootSpanM + 0.3, span));
                weight *= 1 - ForeWeight(f, x, span) * (1 - Smoothstep(0, 0.8, coverage));
            }
            // −0.7·M²·cp is the pressure drop as a share of static pressure, since dynamic
            // pressure is γ/2·p·M² and γ/2 is 0.7 for air; CappedDeficit bounds it.
            return CappedDeficit(-0.7 * mach * mach * cp, mach) * WingCover.Profile(height, sheetReach, covered) * weight * strake * ForeMask(f, x, y, span) * floorWeight;
        }

        /// <summary>
        /// Thin-section loading: lift term (section/π × LiftShape) plus a thickness term peaking at
        /// mid-chord, divided by cos² sweep, then corrected for compressibility by Kármán–Tsien at
        /// the normal Mach.
        /// </summary>
        static double NormalCoefficient(double at, double section, double thickness, VaporField f, double mach)
        {
            return Aerodynamics.KarmanTsien((-(section / Math.PI) * LiftShape(at, f.Separation) - 1.3 * thickness * Math.Sin(Math.PI * at)) / f.Cos2Sweep, mach);
        }

        public static double NoseReach(double xi)
        {
            return Math.Min((xi + NoseRadius) / NoseReachChords, 1);
        }

        public static double FrontSheetScale(VaporField f, double x, double span)
        {
            double inside = RootInside(f, span);
            if (f.StrakeEndM <= f.StrakeApexM || inside <= 0)
                return 1;
            // 0.55 at the strake apex inside the root, rising to 1 at the strake end.
            return 1 - 0.45 * (1 - Smoothstep(f.StrakeApexM, f.StrakeEndM, x)) * inside;
        }

        /// <summary>
        /// Near the root of a rounded body (flat &lt; 1), reach is limited to 0.9 of the gap
        /// between root span and body radius, with the gap at least 0.3 m: root 1.5 m and body 1.0
        /// m give a limit of 0.45 m.
        /// </summary>
        public static double RoundedRootReach(VaporField f, double flat, double span, double along, double reach, double measuredBodyRadius = double.NaN)
        {
            double round = (1 - flat) * (1 - Smoothstep(f.RootSpanM, f.RootSpanM + 0.8, span)) * (1 - Smoothstep(0.3, 0.7, along));
            round = Math.Max(round, (1 - flat) * (1 - Smoothstep(f.RootSpanM - 0.15, f.RootSpanM + 0.25, span)));
            double gap = Math.Max(f.RootSpanM - (double.IsNaN(measuredBodyRadius) ? f.BodyRadiusM : measuredBodyRadius), 0.3);
            return reach + (Math.Min(reach, 0.9 * gap) - reach) * round;
        }

        /// <summary>
        /// Non-zero only for spans between 0.35 and 0.75 body radii out to root + 0.8 m, ahead of
        /// 75% chord, and scaled by roundness (1 − flat).
        /// </summary>
        public static double RoundedShoulder(double flat, double bodyRadius, double root, double span, double along)
        {
            if (bodyRadius <= 0)
                return 0;
            return (1 - flat) * Smoothstep(bodyRadius * 0.35, bodyRadius * 0.75, span) * (1 - Smoothstep(root + 0.3, root + 0.8, span)) * (1 - Smoothstep(0.45, 0.75, along));
        }

        /// <summary>
        /// Soft ceiling: small deficits pass nearly unchanged, a deficit equal to the cap gives
        /// 0.632 of it, and the result never exceeds the cap. Zero, negative and NaN values pass
        /// through untouched.
        /// </summary>
        public static double CappedDeficit(double deficit, double mach)
        {
            double cap = MostDeficit(mach);
            if (!(deficit > 0))
                return deficit;
            return cap * (1 - Math.Exp(-deficit / cap));
        }

        // The largest pressure deficit the flow can reach before the local Mach number hits MaxLocalMach.
        public static double MostDeficit(double mach)
        {
            const double gamma = Atmosphere.AirGamma;
            double half = (gamma - 1) / 2;
            // Isentropic pressure ratio between free stream and a local Mach of MaxLocalMach; at a
            // flight Mach equal to MaxLocalMach the cap is 0.
            return 1 - Math.Pow((1 + half * mach * mach) / (1 + half * MaxLocalMach * MaxLocalMach), gamma / (gamma - 1));
        }

        /// <summary>
        /// Blends the attached flat-plate loading sqrt((1−x)/x), offset by 0.03 to keep the leading
        /// edge finite, with the separated loading π(1−x). Without the offset both integrate to π/2
        /// over the chord, so blending shifts the load without changing its total.
        /// </summary>
        public static double LiftShape(double xi, double separation)
        {
            return Math.Sqrt((1 - xi) / (xi + 0.03)) * (1 - separation) + Math.PI * (1 - xi) * separation;
        }

        /// <summary>
        /// Chord share where the loading falls back to sonic: it inverts Kármán–Tsien at the
        /// critical coefficient to get the lift ratio λ. It then solves the attached shape for x ≈
        /// 1/(1+λ²) and the separated one for x = 1 − λ/π, blends by separation and moves aft with
        /// Mach. Supersonic flight or no suction gives the trailing edge.
        /// </summary>
        public static double ShockStation(VaporField f, double section, double sonic, double mach)
        {
            if (mach >= 1 || sonic >= 0)
                return 1;
            double beta = Aerodynamics.CompressibilityBeta(mach);
            double kt = mach * mach / (2 * (1 + beta));
            // Inverse of the Kármán–Tsien relation, cp₀ = cp·β/(1 − kt·cp), restored to the
            // unswept section and normalised by section lift.
            double lift = -(sonic * beta / (1 - kt * sonic) * f.Cos2Sweep) * Math.PI / Math.Max(section, ReferenceDropletM);
            double lift2 = lift * lift;
            double attached = (1 - lift2 * 0.03) / (1 + lift2);
            double separated = 1 - lift / Math.PI;
            double station = Math.Min(Math.Max(attached + (separated - attached) * f.Separation, 0), 1);
            return station + (1 - station) * ShockTravel * Smoothstep(0.75, 1, mach);
        }

        /// <summary>
        /// Zero with no body top (at or below −10000) and below the top or the floor. The floor
        /// sits BodyFloorBlendM under the body base only where the top is within 1 m of the wing
        /// mid-line, and the weight ramps from floor to base; with no blend, any point above both
        /// gives 1.
        /// </summary>
        public static double BodyFloorWeight(VaporGeometry g, double x, double y, double span)
        {
            WingCover cover = g.Shape.Cover;
            double top = cover.SampleTop(x, span);
            double bodyBase = cover.BodyBase(x, span);
            if (top <= -10000)
                return 0;
            double blend = top <= g.Shape.At(span).MidM + 1 ? g.Field.BodyFloorBlendM : 0;
            double floor = bodyBase - blend;
            if (y < top || y < floor)
                return 0;
            if (!(blend > 1e-5))
                return 1;
            return Smoothstep(floor, bodyBase, y);
        }

        /// <summary>
        /// Zero without a cover or body strength. The body sample is taken as the smaller of here
        /// and the point aft by BodyAftSlope × height, so the sheet stops leaning past the body's
        /// end. The height profile is shaped by the body dome and the strake ramp.
        /// </summary>
        public static double BodyDeficit(VaporGeometry g, double x, double y, double z)
        {
            VaporField f = g.Field;
            WingCover cover = g.Shape.Cover;
            if (cover == null || f.BodyDeficitAtSurface <= 0)
                return 0;
            double span = Math.Abs(z);
            double body = cover.SampleBody(x, span);
            if (body <= 0)
                return 0;
            double floorWeight = BodyFloorWeight(g, x, y, span);
            if (floorWeight <= 0)
                return 0;
            double height = Math.Max(y - cover.BodyBase(x, span), 0);
            body = Math.Min(body, cover.SampleBody(x + BodyAftSlope * height, span));
            double strake = StrakeRamp(f, x, span);
            return f.BodyDeficitAtSurface * body * WingCover.Profile(height, f.BodyReachM * cover.BodyDome(span) * strake * body, true) * strake * ForeMask(f, x, y, span) * floorWeight;
        }

        /// <summary>
        /// The nose is at x = −NoseM and xi runs 0–1 along the body. Suction builds in a pocket
        /// before a shock that leans aft with radius; behind the shock the ahead factor gives way
        /// to an evaporation tail. Strength falls off logarithmically from the body surface, and
        /// ConeFade removes it past Mach 1.15.
        /// </summary>
        public static double ConeDeficit(VaporGeometry g, double x, double y, double z)
        {
            VaporField f = g.Field;
            if (f.ConeStrength <= 0)
                return 0;
            double xi = (x + f.NoseM) / f.BodyLengthM;
            if (xi <= 0 || xi >= 1)
                return 0;
            double r = WingShape.Hypot(y - f.BodyHeightM, z);
            double radius = BodyRadius(f, xi);
            double shock = f.ConeShock + ConeShockLean * r / f.BodyLengthM;
            double ahead = Math.Max(1 - Smoothstep(shock - ConeShockThickness, shock + f.ConeShockWidth, xi), Math.Exp(-Math.Max(xi - shock, 0) * f.BodyLengthM / Math.Max(f.EvaporationM, 0.001)));
            double pocket = ConePocket(xi, shock);
            double beta = Aerodynamics.CompressibilityBeta(f.Mach);
            double reach = ConeReach * f.BodyLengthM / beta * (0.2 + 0.8 * pocket);
            // Equals 1 at or inside the body radius and shrinks outward; with reach 10 body radii,
            // twice that radius gives ln 6/ln 11 ≈ 0.75 before squaring.
            double falloff = Math.Log(1 + reach / Math.Max(r, radius)) / Math.Log(1 + reach / Math.Max(radius, 0.001));
            double cp = Aerodynamics.KarmanTsien(-f.ConeStrength * pocket, f.Mach);
            return CappedDeficit(-0.7 * f.Mach * f.Mach * cp, f.Mach) * falloff * falloff * ahead * f.ConeFade;
        }

        public static double ConePocket(double xi, double shock)
        {
            return Smoothstep(shock - ConePocketLength, shock, xi);
        }

        /// <summary>
        /// Slender-body suction raised by ln(1/β)/ln(1/ratio), the denominator floored at 1: ratio
        /// 0.05 (ln 20 ≈ 3.0) at Mach 0.8 (β 0.6, ln ≈ 0.51) gives about 1.17 times the strength.
        /// </summary>
        public static double SlenderSuction(double strength, double ratio, double mach)
        {
            return strength * (1 + Math.Log(1 / Aerodynamics.CompressibilityBeta(mach)) / Math.Max(Math.Log(1 / Math.Max(ratio, 0.001)), 1));
        }

        // The free-stream Mach number at which the body's peak suction first reaches sonic.
        public static double BodyCriticalMach(double strength, double ratio)
        {
            if (strength <= 0)
                return 1;
            // 24 bisections between Mach 0.3 and 1 narrow the interval to about 4e-8. If the
            // suction is sonic everywhere the result tends to 0.3; if never, to 1.
            double low = 0.3;
            double high = 1;
            for (int i = 0; i < 24; i++)
            {
                double mid = (low + high) / 2;
                if (-SlenderSuction(strength, ratio, mid) > Aerodynamics.CriticalPressure(mid))
                    low = mid;
                else
                    high = mid;
            }
            return (low + high) / 2;
        }

        /// <summary>
        /// Blends slender suction toward its Kármán–Tsien value by growth, then converts back to an
        /// incompressible strength by the inverse rule. ConeDeficit's KarmanTsien(−ConeStrength) at
        /// full pocket then returns that blended coefficient.
        /// </summary>
        public static double ConeStrengthAt(double strength, double ratio, double mach, double growth)
        {
            if (strength <= 0)
                return 0;
            double slender = -SlenderSuction(strength, ratio, mach);
            double sonic = Aerodynamics.KarmanTsien(-strength, mach);
            double cp = slender + (sonic - slender) * growth;
            double beta = Aerodynamics.CompressibilityBeta(mach);
            double kt = mach * mach / (2 * (1 + beta));
            return -(cp * beta) / (1 - kt * cp);
        }

        static double BodyRadius(VaporField f, double xi)
        {
            // 4·xi·(1−xi) is 1 at mid-body and 0 at the ends: xi 0.25 gives 0.75^0.75 ≈ 0.81 of
            // the full radius.
            return f.BodyRadiusM * Math.Pow(Math.Max(4 * xi * (1 - xi), 0), 0.75);
        }

        public static double Deficit(VaporGeometry g, double x, double y, double z)
        {
            // Each source returns 0 outside its own region, so the sum needs no masking.
            return TipDeficit(g, x, y, z) + EdgeDeficit(g, x, y, z) + WingDeficit(g, x, y, z) + ConeDeficit(g, x, y, z) + BodyDeficit(g, x, y, z) + CanardDeficit(g, x, y, z);
        }

        /// <summary>
        /// Canard chord, leading edge and height are interpolated by span share across the
        /// trapezoid. Compute sets CanardSection only when the semispan exceeds the root span by
        /// more than 1 mm, so the share's divisor is non-zero whenever this gets past its early
        /// return.
        /// </summary>
        public static double CanardDeficit(VaporGeometry g, double x, double y, double z)
        {
            VaporField f = g.Field;
            if (f.CanardSection <= 0)
                return 0;
            double share = (Math.Abs(z) - f.CanardRootSpanM) / (f.CanardSemispanM - f.CanardRootSpanM);
            double span = Math.Abs(z);
            share = Math.Min(Math.Max(share, 0), 1);
            double leading = f.CanardRootLeadingM + (f.CanardTipLeadingM - f.CanardRootLeadingM) * share;
            double chord = Math.Max(f.CanardRootChordM + (f.CanardTipChordM - f.CanardRootChordM) * share, TipStartCore);
            double xi = (x - leading) / chord;
            double along = Math.Min(Math.Max(xi, 0), 1);
            double surface = f.CanardRootHeightM + (f.CanardTipHeightM - f.CanardRootHeightM) * share + 2 * KspCanardThickness * chord * along * (1 - along);
            double height = y - surface;
            if (height < 0)
                return 0;
            double mach = f.NormalMach;
            double section = f.CanardSection * SideLoading(f, z);
            // Without a cover the sheet lifts off over the first 4 cm; with one it lifts over the
            // gap to the cover floor.
            double lift = Smoothstep(0, 0.04, height);
            double reach = 0.7 * WingFieldHeight * f.ReachScale * Math.Min(chord, f.ReachChordM) / Math.Max(Aerodynamics.CompressibilityBeta(mach), WingHeightMinBeta);
            if (g.Shape.Cover != null)
            {
                double noseCp = NormalCoefficient(0.1, section, KspCanardThickness, f, mach);
                double topReach = reach * WingCover.ProfileTop(CappedDeficit(-0.7 * mach * mach * noseCp, mach) / Math.Max(f.SaturationDeficit, 1e-9), true);
                double floor = g.Shape.Cover.Base(surface, 0, topReach, x, Math.Abs(z), 1.2);
                lift = Smoothstep(0, Math.Max(floor - surface, 0.04), height);
                height = Math.Max(y - floor, 0);
            }
            xi = (x - WingCover.FlowLean * height - leading) / chord;
            along = Math.Min(Math.Max(xi, 0), 1);
            // The coefficient is taken no further aft than 85% chord.
            double cp = NormalCoefficient(Math.Min(along, 0.85), section, KspCanardThickness, f, mach);
            double sheetReach = reach * NoseReach(along) * FrontTaper(along);
            // Gap between the canard's trailing edge and the main wing's leading edge at this
            // span; the sheet fades over CanardWakeMarginM starting at that leading edge.
            double gap = Math.Max(g.Shape.At(Math.Abs(z)).LeadingM - (leading + chord), 0);
            double spread = CanardWakeSpread(x - leading - chord, height);
            double weight = Smoothstep(0, Math.Max(f.CanardRootSpanM, 0.15), span) * lift
                * (1 - Smoothstep(f.CanardSemispanM - 0.15, f.CanardSemispanM + spread, span))
                * Smoothstep(0, 0.45 / chord, xi)
                * (1 - Smoothstep(1 + gap / chord, 1 + (gap + CanardWakeMarginM) / chord, xi));
            return CappedDeficit(-0.7 * mach * mach * cp, mach) * WingCover.Profile(height, sheetReach, true) * weight;
        }

        /// <summary>
        /// Widens by 0.12 m per metre aft and 0.15 m per metre up from 0.15 m, at most 1.2 m.
        /// </summary>
        public static double CanardWakeSpread(double aft, double height)
        {
            return Math.Min(1.2, 0.15 + 0.12 * Math.Max(aft, 0) + 0.15 * Math.Max(height, 0));
        }

        /// <summary>
        /// Fills the field from scratch in a fixed order: flight state, shares and circulations,
        /// edge root and apex, field values, rope placement, straight trails. Then it grows bounds
        /// source by source: tips (which re-lay trails to their reach), edge, wing, canard, body
        /// and cone. Later steps sample the deficit functions on this result, so they depend on the
        /// fields set before them. Bounds are zeroed when nothing shows.
        /// </summary>
        public static VaporState Compute(VaporAirframe airframe, VaporFlight flight, MoistAir air, VaporLook look, WingShape shape = null, bool tipBounds = true, VaporState into = null, TrailHistory history = null, bool flowGiven = false, double flowAlphaRad = 0, double flowBetaRad = 0)
        {
            if (shape == null)
                shape = WingShape.Trapezoid(airframe);
            Aerodynamics.FlightState state = Aerodynamics.State(airframe, flight, air);
            double speed = Math.Max(flight.AirspeedMPerS, 0.001);
            double alpha = flight.AngleOfAttackRad;
            double sideslip = flight.SideslipRad;
            double semispan = shape.SemispanM;
            double span = semispan * 2;
            // Index of the tip station in the 64-station shape arrays.
            int tip = 63;
            double sweepFactor = Math.Pow(Math.Cos(Aerodynamics.SweepAt(airframe, 0.5)), 2);
            double area = Aerodynamics.PlanformOf(airframe).AreaM2;
            // Deficit per Γ²/r²: ρ/(8π²p), from the potential-vortex pressure drop ρΓ²/(8π²r²) as
            // a share of p.
            double vortexK = air.DensityKgPerM3 / (8 * Math.PI * Math.PI * air.PressurePa);
            double saturation = MoistCondensation.CondensingDeficit(air, MoistCondensation.Moistest(air, look.HumiditySpread));
            SecondarySurface second = shape.Secondary;
            double secondShare = second != null ? Math.Min(second.AreaM2 / Math.Max(area, 0.001) * (second.IsCanard ? CanardLoading : TailLoading), MaxSecondShare) : 0;
            double mainShare = second != null && second.IsCanard ? 1 - secondShare : 1;
            double circulation = state.TipCirculation * mainShare;
            double secondSpan = second != null ? second.SemispanM * 2 : 1;
            // For the same lift, circulation scales inversely with span, so the second surface's
            // share is stretched by span/secondSpan.
            double secondCirculation = second != null ? state.TipCirculation * secondShare * span / secondSpan : 0;
            double core = airframe.TipCoreRadius * span;
            double tipCirculation = airframe.TipCoreShare * circulation;
            // Core² widens by 0.0008·Γ/V per metre of trail: Γ 100 m²/s at 100 m/s gives 0.0008 m²
            // per metre.
            double growth = 0.0008 * circulation / speed;
            // Induced descent speed of the vortex pair divided by flight speed, giving the trail's
            // fall per metre travelled.
            double descent = circulation / (2 * Math.PI * Aerodynamics.VortexSpacing * span) / speed;
            double secondCore = airframe.TipCoreRadius * secondSpan;
            double rollupSpans = Math.Min(Math.Max(RollupCoefficient * (span * span) / Math.Max(area, 0.001) / Math.Max(Math.Abs(state.LiftCoefficient), 0.001), RollupSpansMin), RollupSpansMax);

            // Where the leading-edge vortex starts: the foremost leading edge between the body and the wing root.
            double edgeRoot = shape.RootSpanM;
            if (shape.Cover != null && shape.InnerSpanM < shape.RootSpanM)
            {
                // Stations inboard of bodyEdge count only on a flat craft without a canard, beyond
                // 0.75 of bodyEdge, where the roof just behind the leading edge is no more than
                // 0.45 m above the mid-line.
                double bodyEdge = Math.Min(shape.RootSpanM, Math.Max(shape.InnerSpanM, shape.Cover.BodyRadiusM));
                double rootLeading = shape.At(shape.RootSpanM).LeadingM;
                double rootForemost = rootLeading;
                for (int i = 0; i < 64; i++)
                {
                    double stationSpan = shape.StationSpan(i);
                    if (stationSpan < shape.InnerSpanM || stationSpan > shape.RootSpanM)
                        continue;
                    if (stationSpan < bodyEdge)
                    {
                        double roof = shape.Cover.SampleRawRoof(shape.LeadingM[i] + 0.2, stationSpan);
                        if (stationSpan < 0.75 * bodyEdge || shape.Canard != null || shape.Cover.CraftFlat < 0.5 || roof <= -10000 || roof > shape.MidM[i] + 0.45)
                            continue;
                    }
                    if (shape.LeadingM[i] < rootForemost)
                    {
                        rootForemost = shape.LeadingM[i];
                        edgeRoot = stationSpan;
                    }
                }
                // A strake reaching less than LerxMinM ahead of the root leading edge is ignored.
                if (rootLeading - rootForemost < LerxMinM)
                    edgeRoot = shape.RootSpanM;
            }
            double apex = shape.At(edgeRoot).LeadingM;
            // With a strake, StrakeEnd is the root leading edge; otherwise the strake has zero
            // length.
            double strakeEnd = edgeRoot < shape.RootSpanM ? shape.At(shape.RootSpanM).LeadingM : apex;
            double strakeApex = apex;
            WingShape edgeShape = shape.Cover != null && shape.Cover.SourceShape != null ? shape.Cover.SourceShape : shape;
            bool edgeExposed = true;
            double foundRoot = edgeRoot;
            double foundApex = apex;
            // When the cover marks which stations are exposed, the edge starts at the foremost
            // exposed station between InnerSpanM and half the semispan; if none is exposed the
            // edge carries no circulation.
            if (shape.Cover != null && shape.Cover.SourceExposed != null)
            {
                edgeExposed = false;
                double exposedForemost = double.PositiveInfinity;
                for (int i = 0; i < 63; i++)
                {
                    double stationSpan = edgeShape.StationSpan(i);
                    if (stationSpan >= shape.InnerSpanM && stationSpan <= 0.5 * edgeShape.SemispanM && shape.Cover.SourceExposed[i] && edgeShape.LeadingM[i] < exposedForemost)
                    {
                        exposedForemost = edgeShape.LeadingM[i];
                        edgeRoot = stationSpan;
                        edgeExposed = true;
                    }
                }
                if (edgeExposed && foundRoot < shape.RootSpanM && edgeRoot > shape.RootSpanM + LerxJumpM)
                {
                    edgeRoot = foundRoot;
                    apex = foundApex;
                }
                else if (edgeExposed)
                {
                    apex = exposedForemost;
                }
            }
            // Edge runs from the apex to the tip leading edge, never negative.
            double edgeLength = Math.Max(edgeShape.LeadingM[tip] - apex, 0);
            EdgePath path = CachedEdgePath(edgeShape, apex, edgeLength, edgeRoot);
            double tipChord = Math.Max(shape.ChordM[tip], 0.001);
            double secondTipChord = second != null ? second.TipChordM : 0;

            // A reused field keeps any value not reassigned below, such as the forebody or canard
            // geometry when their branches are skipped.
            VaporField field = into != null && into.Field != null ? into.Field : new VaporField();
            field.Mach = state.Mach;
            field.SpeedMPerS = speed;
            double flowAlpha = flowGiven ? flowAlphaRad : alpha;
            double flowBeta = flowGiven ? flowBetaRad : sideslip;
            // Unit flow direction in airframe axes from the flow angle and sideslip; FlowZ is
            // negative for positive sideslip.
            field.CosAlpha = Math.Cos(flowAlpha) * Math.Cos(flowBeta);
            field.SinAlpha = Math.Sin(flowAlpha) * Math.Cos(flowBeta);
            field.FlowZ = -Math.Sin(flowBeta);
            // Roll rate × semispan / speed is the tip's helix angle, scaled by α (at least 2°):
            // 0.5 rad/s, 5 m, 100 m/s and α 5° give 0.025/0.087 ≈ 0.29.
            field.RollBias = Math.Min(Math.Max(flight.RollRateRadPerS * semispan / (speed * Math.Max(Math.Abs(alpha), 2 * Degree)), -MaxBias), MaxBias);
            // Sideslip 2° on a 45° sweep gives 2 × 0.035 × 1 ≈ 0.07.
            field.SlipBias = Math.Min(Math.Max(2 * sideslip * Math.Tan(airframe.LeadingEdgeSweepRad), -MaxBias), MaxBias);
            field.VortexK = vortexK;
            field.SaturationDeficit = saturation;
            field.SemispanM = semispan;
            field.SideKeep = airframe.SideKeep;
            field.RootSpanM = shape.Cover != null ? Math.Max(shape.RootSpanM, shape.Cover.RaisedRootM) : shape.RootSpanM;
            field.InnerSpanM = shape.Cover != null ? Math.Min(shape.InnerSpanM, shape.RootSpanM) : shape.RootSpanM;
            field.BodyCover = Math.Min(Math.Max(flight.BodyCover, 0), 1);
            field.TipLeadingM = shape.LeadingM[tip];
            field.TipChordM = tipChord;
            field.TipHeightM = shape.MidM[tip];
            // Sharp edges separate gradually between 3° and 8° of α.
            field.Separation = Math.Min(Math.Max(airframe.LeadingEdgeSharpness, 0), 1) * Smoothstep(3 * Degree, 8 * Degree, Math.Abs(alpha));
            // CL·S/b is lift per unit span over dynamic pressure; SheetCut removes a share of it.
            field.SectionLiftM = Math.Max(state.PotentialLiftCoefficient, 0) * (area / span) * (1 - Math.Min(Math.Max(flight.SheetCut, 0), 1));
            field.ReachChordM = Math.Max(area / span, TipStartCore);
            double reachScale = 1;
            if (shape.Cover != null)
            {
                field.ReachChordM = Math.Min(field.ReachChordM, WingCover.ReachSpanShare * semispan);
                reachScale = WingCover.ReferenceChordM / field.ReachChordM;
                // ReachGrowth stretches the reach chord with body cover; the body bound later
                // divides this stretch back out.
                field.ReachChordM *= 1 + (WingCover.ReachGrowth - 1) * field.BodyCover;
            }
            field.Cos2Sweep = Math.Max(sweepFactor, TipStartCore);
            // Mach normal to the mid-span sweep: M·cos Λ.
            field.NormalMach = state.Mach * Math.Sqrt(sweepFactor);
            field.TipCirculation = tipCirculation;
            field.TipCore2M2 = core * core;
            field.TipStart2M2 = Math.Min(Math.Pow(TipStartCore * tipChord, 2), core * core);
            field.TipRollupM = rollupSpans * span;
            field.TipGrowthM = growth;
            field.TipDescent = descent;
            // Reaches, bounds and spacings are zeroed here and set by the bounds pass and the
            // trail layout further down.
            field.TipReachM = 0;
            field.TipBoundM = 0;
            field.TrailSpacingM = 1;
            // With no second surface its circulation is 0, so these fallback values of 1 only keep
            // divisions finite.
            field.SecondSemispanM = second != null ? second.SemispanM : 1;
            field.SecondTipLeadingM = second != null ? second.TipLeadingM : 0;
            field.SecondTipChordM = second != null ? second.TipChordM : 1;
            field.SecondTipHeightM = second != null ? second.TipHeightM : 0;
            field.SecondCirculation = airframe.TipCoreShare * secondCirculation;
            field.SecondCore2M2 = secondCore * secondCore;
            field.SecondStart2M2 = Math.Min(Math.Pow(TipStartCore * secondTipChord, 2), secondCore * secondCore);
            field.SecondRollupM = rollupSpans * secondSpan;
            field.SecondGrowthM = 0.0008 * secondCirculation / speed;
            field.SecondDescent = secondCirculation / (2 * Math.PI * Aerodynamics.VortexSpacing * secondSpan) / speed;
            field.SecondReachM = 0;
            field.SecondBoundM = 0;
            field.SecondSpacingM = 1;
            field.EdgeApexM = apex;
            field.StrakeApexM = strakeApex;
            field.StrakeEndM = strakeEnd;
            field.ForeEnabled = 0;
            if (shape.Canard == null && shape.Cover != null && shape.Cover.RawTop != null && strakeEnd - strakeApex > LerxMinM)
            {
                // A forebody standing well over the wing root shields the sheet in front of it.
                double roof = -10000;
                // Samples the centreline roof at 25 points from half a strake length ahead of the
                // apex to the strake end; a roof over 0.3 m above the root mid-line enables the
                // shield.
                double from = strakeApex - (strakeEnd - strakeApex) * 0.5;
                for (int i = 0; i <= 24; i++)
                    roof = Math.Max(roof, shape.Cover.SampleRawRoof(from + (strakeEnd - from) * i / 24.0, 0));
                double rootMid = shape.At(shape.RootSpanM).MidM;
                if (roof > rootMid + 0.3)
                {
                    field.ForeEnabled = 1;
                    field.ForeStartM = strakeEnd;
                    field.ForeTopM = roof - 0.12;
                    field.ForeEndM = strakeEnd + Math.Max(0.5, shape.At(shape.RootSpanM).ChordM * 0.35);
                }
            }
            if (shape.Cover != null && shape.Cover.Body != null && (shape.Canard == null || shape.Cover.ForebodyJoined) && field.BodyCover > 0)
            {
                double blend = Math.Max(0.5, 2 * shape.Cover.CellM);
                // Puts the strake around the body's front: length is blend/0.7, so the ramp start
                // at apex + 0.3·length falls exactly on BodyMinX at the centreline.
                field.StrakeApexM = shape.Cover.BodyMinX - blend * 0.3 / 0.7;
                field.StrakeEndM = shape.Cover.BodyMinX + blend;
            }
            // Circulation per metre of edge, so the vortex reaches the full leading-edge
            // circulation at the tip; zero at α ≤ 0 or when no edge is exposed.
            field.EdgeGradient = edgeExposed && alpha > 0 && edgeLength > 0.001 ? state.LeadingEdgeCirculation / edgeLength : 0;
            field.EdgeLengthM = edgeLength;
            field.EdgeCore = airframe.LeadingEdgeCoreRadius;
            field.EdgeHeight = LeadingEdgeVortexHeight * Math.Max(Math.Sin(flowAlpha), 0);
            field.EdgeBurstM = state.Breakdown * edgeLength;
            field.EdgeBoundM = 0;
            double ropeScale = Math.Min(Math.Max(Math.Sqrt(Math.Max(shape.SemispanM, 0.1) * Math.Max(shape.At(shape.RootSpanM).ChordM, 0.1) / RopeSizeRefAreaM2), 0.5), 2.5);
            field.EdgeRopeM = edgeExposed && flight.RopeGain > 0 && flight.RopeRadiusM > 0 ? flight.RopeRadiusM * ropeScale : 0;
            field.RopeGain01 = Math.Min(Math.Max(flight.RopeGain / RopeGainRef, 0), 1);
            field.EdgeRopeDeficit = field.EdgeRopeM > 0 ? flight.RopeGain * saturation : 0;
            // Only half of the exposed span is searched for swept segments.
            field.EdgeRopeWalkM = RopeWalk(path, edgeLength, shape.SemispanM - edgeRoot);
            double ropeOnset = Smoothstep(15 * Degree, 35 * Degree, flowAlpha);
            double ropeStretch = 1 + RopeLoadStretch * Smoothstep(5 * Degree, 30 * Degree, flowAlpha);
            field.EdgeRopeLengthM = field.EdgeRopeM <= 0 ? 0
                : (field.EdgeRopeWalkM > 0 ? 0.98 * field.EdgeRopeWalkM : RopeChords * shape.At(shape.RootSpanM).ChordM * (1 - RopeBurstShare * ropeOnset)) * ropeStretch * RopeLengthScale;
            field.EdgeRopeFlare = Math.Tan(Math.Min(RopeFlareShare * Math.Max(flowAlpha, 0), RopeFlareDeg * Math.PI / 180.0));
            // Long enough for the edge trail, or for the rope to decay four decay lengths past its
            // end.
            field.EdgeTrailM = Math.Max(edgeLength * 0.6, field.EdgeRopeM > 0 ? field.EdgeRopeWalkM + 4 * (field.EdgeRopeWalkM > 0 ? RopeBreak : RopeTrail) * field.EdgeRopeLengthM - edgeLength : 0);
            field.WingBoundM = 0;
            // Distance flown while a droplet evaporates: 200 m/s with 2 µm droplets gives 200 ×
            // 0.003 × 4 = 2.4 m.
            field.EvaporationM = speed * EvaporationS * Math.Pow(look.DropletRadiusM / ReferenceDropletM, 2);
            field.NoseM = airframe.NoseM;
            WingShape.Station rootStation = shape.At(shape.RootSpanM);
            double bodyEnd = airframe.FuselageLengthM - airframe.NoseM;
            // Body length behind the root trailing edge, clamped to [1.2, 8] m.
            field.BodyTrailM = shape.Cover != null ? Math.Min(Math.Max(bodyEnd - (rootStation.LeadingM + rootStation.ChordM), 1.2), 8) : 1.2;
            field.BodyLengthM = Math.Max(airframe.FuselageLengthM, 0.001);
            field.BodyRadiusM = airframe.FuselageRadiusM;
            field.BodyHeightM = airframe.FuselageHeightM;
            field.ConeStrength = 0;
            field.ConeShock = 0;
            field.ConeShockWidth = ConeShockThickness;
            // 1 up to Mach 1.03, 0 from 1.15.
            field.ConeFade = 1 - Smoothstep(SupersonicFadeLow, SupersonicFadeHigh, state.Mach);
            field.ConeBoundM = 0;
            if (field.EdgeRopeM > 0)
                PlaceRope(field, shape, path);
            // A real rope takes over the strake region: the ramp starts at the seed and runs
            // RopeQuietSpread rope lengths aft.
            if (field.EdgeRopeM > 0 && field.EdgeRopeLengthM > 0.1)
            {
                field.StrakeApexM = field.EdgeApexM + field.RopeStartM;
                field.StrakeEndM = field.StrakeApexM + field.EdgeRopeLengthM * RopeQuietSpread;
            }
            field.ReachScale = look.ReachScale * reachScale;
            field.CanardSection = 0;
            field.CanardBoundM = 0;
            SecondarySurface canard = shape.Canard ?? (second != null && second.IsCanard ? second : null);
            if (shape.Cover != null && canard != null && canard.SemispanM > canard.RootSpanM + 0.001)
            {
                field.CanardRootSpanM = canard.RootSpanM;
                field.CanardSemispanM = canard.SemispanM;
                field.CanardRootLeadingM = canard.RootLeadingM;
                field.CanardRootChordM = canard.RootChordM;
                field.CanardTipLeadingM = canard.TipLeadingM;
                field.CanardTipChordM = canard.TipChordM;
                field.CanardRootHeightM = canard.RootHeightM;
                field.CanardTipHeightM = canard.TipHeightM;
                field.CanardSection = Math.Max(state.PotentialLiftCoefficient, 0) * (1 - Math.Min(Math.Max(flight.CanardCut, 0), 1));
            }

            VaporState result = into ?? new VaporState();
            result.Air = air;
            result.Flight = state;
            result.Field = field;
            result.Shape = shape;
            result.Path = path;
            // Trails are first laid straight; the tip bounds pass below replaces them once reaches
            // are known.
            result.Trails = Trails.Straight(TrailLayoutOf(field, false), result.Trails);
            result.SecondTrails = Trails.Straight(TrailLayoutOf(field, true), result.SecondTrails);

            // The wing's own extent, for the bounds below.
            double front = double.PositiveInfinity;
            double back = double.NegativeInfinity;
            double bottom = double.PositiveInfinity;
            double top = double.NegativeInfinity;
            double widest = 0;
            for (int i = 0; i < 64; i++)
            {
                // Only stations whose outer edge lies outboard of InnerSpanM count toward the
                // wing's extent.
                if (shape.StationSpan(i + 1) < field.InnerSpanM)
                    continue;
                double chord = shape.ChordM[i];
                double halfThickness = shape.Thickness[i] * chord * 0.5;
                front = Math.Min(front, shape.LeadingM[i]);
                back = Math.Max(back, shape.LeadingM[i] + chord);
                bottom = Math.Min(bottom, shape.MidM[i] - halfThickness);
                top = Math.Max(top, shape.MidM[i] + halfThickness);
                widest = Math.Max(widest, chord);
            }
            // Condensation threshold for all bounds; a threshold of 1 or more means nothing can
            // show.
            double threshold = Math.Max(saturation, BoundFloor);
            bool visible = false;
            double[] low = result.BoundsMin;
            double[] high = result.BoundsMax;

            // With tipBounds false the loop runs zero times, so tip reaches stay 0 and the trails
            // stay straight.
            for (int which = 0; which < (tipBounds ? 2 : 0); which++)
            {
                bool isSecond = which == 1;
                TipSource source = TipSourceOf(field, isSecond);
                double strongest = source.Circulation * Math.Max(source.Positive, source.Negative);
                double peak = vortexK * strongest * strongest;
                // Square of the radius where the fully rolled core meets the threshold, less
                // core²; positive means the trail shows beyond its core. startGap tests the same
                // at the weaker start.
                double coreGap = peak / threshold - source.Core2M2;
                double startGap = peak * TipStartShare * TipStartShare / threshold - source.Start2M2;
                if (threshold < 1 && (coreGap > 0 || startGap > 0) && source.Circulation > 0)
                {
                    // Radius where peak/(r² + start²) drops to threshold, padded by 15% and 0.1 m.
                    double bound = Math.Sqrt(Math.Max(peak / threshold - source.Start2M2, 0)) * 1.15 + 0.1;
                    // Trail length until linear growth pushes core² past peak/threshold: a gap of
                    // 0.96 m² at 0.0008 m²/m gives 1200 m, capped at 400. Without a visible core,
                    // the rollup length is used.
                    double reach = Math.Min(coreGap > 0 ? coreGap / Math.Max(source.GrowthM, 1e-9) : source.RollupM, MaxTrailM);
                    if (!isSecond)
                    {
                        field.TipBoundM = bound;
                        field.TipReachM = reach;
                    }
                    else
                    {
                        field.SecondBoundM = bound;
                        field.SecondReachM = reach;
                    }
                    TrailLayout layout = TrailLayoutOf(field, isSecond);
                    TrailPaths current = isSecond ? result.SecondTrails : result.Trails;
                    // With a history the trail paths are advanced from it; otherwise they are
                    // rebuilt straight for the new reach.
                    TrailPaths paths = history != null ? history.Paths(layout, current) : Trails.Straight(layout, current);
                    // Shared static scratch boxes, overwritten by each surface.
                    double[] lows = tipLow;
                    double[] highs = tipHigh;
                    lows[0] = source.LeadingM - bound;
                    lows[1] = source.HeightM - bound;
                    lows[2] = -source.SemispanM - bound;
                    highs[0] = source.LeadingM + source.ChordM + bound;
                    highs[1] = source.HeightM + bound;
                    highs[2] = source.SemispanM + bound;
                    for (int side = 0; side < 2; side++)
                    {
                        float[] points = side == 0 ? paths.Positive : paths.Negative;
                        for (int p = 0; p < points.Length; p += 3)
                        {
                            for (int axis = 0; axis < 3; axis++)
                            {
                                lows[axis] = Math.Min(lows[axis], points[p + axis] - bound);
                                highs[axis] = Math.Max(highs[axis], points[p + axis] + bound);
                            }
                        }
                    }
                    Union(ref visible, low, high, lows[0], lows[1], lows[2], highs[0], highs[1], highs[2]);
                }
            }

            double edgeSpread = 0;
            for (int i = 1; i < 64; i++)
            {
                double along = i / 63.0 * edgeLength;
                // Largest edge length per metre of reach; with a core of EdgeCore × reach,
                // EdgeGradient × spread / EdgeCore gives the circulation-to-core ratio at its
                // highest.
                edgeSpread = Math.Max(edgeSpread, along / Math.Max(path.ReachM[i], 0.001));
            }
            double sideMax = Math.Max(SideLoading(field, semispan), SideLoading(field, -semispan));
            double edgeCirculation = field.EdgeGradient * sideMax * edgeSpread / Math.Max(field.EdgeCore, 0.001);
            double edgePeak = vortexK * edgeCirculation * edgeCirculation;
            if (field.EdgeRopeM > 0)
                edgePeak = field.EdgeRopeDeficit * sideMax / Math.Max(threshold, 1e-9) > 1 ? threshold * 2 : 0;
            if (threshold < 1 && edgePeak > threshold && field.EdgeGradient > 0)
            {
                double tipReach = path.ReachM[tip];
                double edgeCoreM = field.EdgeCore * tipReach;
                double edgeStrongest = field.EdgeGradient * sideMax * edgeLength;
                double radius = Math.Sqrt(Math.Max(vortexK * edgeStrongest * edgeStrongest / threshold - edgeCoreM * edgeCoreM, 0));
                // Bound at least three core radii, padded like the tips.
                field.EdgeBoundM = Math.Max(radius, 3 * edgeCoreM) * 1.15 + 0.1;
                if (field.EdgeRopeM > 0)
                    field.EdgeBoundM = field.EdgeRopeM * Math.Sqrt(Math.Log(Math.Max(field.EdgeRopeDeficit * sideMax / threshold, 1))) * 1.15 + 0.1;
                double margin = field.EdgeBoundM;
                double trail = field.EdgeTrailM;
                double highest = double.NegativeInfinity;
                for (int i = 0; i < 64; i++)
                    highest = Math.Max(highest, path.SurfaceM[i]);
                double edgeTop = highest + field.EdgeHeight * tipReach + trail * (field.SinAlpha / Math.Max(field.CosAlpha, 0.1)) + field.EdgeRopeFlare * field.EdgeRopeLengthM / 2;
                double edgeSide = semispan;
                if (field.EdgeRopeM > 0)
                {
                    edgeTop = Math.Max(edgeTop, field.RopeHeightM + Math.Max(field.RopeSlopeY, 0) * (field.EdgeRopeLengthM + trail));
                    edgeSide = Math.Max(edgeSide, field.RopeSpanM + Math.Abs(field.RopeSlopeZ) * (field.EdgeRopeLengthM + trail));
                }
                // Spans from the apex to the end of the edge trail, full width on both sides.
                Union(ref visible, low, high, apex - margin, bottom - margin, -edgeSide - margin, apex + edgeLength + trail + margin, edgeTop + margin, edgeSide + margin);
            }

            double wingPeak = 0;
            // 9 chord shares × 7 spans × 2 sides: 126 samples 1 mm above the bare surface, using
            // the finished field.
            foreach (double chordShare in BoundChord)
            {
                for (int j = 0; j <= 6; j++)
                {
                    double stationSpan = field.InnerSpanM + (semispan - field.InnerSpanM) * j / 6.0;
                    WingShape.Station station = shape.At(stationSpan);
                    double sx = station.LeadingM + station.ChordM * chordShare;
                    double sy = station.MidM + 2 * station.Thickness * station.ChordM * chordShare * (1 - chordShare) + 0.001;
                    for (int side = 1; side >= -1; side -= 2)
                        wingPeak = Math.Max(wingPeak, WingDeficit(result, sx, sy, side * Math.Min(stationSpan, semispan * 0.999)));
                }
            }
            // front stays infinite when no station passed the span filter.
            if (threshold < 1 && wingPeak > threshold && !double.IsInfinity(front) && !double.IsNaN(front))
            {
                double wingReach = WingFieldHeight * field.ReachScale * Math.Min(widest, field.ReachChordM) / Math.Max(Aerodynamics.CompressibilityBeta(field.NormalMach), WingHeightMinBeta);
                // Sheet height where its profile at the peak falls to the threshold, padded by 10%
                // and TipStartCore.
                field.WingBoundM = wingReach * WingCover.ProfileTop(wingPeak / threshold, shape.Cover != null) * 1.1 + TipStartCore;
                Union(ref visible, low, high,
                    front - TipStartCore * widest - (shape.Cover != null ? shape.Cover.FrontM : 0),
                    bottom - TipStartCore,
                    -semispan,
                    back + 0.1 * field.TipChordM + (shape.Cover != null ? Math.Max(1.2, field.BodyTrailM) + WingCover.FlowLean * (field.WingBoundM + 1.2) : 0),
                    top + field.WingBoundM + (shape.Cover != null ? 1.2 : 0),
                    semispan);
            }

            if (field.CanardSection > 0)
            {
                double canardLoad = Math.Max(SideLoading(field, field.CanardSemispanM), SideLoading(field, -field.CanardSemispanM));
                double canardCp = NormalCoefficient(0.1, field.CanardSection * canardLoad, KspCanardThickness, field, field.NormalMach);
                double canardPeak = CappedDeficit(-0.7 * field.NormalMach * field.NormalMach * canardCp, field.NormalMach);
                if (threshold < 1 && canardPeak > threshold)
                {
                    double canardReach = 0.7 * WingFieldHeight * field.ReachScale * Math.Min(Math.Max(field.CanardRootChordM, field.CanardTipChordM), field.ReachChordM) / Math.Max(Aerodynamics.CompressibilityBeta(field.NormalMach), WingHeightMinBeta);
                    field.CanardBoundM = canardReach * WingCover.ProfileTop(canardPeak / threshold, true) * 1.1 + TipStartCore;
                    double canardFront = Math.Min(field.CanardRootLeadingM, field.CanardTipLeadingM);
                    double canardBack = Math.Max(field.CanardRootLeadingM + field.CanardRootChordM, field.CanardTipLeadingM + field.CanardTipChordM);
                    for (int i = 0; i < 64; i++)
                    {
                        // Extends the canard box back to main wing leading edges within 1.2 m
                        // outboard of the canard tip.
                        if (shape.StationSpan(i) <= field.CanardSemispanM + 1.2)
                            canardBack = Math.Max(canardBack, shape.LeadingM[i]);
                    }
                    double canardCover = shape.Cover != null ? 1.2 : 0;
                    double canardBottom = Math.Min(field.CanardRootHeightM, field.CanardTipHeightM) - 0.1;
                    double canardTop = Math.Max(field.CanardRootHeightM, field.CanardTipHeightM) + 0.2 * field.CanardRootChordM;
                    Union(ref visible, low, high,
                        canardFront - TipStartCore,
                        canardBottom,
                        -field.CanardSemispanM - 1.2,
                        canardBack + 0.1 + 1.2 + WingCover.FlowLean * (field.CanardBoundM + canardCover),
                        canardTop + field.CanardBoundM + canardCover,
                        field.CanardSemispanM + 1.2);
                }
            }

            field.BodyDeficitAtSurface = 0;
            field.BodyBoundM = 0;
            WingCover cover = shape.Cover;
            // Flat craft get a 0.3 m floor blend under the body base.
            field.BodyFloorBlendM = cover != null && cover.CraftFlat > 0.5 ? 0.3 : 0;
            if (cover != null && cover.Body != null && field.BodyCover > 0)
            {
                WingShape.Station bodyRoot = shape.At(shape.RootSpanM);
                double sampleX = bodyRoot.LeadingM + 0.1 * bodyRoot.ChordM;
                // Samples the wing 1 mm above its surface at 10% chord of the root, where
                // along(1−along) = 0.09.
                double sampleY = bodyRoot.MidM + 2 * bodyRoot.Thickness * bodyRoot.ChordM * 0.09 + 0.001;
                // Undoes the ReachGrowth stretch so body reach uses the unstretched chord.
                double baseChord = field.ReachChordM / (1 + (WingCover.ReachGrowth - 1) * field.BodyCover);
                field.BodyReachM = WingCover.BodyReach * WingFieldHeight * field.ReachScale * Math.Min(bodyRoot.ChordM, baseChord) / Math.Max(Aerodynamics.CompressibilityBeta(field.NormalMach), WingHeightMinBeta);
                field.BodyDeficitAtSurface = WingCover.BodyStrength * WingDeficit(result, sampleX, sampleY, shape.RootSpanM) * field.BodyCover * cover.CraftFlat;
                if (threshold < 1 && field.BodyDeficitAtSurface > threshold)
                {
                    field.BodyBoundM = field.BodyReachM * WingCover.ProfileTop(field.BodyDeficitAtSurface / threshold, true) * 1.1 + TipStartCore;
                    Union(ref visible, low, high,
                        cover.BodyMinX - cover.CellM * 3,
                        cover.BodyTopM - 1.2 - 1,
                        -cover.BodySpanM - cover.CellM * 3,
                        cover.BodyMaxX + cover.CellM * 3,
                        cover.BodyTopM + field.BodyBoundM + 1.2,
                        cover.BodySpanM + cover.CellM * 3);
                }
            }

            // Slenderness: radius over fuselage length.
            double slenderness = airframe.FuselageRadiusM / field.BodyLengthM;
            double strength = slenderness > 0 ? ConeStrengthFactor * slenderness * slenderness * Math.Log(1 / slenderness) : 0;
            double critical = BodyCriticalMach(strength, slenderness);
            double mach = state.Mach;
            // The cone grows in over 0.03 Mach past the body's critical Mach.
            double coneOnset = Smoothstep(critical, critical + 0.03, mach);
            field.ConeStrength = ConeStrengthAt(strength, slenderness, mach, coneOnset);
            // Shock width narrows from 0.3 to 0.01 body lengths as the cone grows.
            field.ConeShockWidth = 0.3 - 0.29 * coneOnset;
            field.ConeShock = ConeShockSubsonic + (ConeShockSonic - ConeShockSubsonic) * Smoothstep(critical, 1.01, mach) + (ConeShockSupersonic - ConeShockSonic) * Smoothstep(1, 1.06, mach);
            double conePeak = 0;
            // Samples the top of the body at 39 stations ahead of the shock for the peak.
            for (int i = 1; i < 40; i++)
            {
                double xi = i / 40.0;
                if (xi < field.ConeShock)
                    conePeak = Math.Max(conePeak, ConeDeficit(result, xi * field.BodyLengthM - field.NoseM, field.BodyHeightM + BodyRadius(field, xi), 0));
            }
            if (threshold < 1 && conePeak > threshold && field.ConeFade > 0)
            {
                // Search outwards from the body for where the cone's deficit drops below the threshold.
                double shockXi = field.ConeShock - 0.02;
                double shockX = shockXi * field.BodyLengthM - field.NoseM;
                double inside = BodyRadius(field, shockXi);
                double outside = 80;
                // Searches along the vertical just ahead of the shock; if the deficit still beats
                // the threshold at 80 m, the bound is 80 m.
                if (ConeDeficit(result, shockX, field.BodyHeightM + outside, 0) > threshold)
                    inside = outside;
                // 32 bisections between body radius and 80 m locate the threshold radius.
                for (int i = 0; i < 32 && inside < outside; i++)
                {
                    double middle = (inside + outside) / 2;
                    if (ConeDeficit(result, shockX, field.BodyHeightM + middle, 0) > threshold)
                        inside = middle;
                    else
                        outside = middle;
                }
                field.ConeBoundM = inside * 1.15 + 0.2;
                double coneBound = field.ConeBoundM;
                // Box ends behind the shock at the bound radius, with its lean and width plus 2%
                // of body length.
                double coneBack = (field.ConeShock + field.ConeShockWidth + ConeShockLean * coneBound / field.BodyLengthM + 0.02) * field.BodyLengthM - field.NoseM;
                Union(ref visible, low, high, -field.NoseM, field.BodyHeightM - coneBound, -coneBound, coneBack, field.BodyHeightM + coneBound, coneBound);
            }
            else
            {
                // With no visible cone its strength is zeroed, so ConeDeficit returns 0
                // everywhere.
                field.ConeStrength = 0;
            }

            result.Visible = visible;
            if (!visible)
            {
                for (int i = 0; i < 3; i++)
                {
                    // Invisible results carry zero-size bounds at the origin.
                    low[i] = 0;
                    high[i] = 0;
                }
            }
            // Spacing comes from whichever trail layout was built last.
            field.TrailSpacingM = result.Trails.SpacingM;
            field.SecondSpacingM = result.SecondTrails.SpacingM;
            return result;
        }

        /// <summary>
        /// The first box copies in and sets any; each later box only grows the bounds.
        /// </summary>
        static void Union(ref bool any, double[] bmin, double[] bmax, double x0, double y0, double z0, double x1, double y1, double z1)
        {
            if (!any)
            {
                bmin[0] = x0;
                bmin[1] = y0;
                bmin[2] = z0;
                bmax[0] = x1;
                bmax[1] = y1;
                bmax[2] = z1;
                any = true;
                return;
            }
            bmin[0] = Math.Min(bmin[0], x0);
            bmin[1] = Math.Min(bmin[1], y0);
            bmin[2] = Math.Min(bmin[2], z0);
            bmax[0] = Math.Max(bmax[0], x1);
            bmax[1] = Math.Max(bmax[1], y1);
            bmax[2] = Math.Max(bmax[2], z1);
        }

        // The per-frame numbers the shader needs to evaluate the same formulas.
        public static VaporConstants Constants(VaporField f)
        {
            // WingKt and ConeKt are the same kt used by the inverse Kármán–Tsien steps above;
            // WingSupersonic is 1 only at normal Mach 1 or more. ConeReachM is ConeDeficit's reach
            // before its pocket term.
            double normalMach = f.NormalMach;
            double normalBeta = Aerodynamics.CompressibilityBeta(normalMach);
            double mach = f.Mach;
            double beta = Aerodynamics.CompressibilityBeta(mach);
            return new VaporConstants
            {
                WingScale = 0.7 * normalMach * normalMach,
                WingSonic = Aerodynamics.CriticalPressure(normalMach),
                WingBeta = normalBeta,
                WingKt = normalMach * normalMach / (2 * (1 + normalBeta)),
                WingCap = MostDeficit(normalMach),
                WingReach = WingFieldHeight * f.ReachScale / Math.Max(normalBeta, WingHeightMinBeta),
                WingTravel = ShockTravel * Smoothstep(0.75, 1, normalMach),
                WingSupersonic = normalMach >= 1 ? 1 : 0,
                ConeScale = 0.7 * mach * mach,
                ConeBeta = beta,
                ConeKt = mach * mach / (2 * (1 + beta)),
                ConeCap = MostDeficit(mach),
                ConeReachM = ConeReach * f.BodyLengthM / beta
            };
        }

        /// <summary>
        /// Chord shares sampled for the wing's peak deficit, denser near the leading edge.
        /// </summary>
        static readonly double[] BoundChord = { 0, 0.02, 0.05, 0.1, 0.2, 0.35, 0.5, 0.7, 0.9 };
        /// <summary>
        /// One edge path per shape; see CachedEdgePath.
        /// </summary>
        static readonly ConditionalWeakTable<WingShape, EdgeCache> edgeCaches = new ConditionalWeakTable<WingShape, EdgeCache>();
        static readonly double[] tipLow = new double[3];
        static readonly double[] tipHigh = new double[3];

        /// <summary>
        /// Key values of a cached edge path, compared exactly.
        /// </summary>
        class EdgeCache
        {
            public double ApexM;
            public double LengthM;
            public double RootM;
            public EdgePath Path;
        }

        /// <summary>
        /// One surface's tip vortex in a common form; Positive and Negative are the side loadings
        /// at its two tips.
        /// </summary>
        struct TipSource
        {
            public double LeadingM;
            public double ChordM;
            public double HeightM;
            public double SemispanM;
            public double Circulation;
            public double Core2M2;
            public double Start2M2;
            public double RollupM;
            public double GrowthM;
            public double Descent;
            public double ReachM;
            public double VortexK;
            public double CosAlpha;
            public double SinAlpha;
            public double FlowZ;
            public double Positive;
            public double Negative;
        }
    }
}

/*
 * Turns a craft's load, angle of attack, speed and gear state into 0-to-1 strengths, cut-offs and
 * reach factors for vapor effects, mostly through one smoothstep ramp with tunable start and full
 * thresholds. Prepare rewrites a wing shape's per-station loading and thickness. Flight maps a
 * measured load onto a synthetic flight at FieldSpeed, finding the matching angle of attack by
 * searching the Aerodynamics model. The public static fields are shared mutable settings, so
 * changing one alters every later call.
 */
using System;
using BrireRa.Aeronautic;

namespace BrireRa
{
    /// <summary>
    /// Tunable runtime envelopes that turn a craft's flight state into the strength,
    /// reach and opacity of its visual vapor volumes.
    /// </summary>
    public static class KspBaseline
    {
        /// <summary>
        /// Relative humidity and offset handed to MoistAir.FromAltitude by Air.
        /// </summary>
        public static double Humidity = 0.9;
        public static double OffsetK = 5.0;

        public static double BaseReach = 2.9;
        public const double ExampleHumidity = 0.9, ExampleOffsetK = 10.0;
        public const double SpeedReachMin = 0.8, SpeedReachMax = 1.15;
        public const double AirfoilThickness = 0.06;
        public static double Density = 1.7;
        public static double FieldSpeed = 160.0;
        public static double OnsetOffsetG = 2.2, LoadGain = 1.4;
        public static double FieldWingLoading = 265.0;
        // Off: loading follows local chord only; on: the shape's own loading is scaled by it.
        public static bool LatticeLoading = false;
        public static double ChordPower = 0.5;
        public static double SlipShare = 1.0, RollShare = 1.0;

        public static double FadeLow = 18.0, FadeHigh = 42.0;

        public static double CoverFromG = 3.0, CoverFullG = 6.5;

        public static double CanardFromG = 3.0, CanardFullG = 6.5;

        public static double SheetFromG = 3.0, SheetFullG = 6.5;

        public static double RopeFromG = 2.0, RopeFullG = 4.5, RopeGain = 18.0;

        public static double RopeRadiusM = 0.65625;
        public static double GateFromG = 1.8, GateFullG = 2.6;

        public static double OpacityMin = 0.4, OpacityFromG = 3.0, OpacityFullG = 6.0;

        /// <summary>
        /// EquivalentLoad scales the load by up to AoaGain over the first range and raises a floor
        /// of up to AoaFloorG over the second, which fades away again between SeparatedFromDeg and
        /// SeparatedDeg.
        /// </summary>
        public static double AoaFromDeg = 12.0, AoaFullDeg = 25.0, AoaGain = 1.15;
        public static double AoaFloorG = 6.5, FloorFromDeg = 18.0, FloorFullDeg = 30.0;
        public static double SeparatedFromDeg = 100.0, SeparatedDeg = 120.0;
        public static double FloorSpeedFrom = 16.0, FloorSpeedFull = 40.0;
        public static double PostStallShare = 0.4;
        public static double PostStallFromDeg = 26.0;
        public static double PostStallFullDeg = 38.0;
        public static double PostStallSpeedFrom = 18.0, PostStallSpeedFull = 45.0;

        public static double LandingFloorG = 3.4;
        public static double GearBlendS = 1.5;

        /// <summary>
        /// Negative loads count as zero; the ramp runs from GateFromG to GateFullG, so 2.2 g gives
        /// 0.5.
        /// </summary>
        public static double LoadGate(double loadG) => Step(GateFromG, GateFullG, Math.Max(loadG, 0));
        /// <summary>
        /// Never below OpacityMin; at 4.5 g of either sign the ramp is 0.5, giving 0.4 + 0.6 × 0.5
        /// = 0.7.
        /// </summary>
        public static double LoadOpacity(double loadG) => OpacityMin + (1 - OpacityMin) * Step(OpacityFromG, OpacityFullG, Math.Abs(loadG));
        public static MoistAir Air(double altitudeM) => MoistAir.FromAltitude(altitudeM, Humidity, OffsetK);
        /// <summary>
        /// Assumes 64 stations in ChordM, Loading and Thickness. It finds the mean chord with the
        /// trapezoid rule, then sets each loading to (chord / mean) to the power ChordPower, times
        /// the old loading only when LatticeLoading is on. With 0.5, a station at twice the mean
        /// chord gets about 1.41. A zero span falls back to a mean of 1.
        /// </summary>
        public static void Prepare(WingShape shape)
        {
            double area = 0, span = 0;
            for (int i = 1; i < 64; ++i)
            {
                double ds = shape.StationSpan(i) - shape.StationSpan(i - 1);
                area += (shape.ChordM[i - 1] + shape.ChordM[i]) / 2.0 * ds; span += ds;
            }
            double mean = span > 0 ? area / span : 1;
            for (int i = 0; i < 64; ++i)
            {
                double lift = LatticeLoading ? shape.Loading[i] : 1;
                shape.Loading[i] = (float)(lift * Math.Pow(shape.ChordM[i] / Math.Max(mean, 0.001), ChordPower));
                shape.Thickness[i] = (float)AirfoilThickness;
            }
        }
        /// <summary>
        /// Zero for non-positive angles; otherwise it ramps in between PostStallFromDeg and
        /// PostStallFullDeg, fades out past SeparatedFromDeg, follows a speed ramp and vanishes as
        /// landing (clamped 0..1) reaches 1. At 32°, full speed and gear up: 0.4 × 0.5 = 0.2.
        /// </summary>
        public static double PostStallSheet(double alphaRad, double speed, double landing = 0)
        {
            double a = alphaRad * 180 / Math.PI; if (a <= 0) return 0;

            double separated = 1 - Step(SeparatedFromDeg, SeparatedDeg, a);
            return PostStallShare * Step(PostStallFromDeg, PostStallFullDeg, a) * separated *
                Step(PostStallSpeedFrom, PostStallSpeedFull, speed) * (1 - Math.Min(Math.Max(landing, 0), 1));
        }
        /// <summary>
        /// Negative loads give 0 and non-positive angles return the load unchanged. Otherwise the
        /// larger of scaled load and floor wins: 1 g at 24° scales to about 1.15 while the floor is
        /// 6.5 × 0.5 = 3.25, so 3.25 is returned.
        /// </summary>
        public static double EquivalentLoad(double loadG, double alphaRad, double landing = 0, double speed = 0)
        {
            double a = alphaRad * 180 / Math.PI;
            if (loadG < 0) return 0; if (a <= 0) return loadG;

            double scaled = loadG * (1 + (AoaGain - 1) * Step(AoaFromDeg, AoaFullDeg, a));
            double floor = AoaFloorG * Step(FloorFromDeg, FloorFullDeg, a) * (1 - Step(SeparatedFromDeg, SeparatedDeg, a));

            // With the gear down the angle-of-attack floor blends toward the landing cap.
            floor += (Math.Min(floor, LandingFloorG) - floor) * Math.Min(Math.Max(landing, 0), 1);
            // A speed of 0 leaves the floor unscaled.
            floor *= speed > 0 ? Step(FloorSpeedFrom, FloorSpeedFull, speed) : 1;
            return Math.Max(scaled, floor);
        }

        /// <summary>
        /// Exponential approach toward 1 with gear down or 0 with gear up; a dt equal to GearBlendS
        /// closes about 63% of the gap, and negative dt changes nothing.
        /// </summary>
        public static double EaseLanding(double landing, bool gearDown, double dt) =>
            landing + ((gearDown ? 1.0 : 0) - landing) * (1 - Math.Exp(-Math.Max(dt, 0) / GearBlendS));

        /// <summary>
        /// Clamped smoothstep 3t² − 2t³; the ramps further down repeat this formula inline. from
        /// and to must differ.
        /// </summary>
        static double Step(double from, double to, double x)
        {
            double t = Math.Min(Math.Max((x - from) / (to - from), 0), 1);
            return t * t * (3 - 2 * t);
        }
        /// <summary>
        /// Keeps the sign, removes the ±OnsetOffsetG dead band and scales the rest: 5 g gives (5 −
        /// 2.2) × 1.4 = 3.92.
        /// </summary>
        public static double FieldLoad(double loadG) =>
            Math.Sign(loadG) * Math.Max(Math.Abs(loadG) - OnsetOffsetG, 0) * LoadGain;

        /// <summary>
        /// The wanted load is FieldLoad × FieldWingLoading × planform area / mass, with mass
        /// floored at 1; sideslip and roll rate pass through scaled by their shares.
        /// </summary>
        public static VaporFlight Flight(VaporAirframe airframe, MoistAir air,
                                         double loadG, double beta, double roll) => new VaporFlight
        {
            AirspeedMPerS = FieldSpeed,
            AngleOfAttackRad = AngleForLoad(airframe,
                FieldLoad(loadG) * FieldWingLoading * Aerodynamics.PlanformOf(airframe).AreaM2 /
                Math.Max(airframe.MassKg, 1), FieldSpeed, air),
            SideslipRad = beta * SlipShare,
            RollRateRadPerS = roll * RollShare
        };

        /// <summary>
        /// Square-root speed ratio clamped to SpeedReachMin..SpeedReachMax: FieldSpeed gives 1, a
        /// quarter of it gives 0.5, raised to 0.8.
        /// </summary>
        public static double SpeedReach(double speed) =>
            Math.Min(Math.Max(Math.Sqrt(Math.Max(speed, 0) / FieldSpeed), SpeedReachMin), SpeedReachMax);

        public static double Fade(double speed)
        {
            double t = Math.Min(Math.Max((speed - FadeLow) / (FadeHigh - FadeLow), 0), 1);
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Scans whole degrees 1 to 50 for the angle of peak modelled load. Loads at or above the
        /// peak return that angle; smaller ones are bisected 30 times between 0 and it, assuming
        /// load rises over that range. The sign is applied last; a near-zero load, or a model with
        /// no positive load, yields 0.
        /// </summary>
        public static double AngleForLoad(VaporAirframe a, double loadFactor, double airspeed, MoistAir air)
        {
            double magnitude = Math.Abs(loadFactor);
            if (magnitude < 1e-6) return 0;

            double best = 0, peak = 0;
            for (int d = 1; d <= 50; ++d)
            {
                double alpha = d * Math.PI / 180, value = Load(a, alpha, airspeed, air);
                if (value > peak) { peak = value; best = alpha; }
            }
            double sign = loadFactor < 0 ? -1 : 1;
            if (magnitude >= peak) return sign * best;

            double lo = 0, hi = best;
            for (int i = 0; i < 30; ++i) { double mid = (lo + hi) / 2; if (Load(a, mid, airspeed, air) < magnitude) lo = mid; else hi = mid; }
            return sign * (lo + hi) / 2;
        }

        /// <summary>
        /// Only airspeed and angle of attack are set on the flight passed to the model.
        /// </summary>
        static double Load(VaporAirframe a, double alpha, double airspeed, MoistAir air) =>
            Aerodynamics.State(a, new VaporFlight { AirspeedMPerS = airspeed, AngleOfAttackRad = alpha }, air).LoadFactor;
        public static double SheetSpeed(double speed) => Step(80.0, 140.0, speed);
        /// <summary>
        /// Only positive load counts, and the speed ramp from 80 to 140 must also be up.
        /// </summary>
        public static double SheetStrength(double measuredLoadG, double speed) =>
            Step(SheetFromG, SheetFullG, Math.Max(measuredLoadG, 0)) * SheetSpeed(speed);
        /// <summary>
        /// Falls from 1 to 0 as load magnitude goes from SheetFromG to SheetFullG; 4.75 g gives
        /// 0.5.
        /// </summary>
        public static double SheetCut(double loadG)
        {
            double t = Math.Min(Math.Max((Math.Abs(loadG) - SheetFromG) / (SheetFullG - SheetFromG), 0), 1);
            return 1 - t * t * (3 - 2 * t);
        }
        /// <summary>
        /// Positive loads only, reaching RopeGain at RopeFullG; 3.25 g gives 9.
        /// </summary>
        public static double RopeStrength(double loadG)
        {
            double t = Math.Min(Math.Max((loadG - RopeFromG) / (RopeFullG - RopeFromG), 0), 1);
            return RopeGain * t * t * (3 - 2 * t);
        }
        /// <summary>
        /// Same falling curve as SheetCut, with the canard thresholds.
        /// </summary>
        public static double CanardCut(double loadG)
        {
            double t = Math.Min(Math.Max((Math.Abs(loadG) - CanardFromG) / (CanardFullG - CanardFromG), 0), 1);
            return 1 - t * t * (3 - 2 * t);
        }
        /// <summary>
        /// Rising curve: 0 up to CoverFromG in magnitude, 1 from CoverFullG.
        /// </summary>
        public static double BodyCover(double loadG)
        {
            double t = Math.Min(Math.Max((Math.Abs(loadG) - CoverFromG) / (CoverFullG - CoverFromG), 0), 1);
            return t * t * (3 - 2 * t);
        }
    }
}

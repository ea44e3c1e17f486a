using System;

namespace BrireRa.Aeronautic
{
    /// <summary>How an airframe makes lift.
    /// Two mechanisms, modelled as two additive terms rather than one curve:
    ///
    ///   attached, potential flow   CL = a0(M) · sin α · cos² α
    ///   leading-edge vortex        CL = K · sin α · |sin α| · cos α · breakdown(α, Λ)
    ///
    /// The first uses the lift-curve slope from aspect ratio, mid-chord sweep
    /// and the Prandtl-Glauert β. The second is the vortex lift of the
    /// leading-edge cores, scaled by leading-edge sharpness and reduced as the
    /// vortex breaks down with rising angle of attack.</summary>
    public static class Aerodynamics
    {
        private const double G0 = 9.80665;
        private const double SectionEfficiency = 0.95;  // Cl_alpha,theta ~ 0.95 Cl_alpha,2D
        private const double LiftSlopeMaxMach = 0.9;
        public const double VortexSpacing = Math.PI / 4.0;
        public const double LeadingEdgeVortexSpan = 0.7;

        /// Floor on the Prandtl-Glauert β.
        public const double MinBeta = 0.15;
        /// <summary>Planform quantities from span, root and tip chords. The
        /// compressibility factor enters at the call that uses it.</summary>
        public static Planform PlanformOf(VaporAirframe a)
        {
            // Trapezoid area is span times the mean of root and tip chords. For example, span 10,
            // root 3 and tip 1 give area 20, aspect ratio 5, taper 1/3 and mean chord 2. The 1e-6
            // floors keep a zero-size wing from dividing by zero.
            double area = a.SpanM * (a.RootChordM + a.TipChordM) / 2.0;
            return new Planform
            {
                AreaM2 = area,
                AspectRatio = a.SpanM * a.SpanM / Math.Max(area, 1e-6),
                Taper = a.TipChordM / Math.Max(a.RootChordM, 1e-6),
                MeanChordM = area / Math.Max(a.SpanM, 1e-6),
            };
        }

        /// <summary>Sweep at a point given as a fraction of the local chord from
        /// the leading edge — 0 leading edge, 0.25 quarter chord, 0.5 mid chord,
        /// 1 trailing edge.</summary>
        public static double SweepAt(VaporAirframe a, double fraction)
        {
            Planform p = PlanformOf(a);
            // With taper 1 every chord line has the leading-edge sweep. With aspect ratio 5, taper
            // 1/3 and fraction 0.5, the tangent drops by 4·0.5·(2/3)/(5·4/3) = 0.2.
            return Math.Atan(Math.Tan(a.LeadingEdgeSweepRad)
                             - 4.0 * fraction * (1.0 - p.Taper) / (p.AspectRatio * (1.0 + p.Taper)));
        }

        /// Lift-curve slope per radian from aspect ratio and mid-chord sweep,
        /// with the Prandtl-Glauert β. The Mach number is held at
        /// LiftSlopeMaxMach above that value.
        public static double LiftSlope(VaporAirframe a, double mach)
        {
            double ar = PlanformOf(a).AspectRatio;
            // Negative Mach is read as 0, and the 0.9 cap keeps β at or above about 0.44, so the
            // division by β² below stays finite.
            double m = Math.Min(Math.Max(mach, 0.0), LiftSlopeMaxMach);
            double beta = Math.Sqrt(1.0 - m * m);
            double tanHalf = Math.Tan(SweepAt(a, 0.5));
            // For example, aspect ratio 5, Mach 0 and no sweep give √(25/0.9025 + 4) ≈ 5.63, so
            // the slope is 2π·5/7.63 ≈ 4.12 per radian.
            return 2.0 * Math.PI * ar / (2.0 + Math.Sqrt(ar * ar * beta * beta
                                                         / (SectionEfficiency * SectionEfficiency)
                                                         * (1.0 + tanHalf * tanHalf / (beta * beta)) + 4.0));
        }

        /// <summary>
        /// Potential is the lift slope itself. Vortex is (Kp − Kp²/(π·AR))/cos Λ, kept
        /// non-negative. The cosine floor of 0.05 limits the gain to 20× near 90° sweep. Sharpness
        /// is clamped to 0..1, and 0 removes the vortex term.
        /// </summary>
        public static void Polhamus(VaporAirframe a, double mach,
            out double potential, out double vortex)
        {
            double ar = PlanformOf(a).AspectRatio;
            potential = LiftSlope(a, mach);
            // With Kp 4.12 and aspect ratio 5: 4.12 − 16.97/15.71 ≈ 3.04. At 60° sweep this
            // becomes about 6.08 before sharpness.
            double v = Math.Max(potential - potential * potential / (Math.PI * ar), 0.0)
                       / Math.Max(Math.Cos(a.LeadingEdgeSweepRad), 0.05);
            vortex = v * Math.Min(Math.Max(a.LeadingEdgeSharpness, 0.0), 1.0);
        }

        /// Angles of attack at which vortex breakdown reaches the trailing edge
        /// and the apex, from the leading-edge sweep. The trailing-edge angle
        /// rises 1.3° per degree of sweep above 47° and is at least 3°; the
        /// apex angle lies 15° above it.
        public static void BreakdownAngles(double sweepRad,
            out double trailingEdge, out double apex)
        {
            double sweepDeg = sweepRad * 180.0 / Math.PI;
            // For example, 60° sweep gives 16.9° at the trailing edge and 31.9° at the apex.
            // Sweeps below about 49.3° sit on the 3° floor.
            double te = Math.Max(1.3 * (sweepDeg - 47.0), 3.0);
            trailingEdge = te * Math.PI / 180.0;
            apex = (te + 15.0) * Math.PI / 180.0;
        }

        /// 1 while the vortex holds, falling linearly to 0 across the breakdown band.
        public static double BreakdownFraction(VaporAirframe a, double angleOfAttackRad)
        {
            BreakdownAngles(a.LeadingEdgeSweepRad, out double te, out double apex);
            // The band is always 15° wide, so the division is never by zero. Below the
            // trailing-edge angle the result is 1, and above the apex it is 0.
            return Math.Min(Math.Max((apex - angleOfAttackRad) / (apex - te), 0.0), 1.0);
        }
        public static void LiftCoefficient(VaporAirframe a, double alpha, double mach,
            out double potential, out double vortex)
        {
            Polhamus(a, mach, out double kp, out double kv);
            double s = Math.Sin(alpha);
            double c = Math.Cos(alpha);

            // sin α · cos² α is odd in α, so negative α mirrors positive α.
            potential = kp * s * c * c;

            // A broken-down vortex still keeps 40% of its lift.
            double breakdown = 0.4 + 0.6 * BreakdownFraction(a, Math.Abs(alpha));
            // s·|s| keeps the sign of α, so the vortex term is odd in α like the potential term.
            // Using sin² would lift in the same direction for both signs.
            vortex = kv * s * Math.Abs(s) * c * breakdown;
        }

        public struct FlightState
        {
            public double Mach;
            public double DynamicPressurePa;

            /// <summary>Total lift coefficient — the sum of both mechanisms.</summary>
            public double LiftCoefficient;
            public double PotentialLiftCoefficient;
            public double VortexLiftCoefficient;
            public double LiftN;
            public double LoadFactor;

            /// <summary>Circulation in each tip vortex, m²/s:
            /// Γ_tip = L / (ρ · U · d · b) with d = π/4.</summary>
            public double TipCirculation;

            /// <summary>Circulation carried by the leading-edge vortices, m²/s.</summary>
            public double LeadingEdgeCirculation;

            public double Breakdown;   // 1 vortex intact .. 0 fully broken
        }

        public static FlightState State(VaporAirframe a, VaporFlight flight, MoistAir air)
        {
            // Airspeed is clamped at zero; reverse flow is not modelled.
            double v = Math.Max(flight.AirspeedMPerS, 0.0);
            // SpeedOfSound floors temperature at 1 K, so the speed of sound is never zero here.
            double mach = v / air.SoundMPerS;
            double q = 0.5 * air.DensityKgPerM3 * v * v;
            double s = PlanformOf(a).AreaM2;

            LiftCoefficient(a, flight.AngleOfAttackRad, mach,
                out double cl_potential, out double cl_vortex);
            double cl = cl_potential + cl_vortex;

            double lift = q * s * cl;
            // The 1 mm span floor keeps both circulation divisions finite.
            double b = Math.Max(a.SpanM, 1e-3);
            // The load factor uses a mass floored at 1 kg. Tip circulation uses |lift| and is 0 at
            // zero airspeed, which avoids 0/0. Leading-edge circulation drops negative vortex
            // lift.
            return new FlightState
            {
                Mach = mach,
                DynamicPressurePa = q,
                LiftCoefficient = cl,
                PotentialLiftCoefficient = cl_potential,
                VortexLiftCoefficient = cl_vortex,
                LiftN = lift,
                LoadFactor = lift / (Math.Max(a.MassKg, 1.0) * G0),
                TipCirculation = v > 0.0
                    ? Math.Abs(lift) / (air.DensityKgPerM3 * v * VortexSpacing * b)
                    : 0.0,
                LeadingEdgeCirculation = v * s * Math.Max(cl_vortex, 0.0) / (1.4 * b),
                Breakdown = BreakdownFraction(a, Math.Abs(flight.AngleOfAttackRad)),
            };
        }

        /// Angle of attack that produces a given load factor.
        /// The load is sampled at whole degrees up to 50° to find its peak, and
        /// the angle is then bisected between zero and the peak angle. A load
        /// beyond the peak returns the peak angle. The sign follows the load.
        public static double AngleOfAttackForLoad(VaporAirframe a, double loadFactor, double airspeed, MoistAir air)
        {
            // Each call builds a full state, so one solve costs up to 90 evaluations. At zero
            // airspeed every load is 0 and the peak angle 0 is returned.
            Func<double, double> loadAt = alpha => State(a, new VaporFlight
            {
                AirspeedMPerS = airspeed,
                AngleOfAttackRad = alpha,
            }, air).LoadFactor;

            // Math.Sign throws on NaN. A zero load takes the positive sign and bisects to the
            // angle where the load first reaches 0.
            double sign = Math.Sign(loadFactor);
            if (sign == 0.0)
            {
                sign = 1.0;
            }

            double n = Math.Abs(loadFactor);
            double peakAlpha = 0.0, peakLoad = 0.0;
            // sampling
            for (int i = 1; i <= 50; i++)
            {
                double alpha = i * Math.PI / 180.0;
                double load = loadAt(alpha);
                // Strict > keeps the first of equal peaks. If no sample exceeds 0, the peak angle
                // stays 0.
                if (load > peakLoad)
                {
                    peakLoad = load;
                    peakAlpha = alpha;
                }
            }

            // requested load at or beyond the peak
            if (n >= peakLoad)
            {
                return sign * peakAlpha;
            }

            double low = 0.0, high = peakAlpha;
            // Forty halvings narrow a bracket of at most 50° by 2⁴⁰. This assumes the load rises
            // steadily from 0 up to the peak angle.
            for (int i = 0; i < 40; i++)
            {
                double mid = (low + high) / 2.0;
                if (loadAt(mid) < n)
                {
                    low = mid;
                }
                else
                {
                    high = mid;
                }
            }
            return sign * (low + high) / 2.0;
        }


        /// Karman-Tsien correction to an incompressible coefficient:
        /// CL = CL0 / (beta + M^2/(1+beta) · CL0/2).
        /// The denominator is kept at no less than half of β.
        public static double KarmanTsien(double incompressible, double mach)
        {
            // CompressibilityBeta clamps from below, so a Mach near 1 still
            // returns a finite correction rather than dividing by the zero that
            // sqrt(1 − M²) reaches at sonic speed.
            double beta = CompressibilityBeta(mach);
            // At Mach 0, β is 1 and the coefficient is returned unchanged. At Mach 0.8 with CL0
            // 0.5: β 0.6, denominator 0.6 + 0.4·0.25 = 0.7, result about 0.714.
            double corrected = beta + (mach * mach) / (1.0 + beta) * (incompressible / 2.0);
            // A negative coefficient can shrink the denominator toward zero; the β/2 floor keeps
            // it positive.
            return incompressible / Math.Max(corrected, beta * 0.5);
        }

        /// Prandtl-Glauert β = √|1 − M²|, floored at MinBeta so that it stays
        /// finite near sonic speed.
        public static double CompressibilityBeta(double mach)
        {
            // The absolute value turns supersonic Mach into √(M²−1) instead of NaN. At Mach 1 the
            // floor gives 0.15.
            return Math.Max(Math.Sqrt(Math.Abs(1.0 - mach * mach)), MinBeta);
        }

        /// Critical pressure coefficient, at which the local flow reaches sonic speed:
        /// CP = 2/(γ·M²) · [((2 + (γ−1)·M²)/(γ+1))^(γ/(γ−1)) − 1].
        public static double CriticalPressure(double mach)
        {
            // M² is floored at 1e-6 to avoid dividing by zero at rest. Low Mach still gives a
            // large negative coefficient.
            double m2 = Math.Max(mach * mach, 1e-6);
            double gamma = Atmosphere.AirGamma;
            return 2.0 / (gamma * m2)
                   * (Math.Pow((2.0 + (gamma - 1.0) * m2) / (gamma + 1.0), gamma / (gamma - 1.0)) - 1.0);
        }

        public static double PressureRatio(double coefficient, double mach)
        {
            return 1.0 + Atmosphere.AirGamma / 2.0 * mach * mach * coefficient;
        }

        /// <summary>Wing geometry reduced to the quantities the flow calculations
        /// use. Everything here follows from <see cref="VaporAirframe"/>.</summary>
        public struct Planform
        {
            public double AreaM2;
            public double AspectRatio;
            public double Taper;
            public double MeanChordM;
        }
    }
}

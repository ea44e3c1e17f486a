using System;
using System.Collections.Generic;

namespace BrireRa.Aeronautic
{
    /// <summary>One exposed surface: the coordinates of its polygon outline,
    /// its thickness and the vertical component of its normal.</summary>
    public class SurfacePolygon
    {
        public double[] X;
        public double[] Y;
        public double[] Z;
        public double ThicknessM;
        public double NormalY;       // 1 horizontal — lift, 0 vertical — side force
    }

    /// <summary>Derives the airframe coefficients from the vessel's own
    /// aerodynamic geometry instead of taking them from a table. The KSP call
    /// site harvests, this builds; detached so it can be tested with plain
    /// lists.</summary>
    public static class AirframeBuilder
    {
        /// Smallest vertical component of a surface normal for the surface
        /// to count as lifting.
        private const double MinNormalY = 0.7;

        /// The body radius is taken as the wing root only when it is less than
        /// this share of the farthest reach of the lifting surfaces.
        private const double BodyReachShare = 0.5;

        /// <summary>
        /// On false both outputs are null. On true both are set, because shape and airframe are
        /// assigned only after measurement succeeds.
        /// </summary>
        public static bool Build(List<SurfacePolygon> parts,
            double noseX, double tailX, double bodyRadiusM, double bodyHeightM,
            double massKg,
            out VaporAirframe airframe, out WingShape shape)
        {
            airframe = null;
            shape = null;
            var surfaces = new List<SurfacePolygon>();
            double reach = 0.0;

            foreach (SurfacePolygon p in parts)
            {
                // Surfaces nearer vertical than the threshold, and outlines with fewer than three
                // points, never count. Only X is checked for length, and Y and Z are expected to
                // match it.
                if (p.NormalY < MinNormalY || p.X.Length < 3)
                {
                    continue;
                }
                surfaces.Add(p);
                reach = Math.Max(reach, Reach(p));
            }
            if (surfaces.Count == 0)
            {
                return false;
            }

            // Measure from the body side when the body is narrow against the
            // wing, otherwise from the centreline.
            double root = bodyRadiusM < BodyReachShare * reach ? bodyRadiusM : 0.0;
            // For example, body radius 1 against reach 5 measures from 1 m. Against reach 1.5 it
            // measures from the centreline.
            PlanformMeasure.Result measured = PlanformMeasure.Measure(surfaces, root);
            if (measured == null)
            {
                return false;
            }
            shape = measured.Shape;

            // The tip chord is read at an outboard panel.
            int outboard = 63;

            airframe = VaporAirframe.Default();
            // The measured shape covers one side, so the span doubles the semispan.
            airframe.SpanM = 2.0 * shape.SemispanM;
            airframe.RootChordM = measured.RootChord;
            airframe.TipChordM = shape.ChordM[outboard];
            airframe.LeadingEdgeSweepRad = Math.Atan(measured.TanSweep);
            airframe.ApexM = measured.Apex;
            airframe.WingHeightM = measured.MidRoot;
            airframe.DihedralRad = Math.Atan(measured.TanDihedral);
            airframe.Thickness = measured.Thickness;

            airframe.RootSpanM = shape.RootSpanM;
            airframe.NoseM = -noseX;
            // Length is floored at 0.5 m, radius at 0.1 m and mass at 1 kg. Height is passed
            // through without a floor.
            airframe.FuselageLengthM = Math.Max(tailX - noseX, 0.5);
            airframe.FuselageRadiusM = Math.Max(bodyRadiusM, 0.1);

            airframe.FuselageHeightM = bodyHeightM;
            airframe.MassKg = Math.Max(massKg, 1.0);
            return true;
        }

        /// Farthest a surface reaches from the vessel's centreline.
        private static double Reach(SurfacePolygon p)
        {
            double r = 0.0;
            foreach (double z in p.Z)
            {
                r = Math.Max(r, Math.Abs(z));
            }
            return r;
        }
    }
}

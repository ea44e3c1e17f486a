using System;

namespace BrireRa.Aeronautic
{
    /// <summary>One side of the main wing as 64 spanwise stations, evenly spaced from
    /// InnerSpanM (index 0) to the tip (index 63). Airframe axes: X toward the tail, Y up,
    /// span outward from the centreline.</summary>
    public class WingShape
    {
        public float[] LeadingM = new float[64];
        public float[] ChordM = new float[64];
        public float[] MidM = new float[64];          // height of the mid-plane
        public float[] Thickness = new float[64];     // thickness over chord
        public float[] Loading = new float[64];       // lift per span over the mean wing's, about 1

        public double SemispanM;
        /// The body side, or further out where the main wing's own outlines start.
        public double RootSpanM;
        /// Innermost lifting surface, strakes included; never outboard of the root.
        public double InnerSpanM;

        public WingCover Cover;
        /// The larger second lifting group, ahead or behind; null when there is none.
        public SecondarySurface Secondary;
        /// The largest lifting group ahead of the wing; null when there is none.
        public SecondarySurface Canard;

        public struct Station
        {
            public double LeadingM;
            public double ChordM;
            public double MidM;
            public double Thickness;
            public double Loading;
        }

        /// <summary>
        /// Span of station i. Defined past 63 as well, on the same spacing.
        /// </summary>
        public double StationSpan(int i)
        {
            return InnerSpanM + (SemispanM - InnerSpanM) * i / 63.0;
        }

        /// <summary>
        /// Linear between the two stations around the span, held at the end stations outside
        /// them.
        /// </summary>
        public Station At(double span)
        {
            double position = Math.Min(Math.Max((span - InnerSpanM) / Math.Max(SemispanM - InnerSpanM, 1e-6), 0), 1) * 63.0;
            int index = Math.Min((int)Math.Floor(position), 62);
            double t = position - index;
            return new Station
            {
                LeadingM = Lerp(LeadingM, index, t),
                ChordM = Lerp(ChordM, index, t),
                MidM = Lerp(MidM, index, t),
                Thickness = Lerp(Thickness, index, t),
                Loading = Lerp(Loading, index, t)
            };
        }

        static double Lerp(float[] values, int index, double t)
        {
            return values[index] + ((double)values[index + 1] - values[index]) * t;
        }

        /// <summary>
        /// Own station arrays; cover and second surfaces are shared.
        /// </summary>
        public WingShape Copy()
        {
            WingShape copy = (WingShape)MemberwiseClone();
            copy.LeadingM = (float[])LeadingM.Clone();
            copy.ChordM = (float[])ChordM.Clone();
            copy.MidM = (float[])MidM.Clone();
            copy.Thickness = (float[])Thickness.Clone();
            copy.Loading = (float[])Loading.Clone();
            return copy;
        }

        /// <summary>
        /// The straight-edged wing the airframe's numbers describe: apex and root chord at the
        /// root span, leading edge at the sweep, chord tapering linearly to the tip chord, mid
        /// height rising at the dihedral. Example: the default airframe puts the tip leading edge
        /// at -5.66 + 5.4·tan 55° ≈ 2.05 m.
        /// </summary>
        public static WingShape Trapezoid(VaporAirframe a)
        {
            WingShape shape = new WingShape
            {
                SemispanM = a.SpanM / 2,
                RootSpanM = a.RootSpanM,
                InnerSpanM = a.RootSpanM
            };
            double exposed = Math.Max(shape.SemispanM - a.RootSpanM, 1e-3);
            double tanSweep = Math.Tan(a.LeadingEdgeSweepRad);
            double tanDihedral = Math.Tan(a.DihedralRad);
            for (int i = 0; i < 64; i++)
            {
                double past = shape.StationSpan(i) - a.RootSpanM;
                shape.LeadingM[i] = (float)(a.ApexM + past * tanSweep);
                shape.ChordM[i] = (float)(a.RootChordM + (a.TipChordM - a.RootChordM) * past / exposed);
                shape.MidM[i] = (float)(a.WingHeightM + past * tanDihedral);
                shape.Thickness[i] = (float)a.Thickness;
            }
            Schrenk(shape);
            return shape;
        }

        public static double Hypot(double a, double b)
        {
            return Math.Sqrt(a * a + b * b);
        }

        /// <summary>
        /// Schrenk's loading: the mean of the chord share and an ellipse over the whole span,
        /// both with an average of 1 on a wing from the centreline. The mean chord is taken over
        /// the stations, as KspBaseline.Prepare takes it.
        /// </summary>
        internal static void Schrenk(WingShape shape)
        {
            double area = 0, span = 0;
            for (int i = 1; i < 64; i++)
            {
                double ds = shape.StationSpan(i) - shape.StationSpan(i - 1);
                area += (shape.ChordM[i - 1] + shape.ChordM[i]) / 2.0 * ds;
                span += ds;
            }
            double mean = span > 0 ? area / span : 1;
            for (int i = 0; i < 64; i++)
            {
                double eta = Math.Min(shape.StationSpan(i) / Math.Max(shape.SemispanM, 1e-3), 1);
                shape.Loading[i] = (float)(0.5 * (shape.ChordM[i] / Math.Max(mean, 1e-3) + 4 / Math.PI * Math.Sqrt(1 - eta * eta)));
            }
        }
    }

    /// <summary>A second lifting group, canard or tail, as a straight-edged panel per side
    /// from its root to its tip. Area counts both sides.</summary>
    public class SecondarySurface
    {
        public double AreaM2;
        public bool IsCanard;
        public double SemispanM;
        public double RootSpanM;
        public double RootLeadingM;
        public double RootChordM;
        public double RootHeightM;
        public double TipLeadingM;
        public double TipChordM;
        public double TipHeightM;
    }
}

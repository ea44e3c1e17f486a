using System;

namespace BrireRa.Aeronautic
{
    /// <summary>
    /// Where a tip trail starts and how it moves. The trail leaves the tip trailing edge
    /// (TipX, TipY, ±SemispanM) along the flow (CosAlpha, SinAlpha, FlowZ), sinks Descent per
    /// metre and rolls inboard with the e-folding length RollupM.
    /// </summary>
    public struct TrailLayout
    {
        public double TipX;
        public double TipY;
        public double SemispanM;
        public double CosAlpha;
        public double SinAlpha;
        public double FlowZ;
        public double Descent;
        public double RollupM;
        public double LengthM;
    }

    /// <summary>
    /// Both trails of one surface as x,y,z triples, SpacingM apart along the trail, the first at
    /// the tip. Positive is the +Z tip, Negative the -Z tip.
    /// </summary>
    public class TrailPaths
    {
        public float[] Positive;
        public float[] Negative;
        public double SpacingM;
    }

    public static class Trails
    {
        // Points per trail; the spacing stretches with the length.
        const int Count = 64;

        /// <summary>
        /// The trails of a steady flow. A passed paths object is refilled and returned.
        /// </summary>
        public static TrailPaths Straight(TrailLayout layout, TrailPaths reuse)
        {
            return Build(layout, reuse, null, 1);
        }

        internal static TrailPaths Build(TrailLayout l, TrailPaths reuse, FlowTrack track, double stepM)
        {
            TrailPaths paths = reuse ?? new TrailPaths();
            if (paths.Positive == null || paths.Positive.Length != Count * 3)
                paths.Positive = new float[Count * 3];
            if (paths.Negative == null || paths.Negative.Length != Count * 3)
                paths.Negative = new float[Count * 3];
            double spacing = l.LengthM / (Count - 1);
            paths.SpacingM = spacing;
            // The pair sinks against the lift: across the flow and down.
            double norm = Math.Max(Math.Sqrt(l.CosAlpha * l.CosAlpha + l.SinAlpha * l.SinAlpha), 1e-9);
            double downX = l.SinAlpha / norm;
            double downY = -l.CosAlpha / norm;
            // Rolled up, each trail sits at the centroid of an elliptic loading, π/4 of the
            // semispan out.
            double inboard = (1 - Aerodynamics.VortexSpacing) * l.SemispanM;
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < Count; i++)
            {
                double along = i * spacing;
                double drop = l.Descent * along;
                double span = l.SemispanM - inboard * (1 - Math.Exp(-along / Math.Max(l.RollupM, 0.001)));
                int p = 3 * i;
                paths.Positive[p] = paths.Negative[p] = (float)(l.TipX + x + downX * drop);
                paths.Positive[p + 1] = paths.Negative[p + 1] = (float)(l.TipY + y + downY * drop);
                paths.Positive[p + 2] = (float)(z + span);
                paths.Negative[p + 2] = (float)(z - span);
                // The next step drifts with the flow of the call when its air passed the tip.
                double fx = l.CosAlpha, fy = l.SinAlpha, fz = l.FlowZ;
                if (track != null)
                    track.Flow((int)((along + 0.5 * spacing) / stepM), out fx, out fy, out fz);
                x += fx * spacing;
                y += fy * spacing;
                z += fz * spacing;
            }
            return paths;
        }

        /// <summary>
        /// Distance along the path of its nearest point to (x, y, z). Before the start, the
        /// negative distance ahead of it along the flow.
        /// </summary>
        public static double NearestAlong(float[] points, double spacing, double cos, double sin, double flowZ, double x, double y, double z)
        {
            double ahead = (x - points[0]) * cos + (y - points[1]) * sin + (z - points[2]) * flowZ;
            if (ahead < 0)
                return ahead;
            double best = double.PositiveInfinity;
            double along = 0;
            for (int p = 0; p + 5 < points.Length; p += 3)
            {
                double ax = points[p], ay = points[p + 1], az = points[p + 2];
                double dx = points[p + 3] - ax, dy = points[p + 4] - ay, dz = points[p + 5] - az;
                double length2 = dx * dx + dy * dy + dz * dz;
                double t = length2 > 0 ? Math.Min(Math.Max(((x - ax) * dx + (y - ay) * dy + (z - az) * dz) / length2, 0), 1) : 0;
                double ex = x - ax - dx * t, ey = y - ay - dy * t, ez = z - az - dz * t;
                double distance2 = ex * ex + ey * ey + ez * ez;
                if (distance2 < best)
                {
                    best = distance2;
                    along = (p / 3 + t) * spacing;
                }
            }
            return along;
        }

        /// <summary>
        /// The point at a distance along the path, held at its ends.
        /// </summary>
        public static void Point(float[] points, double spacing, double along, out double x, out double y, out double z)
        {
            int last = points.Length / 3 - 1;
            double position = Math.Min(Math.Max(along / spacing, 0), last);
            int index = Math.Min((int)position, last - 1);
            double t = position - index;
            int p = 3 * index;
            x = points[p] + (points[p + 3] - points[p]) * t;
            y = points[p + 1] + (points[p + 4] - points[p + 1]) * t;
            z = points[p + 2] + (points[p + 5] - points[p + 2]) * t;
        }
    }

    /// <summary>
    /// Bends the trails with the flow the air had when it passed the tip. Each call pushes the
    /// flow of its trail; the air that passed n calls ago has drifted since along the flow of
    /// its own call. StepM metres of air pass the tip between calls. The airframe's turn
    /// between calls shows only as the change in flow.
    /// </summary>
    public class TrailHistory
    {
        readonly double stepM;
        // Compute asks for the main and the second trails in turn; each keeps its own track,
        // told apart by where its tip is.
        readonly FlowTrack[] tracks = { new FlowTrack(), new FlowTrack() };
        int last;

        public TrailHistory(double stepM = 1)
        {
            this.stepM = Math.Max(stepM, 0.001);
        }

        /// <summary>
        /// The trails bent by the history. A passed paths object is refilled and returned.
        /// </summary>
        public TrailPaths Paths(TrailLayout layout, TrailPaths current)
        {
            int which = tracks[0].Holds(layout) ? 0 : tracks[1].Holds(layout) ? 1 : 1 - last;
            FlowTrack track = tracks[which];
            if (!track.Holds(layout))
                track.Start(layout);
            track.Push(layout.CosAlpha, layout.SinAlpha, layout.FlowZ);
            last = which;
            return Trails.Build(layout, current, track, stepM);
        }
    }

    // The flows of one trail's past calls, newest first.
    class FlowTrack
    {
        const int Depth = 64;
        readonly double[] flows = new double[3 * Depth];
        int head;
        int count;
        double tipX = double.NaN;
        double semispanM = double.NaN;

        public bool Holds(TrailLayout layout)
        {
            return layout.TipX == tipX && layout.SemispanM == semispanM;
        }

        public void Start(TrailLayout layout)
        {
            tipX = layout.TipX;
            semispanM = layout.SemispanM;
            count = 0;
        }

        public void Push(double x, double y, double z)
        {
            head = (head + Depth - 1) % Depth;
            flows[3 * head] = x;
            flows[3 * head + 1] = y;
            flows[3 * head + 2] = z;
            count = Math.Min(count + 1, Depth);
        }

        // Calls older than the history read its oldest flow.
        public void Flow(int age, out double x, out double y, out double z)
        {
            int i = 3 * ((head + Math.Min(age, count - 1)) % Depth);
            x = flows[i];
            y = flows[i + 1];
            z = flows[i + 2];
        }
    }
}

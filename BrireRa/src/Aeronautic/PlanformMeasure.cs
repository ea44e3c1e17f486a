using System;
using System.Collections.Generic;

namespace BrireRa.Aeronautic
{
    /// <summary>Reads the main wing and a second lifting group off the lifting outlines.
    /// Outlines are folded onto one side (span = |Z|), so a lost wing still measures from the
    /// side that is left. Outlines that touch in plan form one group; the largest group is the
    /// wing. A group ahead of it lying wholly inboard of its root is a strake and joins it; of
    /// the rest the largest is the second surface, and the largest ahead is the canard.</summary>
    public static class PlanformMeasure
    {
        /// Outlines nearer than this in plan belong to one group.
        private const double TouchM = 0.2;

        /// Sections are read this far inside the span ends, where an outline may end on a point
        /// or along an edge.
        private const double InsetM = 0.02;

        /// Edges whose ends differ by less than this in span lie along a section line.
        private const double AlongM = 1e-4;

        public class Result
        {
            public WingShape Shape;
            public double RootChord;
            /// Leading edge from the root station to the tip, over the exposed span.
            public double TanSweep;
            /// Leading edge at the root span.
            public double Apex;
            /// Mid height at the root span.
            public double MidRoot;
            public double TanDihedral;
            /// Thickness over chord, outboard of the root.
            public double Thickness;
        }

        class Group
        {
            public List<SurfacePolygon> Parts = new List<SurfacePolygon>();
            public double Area;        // both sides, twice the larger side
            public double CentroidX;
            public double Inner = double.PositiveInfinity;
            public double Outer;
            public SecondarySurface Surface;
            public double Positive, Negative, Weight;   // area per side, centroid weight
        }

        /// <summary>
        /// Null when the largest group reaches no further out than the root, or no station of it
        /// can be read.
        /// </summary>
        public static Result Measure(List<SurfacePolygon> surfaces, double rootSpan)
        {
            List<Group> groups = Groups(surfaces);
            Group main = null;
            foreach (Group g in groups)
            {
                if (main == null || g.Area > main.Area)
                    main = g;
            }
            if (main == null)
                return null;

            var wing = new List<SurfacePolygon>(main.Parts);
            double inner = main.Inner;
            double semispan = main.Outer;
            Group second = null, canard = null;
            foreach (Group g in groups)
            {
                if (g == main)
                    continue;
                bool ahead = g.CentroidX < main.CentroidX;
                // A strake runs along the body inboard of the wing root; its edge is the wing's.
                if (ahead && g.Outer <= main.Inner + TouchM)
                {
                    wing.AddRange(g.Parts);
                    inner = Math.Min(inner, g.Inner);
                    continue;
                }
                if (second == null || g.Area > second.Area)
                    second = g;
                if (ahead && (canard == null || g.Area > canard.Area))
                    canard = g;
            }
            // The root is the body side, or further out where the wing itself starts.
            double root = Math.Max(rootSpan, main.Inner);
            if (semispan <= root)
                return null;

            var shape = new WingShape { SemispanM = semispan, RootSpanM = root, InnerSpanM = inner };
            double inset = Math.Min(InsetM, 0.01 * (semispan - inner));
            double[] thickM = new double[64];
            bool[] found = new bool[64];
            bool any = false;
            for (int i = 0; i < 64; i++)
            {
                double span = Math.Min(Math.Max(shape.StationSpan(i), inner + inset), semispan - inset);
                double lead, trail, mid, thick;
                if (!Section(wing, span, out lead, out trail, out mid, out thick))
                    continue;
                shape.LeadingM[i] = (float)lead;
                shape.ChordM[i] = (float)(trail - lead);
                shape.MidM[i] = (float)mid;
                thickM[i] = thick;
                found[i] = true;
                any = true;
            }
            if (!any)
                return null;
            // Spans no outline crosses, such as between a strake and the wing root, are bridged
            // straight across.
            for (int i = 0; i < 64; i++)
            {
                if (found[i])
                    continue;
                int a = i - 1, b = i + 1;
                while (a >= 0 && !found[a])
                    a--;
                while (b < 64 && !found[b])
                    b++;
                int from = a >= 0 ? a : b, to = b < 64 ? b : a;
                double t = to != from ? (double)(i - from) / (to - from) : 0;
                shape.LeadingM[i] = (float)(shape.LeadingM[from] + (shape.LeadingM[to] - shape.LeadingM[from]) * t);
                shape.ChordM[i] = (float)(shape.ChordM[from] + (shape.ChordM[to] - shape.ChordM[from]) * t);
                shape.MidM[i] = (float)(shape.MidM[from] + (shape.MidM[to] - shape.MidM[from]) * t);
                thickM[i] = thickM[from] + (thickM[to] - thickM[from]) * t;
            }
            double thickSum = 0, chordSum = 0;
            for (int i = 0; i < 64; i++)
            {
                // A station shorter in chord than its thickness reads as 1.
                shape.Thickness[i] = (float)(thickM[i] / Math.Max(shape.ChordM[i], thickM[i]));
                if (shape.StationSpan(i) >= root)
                {
                    thickSum += thickM[i];
                    chordSum += shape.ChordM[i];
                }
            }
            WingShape.Schrenk(shape);

            if (second != null)
                shape.Secondary = SurfaceOf(second, canard == second);
            if (canard != null)
                shape.Canard = SurfaceOf(canard, true);

            WingShape.Station rootStation = shape.At(root);
            double exposed = semispan - root;
            return new Result
            {
                Shape = shape,
                RootChord = rootStation.ChordM,
                TanSweep = (shape.LeadingM[63] - rootStation.LeadingM) / exposed,
                Apex = rootStation.LeadingM,
                MidRoot = rootStation.MidM,
                TanDihedral = (shape.MidM[63] - rootStation.MidM) / exposed,
                Thickness = chordSum > 0 ? thickSum / chordSum : 0
            };
        }

        /// <summary>
        /// Root and tip sections of a group, read just inside its span ends. One object per
        /// group, so a canard that is also the second surface is the same one.
        /// </summary>
        static SecondarySurface SurfaceOf(Group g, bool isCanard)
        {
            if (g.Surface != null)
                return g.Surface;
            var s = new SecondarySurface { AreaM2 = g.Area, IsCanard = isCanard, SemispanM = g.Outer, RootSpanM = g.Inner };
            double inset = Math.Min(InsetM, 0.01 * (g.Outer - g.Inner));
            double lead, trail, mid, thick;
            if (Section(g.Parts, g.Inner + inset, out lead, out trail, out mid, out thick))
            {
                s.RootLeadingM = lead;
                s.RootChordM = trail - lead;
                s.RootHeightM = mid;
            }
            if (Section(g.Parts, g.Outer - inset, out lead, out trail, out mid, out thick))
            {
                s.TipLeadingM = lead;
                s.TipChordM = trail - lead;
                s.TipHeightM = mid;
            }
            g.Surface = s;
            return s;
        }

        /// <summary>
        /// The outlines' chordwise cut at a span, on both sides: foremost leading edge, aftmost
        /// trailing edge, and each outline's mid height and thickness weighted by its cut
        /// length. False when no outline reaches the span.
        /// </summary>
        static bool Section(List<SurfacePolygon> parts, double span, out double lead, out double trail, out double mid, out double thickM)
        {
            lead = double.PositiveInfinity;
            trail = double.NegativeInfinity;
            double midSum = 0, thickSum = 0, weight = 0;
            foreach (SurfacePolygon p in parts)
            {
                double front = double.PositiveInfinity, back = double.NegativeInfinity, frontY = 0, backY = 0;
                Cut(p, span, ref front, ref frontY, ref back, ref backY);
                Cut(p, -span, ref front, ref frontY, ref back, ref backY);
                if (front > back)
                    continue;
                double w = Math.Max(back - front, 1e-6);
                midSum += w * (frontY + backY) / 2;
                thickSum += w * p.ThicknessM;
                weight += w;
                lead = Math.Min(lead, front);
                trail = Math.Max(trail, back);
            }
            mid = weight > 0 ? midSum / weight : 0;
            thickM = weight > 0 ? thickSum / weight : 0;
            return weight > 0;
        }

        /// Where the outline's edges cross the line Z = z: the foremost and aftmost points.
        static void Cut(SurfacePolygon p, double z, ref double front, ref double frontY, ref double back, ref double backY)
        {
            int n = p.X.Length;
            for (int k = 0; k < n; k++)
            {
                int m = (k + 1) % n;
                double z0 = p.Z[k], z1 = p.Z[m];
                // An edge lying on the line, to within rounding, gives both its ends.
                bool along = Math.Abs(z1 - z0) < AlongM;
                if (along ? Math.Abs(z0 - z) > AlongM : (z0 - z) * (z1 - z) > 0)
                    continue;
                double t = along ? 0 : (z - z0) / (z1 - z0);
                Take(p.X[k] + (p.X[m] - p.X[k]) * t, p.Y[k] + (p.Y[m] - p.Y[k]) * t, ref front, ref frontY, ref back, ref backY);
                if (along)
                    Take(p.X[m], p.Y[m], ref front, ref frontY, ref back, ref backY);
            }
        }

        static void Take(double x, double y, ref double front, ref double frontY, ref double back, ref double backY)
        {
            if (x < front)
            {
                front = x;
                frontY = y;
            }
            if (x > back)
            {
                back = x;
                backY = y;
            }
        }

        /// <summary>
        /// Joins outlines within TouchM of each other in the folded plan (X, |Z|), then sums each
        /// group's area, centroid and span reach.
        /// </summary>
        static List<Group> Groups(List<SurfacePolygon> surfaces)
        {
            int n = surfaces.Count;
            int[] parent = new int[n];
            for (int i = 0; i < n; i++)
                parent[i] = i;
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    if (Find(parent, i) != Find(parent, j) && Gap(surfaces[i], surfaces[j]) <= TouchM)
                        parent[Find(parent, i)] = Find(parent, j);
                }
            }
            var byRoot = new Dictionary<int, Group>();
            var groups = new List<Group>();
            for (int i = 0; i < n; i++)
            {
                int r = Find(parent, i);
                Group g;
                if (!byRoot.TryGetValue(r, out g))
                {
                    g = new Group();
                    byRoot[r] = g;
                    groups.Add(g);
                }
                SurfacePolygon p = surfaces[i];
                g.Parts.Add(p);
                double area = Area(p), minZ = double.PositiveInfinity, maxZ = double.NegativeInfinity, meanX = 0;
                for (int k = 0; k < p.X.Length; k++)
                {
                    minZ = Math.Min(minZ, p.Z[k]);
                    maxZ = Math.Max(maxZ, p.Z[k]);
                    meanX += p.X[k] / p.X.Length;
                }
                // An outline across the centreline starts at 0 and counts half to each side.
                bool across = minZ < 0 && maxZ > 0;
                g.Inner = Math.Min(g.Inner, across ? 0 : Math.Min(Math.Abs(minZ), Math.Abs(maxZ)));
                g.Outer = Math.Max(g.Outer, Math.Max(Math.Abs(minZ), Math.Abs(maxZ)));
                if (across)
                {
                    g.Positive += area / 2;
                    g.Negative += area / 2;
                }
                else if (maxZ > 0)
                    g.Positive += area;
                else
                    g.Negative += area;
                // Weighted by area, with a floor so flat-lined outlines still place it.
                g.CentroidX += (area + 1e-9) * meanX;
                g.Weight += area + 1e-9;
            }
            foreach (Group g in groups)
            {
                g.Area = 2 * Math.Max(g.Positive, g.Negative);
                g.CentroidX /= g.Weight;
            }
            return groups;
        }

        static int Find(int[] parent, int i)
        {
            while (parent[i] != i)
                i = parent[i] = parent[parent[i]];
            return i;
        }

        /// Plan area in X and Z, by the shoelace sum.
        static double Area(SurfacePolygon p)
        {
            double sum = 0;
            int n = p.X.Length;
            for (int k = 0; k < n; k++)
            {
                int m = (k + 1) % n;
                sum += p.X[k] * p.Z[m] - p.X[m] * p.Z[k];
            }
            return Math.Abs(sum) / 2;
        }

        /// <summary>
        /// Plan distance between two outlines folded onto one side: 0 when they overlap or one
        /// holds the other, otherwise the nearest corner-to-edge distance.
        /// </summary>
        static double Gap(SurfacePolygon a, SurfacePolygon b)
        {
            double aMinX, aMaxX, aMinZ, aMaxZ, bMinX, bMaxX, bMinZ, bMaxZ;
            Bounds(a, out aMinX, out aMaxX, out aMinZ, out aMaxZ);
            Bounds(b, out bMinX, out bMaxX, out bMinZ, out bMaxZ);
            // Boxes further apart than TouchM settle it.
            if (aMinX > bMaxX + TouchM || bMinX > aMaxX + TouchM || aMinZ > bMaxZ + TouchM || bMinZ > aMaxZ + TouchM)
                return double.PositiveInfinity;
            if (Inside(a.X[0], Math.Abs(a.Z[0]), b) || Inside(b.X[0], Math.Abs(b.Z[0]), a))
                return 0;
            double gap = double.PositiveInfinity;
            int na = a.X.Length, nb = b.X.Length;
            for (int i = 0; i < na; i++)
            {
                double ax0 = a.X[i], az0 = Math.Abs(a.Z[i]);
                double ax1 = a.X[(i + 1) % na], az1 = Math.Abs(a.Z[(i + 1) % na]);
                for (int j = 0; j < nb; j++)
                {
                    double bx0 = b.X[j], bz0 = Math.Abs(b.Z[j]);
                    double bx1 = b.X[(j + 1) % nb], bz1 = Math.Abs(b.Z[(j + 1) % nb]);
                    if (Crosses(ax0, az0, ax1, az1, bx0, bz0, bx1, bz1))
                        return 0;
                    gap = Math.Min(gap, Math.Min(PointToSegment(ax0, az0, bx0, bz0, bx1, bz1), PointToSegment(bx0, bz0, ax0, az0, ax1, az1)));
                }
            }
            return gap;
        }

        static void Bounds(SurfacePolygon p, out double minX, out double maxX, out double minZ, out double maxZ)
        {
            minX = minZ = double.PositiveInfinity;
            maxX = maxZ = double.NegativeInfinity;
            for (int k = 0; k < p.X.Length; k++)
            {
                minX = Math.Min(minX, p.X[k]);
                maxX = Math.Max(maxX, p.X[k]);
                minZ = Math.Min(minZ, Math.Abs(p.Z[k]));
                maxZ = Math.Max(maxZ, Math.Abs(p.Z[k]));
            }
        }

        /// Even-odd test of a point against the folded outline.
        static bool Inside(double x, double z, SurfacePolygon p)
        {
            bool inside = false;
            int n = p.X.Length;
            for (int k = 0, m = n - 1; k < n; m = k++)
            {
                double zk = Math.Abs(p.Z[k]), zm = Math.Abs(p.Z[m]);
                if ((zk > z) != (zm > z) && x < p.X[k] + (p.X[m] - p.X[k]) * (z - zk) / (zm - zk))
                    inside = !inside;
            }
            return inside;
        }

        static bool Crosses(double ax0, double az0, double ax1, double az1, double bx0, double bz0, double bx1, double bz1)
        {
            double d1 = Side(bx0, bz0, bx1, bz1, ax0, az0), d2 = Side(bx0, bz0, bx1, bz1, ax1, az1);
            double d3 = Side(ax0, az0, ax1, az1, bx0, bz0), d4 = Side(ax0, az0, ax1, az1, bx1, bz1);
            return d1 * d2 < 0 && d3 * d4 < 0;
        }

        static double Side(double x0, double z0, double x1, double z1, double x, double z)
        {
            return (x1 - x0) * (z - z0) - (z1 - z0) * (x - x0);
        }

        static double PointToSegment(double x, double z, double x0, double z0, double x1, double z1)
        {
            double dx = x1 - x0, dz = z1 - z0;
            double length2 = dx * dx + dz * dz;
            double t = length2 > 0 ? Math.Min(Math.Max(((x - x0) * dx + (z - z0) * dz) / length2, 0), 1) : 0;
            return WingShape.Hypot(x - x0 - t * dx, z - z0 - t * dz);
        }
    }
}

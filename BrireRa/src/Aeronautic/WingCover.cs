using System;
using System.Collections.Generic;

namespace BrireRa.Aeronautic
{
    /// <summary>
    /// The craft's meshes as a height field over (x, |z|), in square cells of CellM, so the vapour
    /// model can tell where a body lies over or beside the wing. Heights are airframe Y. A roof or
    /// top of -10000 means no mesh in that cell (or off the grid); a roof of -1000 means only the
    /// wing's own skin lies there.
    /// </summary>
    public class WingCover
    {
        // How far a sheet leans aft per metre of height.
        public const double FlowLean = 0.5;
        // Covered craft cap the reach chord at this share of the semispan ...
        public const double ReachSpanShare = 0.5;
        // ... and scale the reach back to this chord.
        public const double ReferenceChordM = 2.0;
        // Reach chord growth at full body cover.
        public const double ReachGrowth = 1.5;
        // Body sheet reach and strength against the wing sheet at the root.
        public const double BodyReach = 0.8;
        public const double BodyStrength = 0.6;

        const float NoCover = -10000f, NoRoof = -1000f;
        // Mesh higher than the wing's upper face by more than this is a body over the wing.
        const double SkinM = 0.15;
        // A body standing this far over the wing counts as standing.
        const double StandM = 0.4;
        // Flat body: skin at most this far over the root section.
        const double BodyRiseM = 1.0;
        // Mantle slope: metres down per metre out.
        const double MantleSlope = 1.0;
        // A forebody this share of the root chord ahead of the root is joined.
        const double JoinedShare = 0.25;

        public double CellM;
        public double CraftFlat = 1;      // 1 flat or blended, 0 a round body standing over the wing
        public double BodyRadiusM;        // half-width of the standing body at the root, 0 if none
        public double RaisedRootM;        // span where the wing clears a body over its front
        public double FrontM;             // forward bound margin of the sampled floor
        public WingShape SourceShape;     // the exposed outlines' shape, null if none are buried
        public bool[] SourceExposed;      // per station of SourceShape (or the shape): edge clear of a body
        public float[] RawTop;            // highest skin per cell
        public float[] Body;              // 1 on the flat body inboard of the root, else 0; null if none
        public bool ForebodyJoined;       // the flat body runs well ahead of the wing root
        public double BodyMinX, BodyMaxX, BodyTopM, BodySpanM;

        double x0, rootSpan;
        int nx, nz;
        // roof: highest skin over the wing's upper face, or any skin off the outlines; wing: the
        // outlines' upper face; mantle: the top draped outward at MantleSlope.
        float[] roof, wing, mantle;

        /// <summary>
        /// Rasterises the lifting outlines (NormalY at least minNormalY, as AirframeBuilder picks
        /// them) and the triangle soup (x, y, z per corner). Null with no outline or no mesh.
        /// </summary>
        public static WingCover Build(float[] tris, List<SurfacePolygon> surfaces, double rootSpan, double minNormalY)
        {
            var lifting = surfaces.FindAll(p => p.NormalY >= minNormalY && p.X.Length >= 3);
            if (tris == null || tris.Length < 9 || lifting.Count == 0)
                return null;
            double lo = double.MaxValue, hi = double.MinValue, reach = 0;
            for (int i = 0; i < tris.Length; i += 3)
            {
                lo = Math.Min(lo, tris[i]);
                hi = Math.Max(hi, tris[i]);
            }
            foreach (var p in lifting)
            {
                for (int k = 0; k < p.X.Length; k++)
                {
                    lo = Math.Min(lo, p.X[k]);
                    hi = Math.Max(hi, p.X[k]);
                    reach = Math.Max(reach, Math.Abs(p.Z[k]));
                }
            }
            // About 64 cells over the wing's reach, at most 512 along the craft, never under 5 cm.
            double cell = Math.Max(Math.Max(reach / 64, (hi - lo) / 512), 0.05);
            var c = new WingCover { CellM = cell, FrontM = 2 * cell, rootSpan = rootSpan, x0 = lo - cell };
            c.nx = (int)Math.Ceiling((hi - lo) / cell) + 2;
            c.nz = (int)Math.Ceiling((reach + 1) / cell);
            int n = c.nx * c.nz;
            c.RawTop = Filled(n, NoCover);
            c.roof = Filled(n, NoCover);
            c.wing = Filled(n, NoCover);
            var v = new double[9];
            // The outlines first, as their upper faces, so that mesh can be told from wing skin.
            foreach (var p in lifting)
            {
                for (int k = 1; k + 1 < p.X.Length; k++)
                {
                    Corner(v, 0, p, 0); Corner(v, 3, p, k); Corner(v, 6, p, k + 1);
                    c.Fill(v, 0.5 * p.ThicknessM, false);
                }
            }
            for (int t = 0; t + 8 < tris.Length; t += 9)
            {
                for (int m = 0; m < 9; m++)
                    v[m] = tris[t + m];
                c.Fill(v, 0, true);
                // Triangles smaller than a cell still mark the cells of their corners.
                for (int m = 0; m < 9; m += 3)
                    c.Put(c.Cell(v[m], v[m + 2]), v[m + 1], true);
            }
            for (int k = 0; k < n; k++)
                if (c.RawTop[k] > -100 && c.roof[k] <= -100)
                    c.roof[k] = NoRoof;
            // The mantle drapes the top: each cell is at least a neighbour's top less the slope.
            c.mantle = (float[])c.RawTop.Clone();
            float drop = (float)(MantleSlope * cell);
            for (int i = 0; i < c.nx; i++)
            {
                c.Drape(i * c.nz, 1, c.nz, drop);
                c.Drape(i * c.nz + c.nz - 1, -1, c.nz, drop);
            }
            for (int j = 0; j < c.nz; j++)
            {
                c.Drape(j, c.nz, c.nx, drop);
                c.Drape((c.nx - 1) * c.nz + j, -c.nz, c.nx, drop);
            }
            // Outlines mostly under a standing body (wing panels clipped into the fuselage) shed
            // no edge; the edge comes from the rest.
            var exposed = lifting.FindAll(p => !c.Buried(p));
            if (exposed.Count > 0 && exposed.Count < lifting.Count)
                c.SourceShape = PlanformMeasure.Measure(exposed, rootSpan)?.Shape;
            return c;
        }

        /// <summary>
        /// Measures the standing body over the root chord (the rows where an outline lies just
        /// outboard of the root): its half-width, how flat the craft is and where the wing clears
        /// its front. A measured body replaces the box-based fuselage radius. A null cover leaves
        /// the airframe as it is.
        /// </summary>
        public static void SizeBody(WingCover cover, VaporAirframe airframe)
        {
            if (cover == null)
                return;
            var c = cover;
            int jr = Math.Min((int)(c.rootSpan / c.CellM) + 1, c.nz - 1);
            int first = -1, last = -1, count = 0;
            double wingTop = 0;
            for (int i = 0; i < c.nx; i++)
            {
                float w = c.wing[i * c.nz + jr];
                if (w <= -100)
                    continue;
                if (first < 0)
                    first = i;
                last = i;
                wingTop += w;
                count++;
            }
            if (count == 0)
                return;
            wingTop /= count;
            int front = first + (int)((last - first) * VaporFieldModel.RaiseFrontShare);
            double peak = 0, radius = 0, raised = 0;
            bool body = true, raising = true;
            for (int j = 0; j < c.nz && (body || raising || j <= jr); j++)
            {
                double rise = c.Rise(first, last, j, wingTop);
                if (j <= jr)
                    peak = Math.Max(peak, rise);
                body &= rise > StandM;
                raising &= c.Rise(first, front, j, wingTop) > StandM;
                if (body)
                    radius = (j + 1) * c.CellM;
                if (raising)
                    raised = (j + 1) * c.CellM;
            }
            c.BodyRadiusM = radius;
            c.RaisedRootM = raised;
            // A body as tall as it is wide is round; one low across a wide span is flat.
            c.CraftFlat = radius > 0 ? 1 - VaporFieldModel.Smoothstep(0.3, 0.7, peak / radius) : 1;
            if (radius > 0)
                airframe.FuselageRadiusM = Math.Max(radius, 0.1);
        }

        /// <summary>
        /// Marks the leading-edge stations clear of a body and, on a flat craft, the flat body
        /// inboard of the root: the rows of the root chord, and the rows ahead of it while they
        /// carry on unbroken.
        /// </summary>
        public void BuildBody(WingShape shape)
        {
            WingShape edge = SourceShape ?? shape;
            SourceExposed = new bool[64];
            for (int i = 0; i < 64; i++)
            {
                double r = SampleRawRoof(edge.LeadingM[i] + CellM, edge.StationSpan(i));
                SourceExposed[i] = r <= edge.MidM[i] + StandM;
            }
            // A round body standing over the wing has no flat top to carry a body sheet.
            if (CraftFlat < 0.5)
                return;
            double span = Math.Max(shape.RootSpanM, RaisedRootM);
            WingShape.Station root = shape.At(span);
            double limit = root.MidM + BodyRiseM;
            int jn = Math.Min((int)Math.Ceiling(span / CellM), nz);
            int lead = Row(root.LeadingM), trail = Row(root.LeadingM + root.ChordM);
            var body = new float[nx * nz];
            int from = -1, to = -1, outer = -1;
            double topM = double.MinValue;
            for (int i = trail; i >= 0; i--)
            {
                bool any = false;
                for (int j = 0; j < jn; j++)
                {
                    float t = RawTop[i * nz + j];
                    if (t <= -100 || t > limit)
                        continue;
                    body[i * nz + j] = 1;
                    any = true;
                    outer = Math.Max(outer, j);
                    topM = Math.Max(topM, t);
                }
                if (any)
                {
                    from = i;
                    if (to < 0)
                        to = i;
                }
                else if (i < lead)
                    break;
            }
            if (from < 0)
                return;
            Body = body;
            BodyMinX = x0 + from * CellM;
            BodyMaxX = x0 + (to + 1) * CellM;
            BodyTopM = topM;
            BodySpanM = (outer + 1) * CellM;
            ForebodyJoined = root.LeadingM - BodyMinX >= JoinedShare * root.ChordM;
        }

        /// <summary>
        /// The sheet's strength at a height over its base, for a reach: exponential over a cover,
        /// the slower potential-flow fall in the open.
        /// </summary>
        public static double Profile(double height, double reach, bool covered)
        {
            double t = Math.Max(height, 0) / Math.Max(reach, 1e-6);
            return covered ? Math.Exp(-t) : 1 / ((1 + t) * (1 + t));
        }

        /// <summary>
        /// The height, in reaches, where Profile falls to 1/ratio; 0 for a ratio of 1 or less.
        /// </summary>
        public static double ProfileTop(double ratio, bool covered)
        {
            if (!(ratio > 1))
                return 0;
            return covered ? Math.Log(ratio) : Math.Sqrt(ratio) - 1;
        }

        /// Share of the point that has craft skin under it, 0..1.
        public double Sample(double x, double span)
        {
            double share;
            Smooth(RawTop, x, span, out share);
            return share;
        }

        public double SampleRawRoof(double x, double span)
        {
            return At(roof, Row(x, false), Col(span));
        }

        public double SampleRawTop(double x, double span)
        {
            return At(RawTop, Row(x, false), Col(span));
        }

        public double SampleMantle(double x, double span)
        {
            double share;
            return Smooth(mantle, x, span, out share);
        }

        public double SampleTop(double x, double span)
        {
            double share;
            return Smooth(RawTop, x, span, out share);
        }

        public double SampleBody(double x, double span)
        {
            double share;
            return Body == null ? 0 : Math.Max(Smooth(Body, x, span, out share), 0);
        }

        /// <summary>
        /// Where the sheet starts: on a body over the wing, and on the craft's skin as far as
        /// coverage says it lies under the point; never below the surface, and lifted by no more
        /// than the larger of the sheet's top reach and rise.
        /// </summary>
        public double Base(double surface, double coverage, double topReach, double x, double span, double rise)
        {
            double bodyShare, skinShare;
            double r = Smooth(roof, x, span, out bodyShare);
            double t = Smooth(RawTop, x, span, out skinShare);
            double lift = Math.Max(bodyShare > 0 ? (r - surface) * bodyShare : 0, skinShare > 0 ? (t - surface) * coverage : 0);
            return surface + Math.Min(Math.Max(lift, 0), Math.Max(topReach, rise));
        }

        /// The body sheet's base: the draped top, no higher than the flat body's own top.
        public double BodyBase(double x, double span)
        {
            double m = SampleMantle(x, span);
            return Body != null ? Math.Min(m, BodyTopM) : m;
        }

        /// Body reach across the span: full on the centreline, 0.4 at the body's side.
        public double BodyDome(double span)
        {
            double t = Math.Abs(span) / Math.Max(BodySpanM, CellM);
            return 0.4 + 0.6 * Math.Sqrt(Math.Max(1 - t * t, 0));
        }

        // Mean height of the skin over the wing's upper face in column j, rows i0..i1; cells with
        // no skin are left out, and a column with none gives minus infinity.
        double Rise(int i0, int i1, int j, double wingTop)
        {
            double sum = 0;
            int n = 0;
            for (int i = i0; i <= i1; i++)
            {
                float t = RawTop[i * nz + j];
                if (t <= -100)
                    continue;
                sum += t - wingTop;
                n++;
            }
            return n > 0 ? sum / n : double.NegativeInfinity;
        }

        // Area-weighted share of the outline that lies under skin standing over its upper face.
        bool Buried(SurfacePolygon p)
        {
            double under = 0, total = 0;
            for (int k = 1; k + 1 < p.X.Length; k++)
            {
                double area = Math.Abs((p.X[k] - p.X[0]) * (p.Z[k + 1] - p.Z[0]) - (p.X[k + 1] - p.X[0]) * (p.Z[k] - p.Z[0]));
                double gx = (p.X[0] + p.X[k] + p.X[k + 1]) / 3, gy = (p.Y[0] + p.Y[k] + p.Y[k + 1]) / 3, gz = (p.Z[0] + p.Z[k] + p.Z[k + 1]) / 3;
                total += area;
                if (SampleRawTop(gx, gz) > gy + 0.5 * p.ThicknessM + StandM)
                    under += area;
            }
            return under > 0.5 * total;
        }

        // Rasterises one triangle (x, y, z ×3) on both sides of the centreline: every cell whose
        // centre it covers takes its height there, plus lift.
        void Fill(double[] v, double lift, bool mesh)
        {
            for (int s = -1; s <= 1; s += 2)
            {
                double ax = v[0], az = s * v[2], bx = v[3], bz = s * v[5], cx = v[6], cz = s * v[8];
                double d = (bx - ax) * (cz - az) - (cx - ax) * (bz - az);
                if (Math.Abs(d) < 1e-12)
                    continue;
                int i0 = Math.Max((int)Math.Ceiling((Math.Min(ax, Math.Min(bx, cx)) - x0) / CellM - 0.5), 0);
                int i1 = Math.Min((int)Math.Floor((Math.Max(ax, Math.Max(bx, cx)) - x0) / CellM - 0.5), nx - 1);
                int j0 = Math.Max((int)Math.Ceiling(Math.Min(az, Math.Min(bz, cz)) / CellM - 0.5), 0);
                int j1 = Math.Min((int)Math.Floor(Math.Max(az, Math.Max(bz, cz)) / CellM - 0.5), nz - 1);
                for (int i = i0; i <= i1; i++)
                {
                    double px = x0 + (i + 0.5) * CellM;
                    for (int j = j0; j <= j1; j++)
                    {
                        double pz = (j + 0.5) * CellM;
                        double wa = ((bx - px) * (cz - pz) - (cx - px) * (bz - pz)) / d;
                        double wb = ((cx - px) * (az - pz) - (ax - px) * (cz - pz)) / d;
                        double wc = 1 - wa - wb;
                        if (wa < -1e-9 || wb < -1e-9 || wc < -1e-9)
                            continue;
                        Put(i * nz + j, wa * v[1] + wb * v[4] + wc * v[7] + lift, mesh);
                    }
                }
            }
        }

        void Put(int k, double y, bool mesh)
        {
            if (k < 0)
                return;
            float h = (float)y;
            if (!mesh)
            {
                wing[k] = Math.Max(wing[k], h);
                return;
            }
            RawTop[k] = Math.Max(RawTop[k], h);
            if ((wing[k] <= -100 || h > wing[k] + SkinM) && h > roof[k])
                roof[k] = h;
        }

        // Carries the top along a line of count cells, each at least the one before less drop.
        void Drape(int start, int step, int count, float drop)
        {
            for (int k = 1; k < count; k++)
            {
                int at = start + k * step;
                mantle[at] = Math.Max(mantle[at], mantle[at - step] - drop);
            }
        }

        // Bilinear over the four nearest cell centres, counting only cells that have a value
        // (over -100); share is their weight. With none, the highest sentinel among them.
        double Smooth(float[] layer, double x, double span, out double share)
        {
            double fx = (x - x0) / CellM - 0.5, fz = Math.Abs(span) / CellM - 0.5;
            int i = (int)Math.Floor(fx), j = (int)Math.Floor(fz);
            double tx = fx - i, tz = fz - j, sum = 0, low = NoCover;
            share = 0;
            for (int k = 0; k < 4; k++)
            {
                double w = ((k & 1) != 0 ? tx : 1 - tx) * ((k & 2) != 0 ? tz : 1 - tz);
                // Below the first centre the centreline mirrors column 0 onto itself.
                double h = At(layer, i + (k & 1), Math.Max(j + (k >> 1), 0));
                if (h > -100)
                {
                    sum += w * h;
                    share += w;
                }
                else
                    low = Math.Max(low, h);
            }
            return share > 0 ? sum / share : low;
        }

        double At(float[] layer, int i, int j)
        {
            return i < 0 || i >= nx || j < 0 || j >= nz ? NoCover : layer[i * nz + j];
        }

        int Row(double x, bool clamp = true)
        {
            int i = (int)Math.Floor((x - x0) / CellM);
            return clamp ? Math.Min(Math.Max(i, 0), nx - 1) : i;
        }

        int Col(double span)
        {
            return (int)Math.Floor(Math.Abs(span) / CellM);
        }

        int Cell(double x, double z)
        {
            int i = Row(x, false), j = Col(z);
            return i < 0 || i >= nx || j >= nz ? -1 : i * nz + j;
        }

        static void Corner(double[] v, int at, SurfacePolygon p, int k)
        {
            v[at] = p.X[k];
            v[at + 1] = p.Y[k];
            v[at + 2] = p.Z[k];
        }

        static float[] Filled(int n, float value)
        {
            var a = new float[n];
            for (int i = 0; i < n; i++)
                a[i] = value;
            return a;
        }
    }
}

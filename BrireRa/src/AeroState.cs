using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrireRa
{
    /// <summary>One panel's outline in its own plane: x along PlaneFrame.u, y along v, metres
    /// from the frame's origin; with samples over it for the overlap shares.</summary>
    public class Planform
    {
        public Vector2[] hull;
        public Vector2 gridMin, gridMax;
        public float thickness;
        public Vector2[] samples;
        public float[] sampleShare;
        // Farthest hull point from the origin.
        public float radius;

        /// <summary>Even-odd crossing test, so a hull of either winding works.</summary>
        public bool Contains(Vector2 p)
        {
            bool inside = false;
            for (int i = 0, j = hull.Length - 1; i < hull.Length; j = i++)
            {
                Vector2 a = hull[i], b = hull[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }
    }

    /// <summary>
    /// The craft's parts as the vapor measures them: a box round each part's own meshes, and for
    /// the flat ones the plane they lie in and their outline on it.
    /// </summary>
    public static class AeroState
    {
        // Samples per side of the grid laid over an outline.
        const int SampleGrid = 8;

        public class Box
        {
            public Transform t;
            // Part-local: TransformPoint(center ± extents) gives the corners.
            public Vector3 center, extents;
            public Planform planform;
            // The plane's axes, part-local: n the thinnest side of the box, u the side nearer the
            // craft's span, v the other.
            internal Vector3 u, v, n;

            public PlaneFrame Frame()
            {
                return new PlaneFrame
                {
                    origin = t.TransformPoint(center),
                    u = t.TransformDirection(u),
                    v = t.TransformDirection(v),
                    n = t.TransformDirection(n),
                };
            }
        }

        public class Surface
        {
            public Part part;
            public Box box;
        }

        /// <summary>
        /// Every lifting part with its box (null for a part with no mesh), the plane's normal
        /// turned away from down.
        /// </summary>
        public static List<Surface> Read(Vessel vessel, Vector3 down)
        {
            var list = new List<Surface>();
            foreach (Part p in vessel.parts)
            {
                if (p == null || !WingtipVortex.IsAeroSurface(p)) continue;
                Box box = GetBox(p);
                if (box != null && Vector3.Dot(box.t.TransformDirection(box.n), down) > 0) box.n = -box.n;
                list.Add(new Surface { part = p, box = box });
            }
            return list;
        }

        /// <summary>
        /// The box round the part's own visible meshes, as CraftMeshes reads them, with the
        /// outline of its thinnest side. Null when the part has none.
        /// </summary>
        public static Box GetBox(Part part)
        {
            if (part == null) return null;
            Transform t = part.transform;
            var pts = new List<Vector3>();
            foreach (CraftMeshes.Surface surface in CraftMeshes.ReadPart(part))
                foreach (Vector3 w in surface.Vertices) pts.Add(t.InverseTransformPoint(w));
            if (pts.Count == 0) return null;

            Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
            foreach (Vector3 p in pts) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
            var box = new Box { t = t, center = (lo + hi) * 0.5f, extents = (hi - lo) * 0.5f };

            // Sizes in metres, so the outline matches the frame's unit axes on a scaled part.
            Vector3 scale = t.lossyScale;
            Vector3 size = Vector3.Scale(hi - lo, scale);
            int ni = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
            int a = (ni + 1) % 3, b = (ni + 2) % 3;
            // The in-plane side that lies nearer the root's right, the span in airframe axes.
            int ui = a;
            Part root = part.vessel != null ? part.vessel.rootPart : null;
            if (root != null)
            {
                Vector3 span = root.transform.right;
                if (Mathf.Abs(Vector3.Dot(t.TransformDirection(Axis(b)), span)) > Mathf.Abs(Vector3.Dot(t.TransformDirection(Axis(a)), span))) ui = b;
            }
            int vi = ui == a ? b : a;
            box.n = Axis(ni);
            box.u = Axis(ui);
            box.v = Axis(vi);

            // In the plane's (u, v) as (x, z), the plan view RaymarchVapor.HullXZ takes.
            var flat = new List<Vector3>(pts.Count);
            foreach (Vector3 p in pts)
            {
                Vector3 d = Vector3.Scale(p - box.center, scale);
                flat.Add(new Vector3(d[ui], 0f, d[vi]));
            }
            box.planform = Outline(flat, size[ni]);
            return box;
        }

        static Vector3 Axis(int i)
        {
            return i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
        }

        static Planform Outline(List<Vector3> flat, float thickness)
        {
            Vector2[] hull = RaymarchVapor.HullXZ(flat).ConvertAll(p => new Vector2(p.x, p.z)).ToArray();
            var pf = new Planform { hull = hull, thickness = thickness };
            if (hull.Length == 0) { pf.samples = new Vector2[0]; pf.sampleShare = new float[0]; return pf; }
            Vector2 lo = hull[0], hi = hull[0];
            foreach (Vector2 h in hull)
            {
                lo = new Vector2(Mathf.Min(lo.x, h.x), Mathf.Min(lo.y, h.y));
                hi = new Vector2(Mathf.Max(hi.x, h.x), Mathf.Max(hi.y, h.y));
                pf.radius = Mathf.Max(pf.radius, h.magnitude);
            }
            pf.gridMin = lo;
            pf.gridMax = hi;
            // Cell centres of the grid that fall inside the outline.
            var samples = new List<Vector2>();
            if (hull.Length >= 3)
                for (int i = 0; i < SampleGrid; i++)
                    for (int j = 0; j < SampleGrid; j++)
                    {
                        var s = new Vector2(lo.x + (hi.x - lo.x) * (i + 0.5f) / SampleGrid, lo.y + (hi.y - lo.y) * (j + 0.5f) / SampleGrid);
                        if (pf.Contains(s)) samples.Add(s);
                    }
            pf.samples = samples.ToArray();
            pf.sampleShare = new float[samples.Count];
            for (int i = 0; i < samples.Count; i++) pf.sampleShare[i] = 1f;
            return pf;
        }
    }
}

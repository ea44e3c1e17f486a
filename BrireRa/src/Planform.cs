using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrireRa
{
    /// <summary>One lifting panel's own coordinates: origin on the chord plane, u along the span, v
    /// along the chord, n its normal.</summary>
    public struct PlaneFrame
    {
        public Vector3 origin, u, v, n;

        public Vector3 ToWorld(Vector2 p) { return origin + u * p.x + v * p.y; }

        /// <summary>World point to plane coordinates; height above the chord plane comes back separately.</summary>
        public Vector2 ToPlane(Vector3 world, out float height)
        {
            Vector3 rel = world - origin;
            height = Vector3.Dot(rel, n);
            return new Vector2(Vector3.Dot(rel, u), Vector3.Dot(rel, v));
        }

        public Vector2 InPlane(Vector3 dir) { return new Vector2(Vector3.Dot(dir, u), Vector3.Dot(dir, v)); }
    }

    public static class PlanformOverlap
    {
        public const float MinSlab = 0.3f;

        /// <summary>Gives every sample of each panel its share: one over the number of panels whose
        /// outline holds that point, counting a point as inside another panel when it lies within
        /// the tolerance of that panel's chord plane. The tolerance comes from the thickness both
        /// panels assume, never less than MinSlab.</summary>
        public static void Compute(List<Planform> forms, List<PlaneFrame> frames)
        {
            // frames must line up index for index with forms, and each sampleShare must be as long
            // as samples.
            for (int i = 0; i < forms.Count; i++)
            {
                Planform p = forms[i];
                for (int s = 0; s < p.samples.Length; s++)
                {
                    Vector3 world = frames[i].ToWorld(p.samples[s]);
                    // Starts at one for the panel itself, so a share ranges from 1 down to
                    // 1/forms.Count.
                    int count = 1;
                    for (int j = 0; j < forms.Count; j++)
                    {
                        if (j == i) continue;
                        Planform q = forms[j];
                        // Thicknesses 0.2 and 0.2 give 0.2, which is raised to MinSlab 0.3.
                        float tol = Mathf.Max(MinSlab, 0.5f * (p.thickness + q.thickness));
                        // This is a cheap sphere reject. With radius 2 and tol 0.3, points farther
                        // than 2.3 from that panel's origin are skipped before projecting.
                        if ((world - frames[j].origin).sqrMagnitude > (q.radius + tol) * (q.radius + tol)) continue;
                        Vector2 inQ = frames[j].ToPlane(world, out float height);
                        if (Mathf.Abs(height) <= tol && q.Contains(inQ)) count++;
                    }
                    // A point also inside two other panels gets 1/3.
                    p.sampleShare[s] = 1f / count;
                }
            }
        }
    }
}

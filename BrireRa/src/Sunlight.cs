using System;
using UnityEngine;

namespace BrireRa
{
    /// <summary>
    /// The sun as a vessel sees it: how much daylight there is, and how the air between colours
    /// and dims it. Elevations are in radians above the local horizon.
    /// </summary>
    public static class Sunlight
    {
        // Daylight fades in from the end of civil twilight to a sun a few degrees up.
        const double DarkDeg = -6.0, FullDeg = 4.0;
        // Extinction of one air mass, red, green and blue: the air scatters blue away most.
        static readonly double[] Extinction = { 0.06, 0.12, 0.28 };
        // Air mass of a sun on the horizon; lower suns keep the horizon's colour.
        const double HorizonAirMass = 38.0;

        public static float Fraction(Vessel v)
        {
            float elevation;
            return Fraction(v, out elevation);
        }

        /// <summary>
        /// With no sun known the sky is taken as full day, the sun straight overhead.
        /// </summary>
        public static float Fraction(Vessel v, out float elevation)
        {
            elevation = Mathf.PI / 2;
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            if (sun == null || v == null) return 1f;
            Vector3d toSun = (sun.position - v.CoMD).normalized;
            double s = Vector3d.Dot(toSun, v.upAxis.normalized);
            elevation = (float)Math.Asin(Math.Min(Math.Max(s, -1.0), 1.0));
            return (float)Aeronautic.VaporFieldModel.Smoothstep(DarkDeg, FullDeg, elevation * 180 / Math.PI);
        }

        /// <summary>
        /// The sunlight's colour after its slant path through the air, white overhead and
        /// reddening toward the horizon.
        /// </summary>
        public static Vector3 Tint(float elevation)
        {
            double extra = AirMass(elevation) - 1;
            return new Vector3((float)Math.Exp(-Extinction[0] * extra), (float)Math.Exp(-Extinction[1] * extra), (float)Math.Exp(-Extinction[2] * extra));
        }

        /// <summary>
        /// The sky light's share of its overhead value: the sunlight left after the slant path,
        /// in green, where the eye is most sensitive.
        /// </summary>
        public static float Slant(float elevation)
        {
            return Tint(elevation).y;
        }

        // Kasten and Young's air mass, 1 overhead, about 38 on the horizon.
        static double AirMass(float elevation)
        {
            double deg = Math.Max(elevation * 180 / Math.PI, 0);
            double m = 1 / (Math.Sin(deg * Math.PI / 180) + 0.50572 * Math.Pow(deg + 6.07995, -1.6364));
            return Math.Min(m, HorizonAirMass);
        }
    }
}

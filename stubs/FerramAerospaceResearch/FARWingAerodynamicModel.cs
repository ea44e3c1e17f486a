// Stand-in for FAR's wing module (ferram4.FARWingAerodynamicModel), with
// the members the plug-ins reflect on. Each physics tick it does a wing's work: the angle of attack
// from the part's attitude and the vessel's surface velocity, lift and drag from dynamic pressure,
// stall past the angle CalculateAoAmax returns, and the force applied to the part. The wing's normal
// is the part's up axis and its chord runs along the part's forward axis, toward the leading edge.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ferram4
{
    public class FARWingAerodynamicModel : PartModule
    {
        const double BaseStallDeg = 12.0;
        const double StallWidthDeg = 6.0;
        const double ZeroLiftDrag = 0.01;

        // Semispan, mean aerodynamic chord (m), mid-chord sweep (deg), taper and span efficiency.
        public double b_2_actual = 1.0;
        public double MAC_actual = 1.0;
        public double MidChordSweep;
        public double TaperRatio = 1.0;
        public double e = 0.9;
        /// <summary>Lift of the last tick, kN.</summary>
        public double liftForceWing;
        /// <summary>Force of the last tick in world axes, kN.</summary>
        public Vector3 worldSpaceForce;
        // Share of the wing past its stall angle, 0 to 1.
        double stall;

        /// <summary>Signed angle of attack in radians of a flow at the given world velocity.</summary>
        public double CalculateAoA(Vector3d velocity)
        {
            Vector3d n = part.transform.up, c = part.transform.forward;
            return Math.Atan2(-Vector3d.Dot(velocity, n), Vector3d.Dot(velocity, c));
        }

        /// <summary>Stall angle in radians: later for a more swept wing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double CalculateAoAmax()
        {
            return (BaseStallDeg + 0.2 * Math.Abs(MidChordSweep)) * Math.PI / 180.0;
        }

        public double GetStall() => stall;

        /// <summary>The quarter-chord point of the panel, world axes.</summary>
        public Vector3d GetAerodynamicCenter() => part.transform.position + part.transform.forward * (float)(0.25 * MAC_actual);

        void FixedUpdate()
        {
            worldSpaceForce = Vector3.zero;
            liftForceWing = 0;
            stall = 0;
            Vessel v = part != null ? part.vessel : null;
            if (v == null || v.srfSpeed < 0.1 || v.atmDensity <= 0) return;
            Vector3d vel = v.srf_velocity;
            Vector3 vd = ((Vector3)vel).normalized;
            double aoa = CalculateAoA(vel), aoaMax = CalculateAoAmax();
            double q = 0.5 * v.atmDensity * v.srfSpeed * v.srfSpeed;
            double area = b_2_actual * MAC_actual;
            double ar = 2.0 * b_2_actual / Math.Max(MAC_actual, 1e-3);
            double slope = 2 * Math.PI * ar / (2 + Math.Sqrt(ar * ar + 4)) * Math.Cos(MidChordSweep * Math.PI / 180.0);
            // Past the stall angle the lift falls away over StallWidthDeg to half its peak.
            double over = (Math.Abs(aoa) - aoaMax) * 180.0 / Math.PI;
            stall = Math.Min(Math.Max(over / StallWidthDeg, 0), 1);
            double cl = Math.Sign(aoa) * slope * Math.Min(Math.Abs(aoa), aoaMax) * (1 - 0.5 * stall);
            double cd = ZeroLiftDrag + cl * cl / (Math.PI * ar * e) + 1.2 * stall * Math.Pow(Math.Sin(aoa), 2);
            Vector3 n = part.transform.up;
            Vector3 liftDir = (n - Vector3.Dot(n, vd) * vd).normalized;
            double qs = q * area / 1000.0;
            liftForceWing = cl * qs;
            worldSpaceForce = liftDir * (float)liftForceWing - vd * (float)(cd * qs);
            part.AddForceAtPosition(worldSpaceForce, GetAerodynamicCenter());
        }
    }
}

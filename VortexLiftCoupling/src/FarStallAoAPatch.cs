/*
 * Raises the stall angle-of-attack result for the active flight vessel when that vessel has a
 * strake length above 0.001 and a positive stall-AoA gain from CouplingProbe. The gain fades in
 * with a smoothstep across a ramp. The ramp starts at the vessel's vortex threshold and is at most
 * four degrees wide, and both ends are held below the stock stall angle. The raised angle is
 * capped just under 90 degrees, and a log line records an applied change at most every three
 * seconds.
 */
using UnityEngine;

namespace VortexLiftCoupling
{
    internal static class FarStallAoAPatch
    {
        private const double RampWidthDeg = 4.0;
        private const double ClampMarginDeg = 2.0;

        private static float nextLog;

        internal static void Postfix(PartModule __instance, ref double __result)
        {
            if (!HighLogic.LoadedSceneIsFlight)
                return;
            var v = (__instance != null && __instance.part != null) ? __instance.part.vessel : null;
            if (v == null || v != FlightGlobals.ActiveVessel)
                return;

            if (CouplingProbe.GetStrakeLength(v) <= 0.001f)
                return;
            double gain = CouplingProbe.GetStallAoAIncrease(v);
            if (gain <= 0.0)
                return;

            double aoaDeg = CouplingProbe.WingAoADeg(__instance);
            if (aoaDeg < 0.0)
                return;

            double stockDeg = __result * 180.0 / System.Math.PI;

            // Example: a stock angle of 15° with threshold 2 gives ramp 2 and end 6. At alpha 4
            // the smoothstep factor is 0.5, so a 5° setting adds 2.5°.
            double ramp = System.Math.Min(CouplingProbe.GetVortexThreshold(v), stockDeg - ClampMarginDeg);
            if (ramp < 0.0) ramp = 0.0;
            double rampEnd = System.Math.Min(ramp + RampWidthDeg, stockDeg);
            if (rampEnd <= ramp) rampEnd = stockDeg;
            double g = Smoothstep(ramp, rampEnd, aoaDeg);
            if (g <= 0.0)
                return;

            double gainDeg = gain * g;
            double clampLimit = System.Math.PI / 2.0 - 0.01;
            double raised = __result + gainDeg * System.Math.PI / 180.0;
            __result = raised > clampLimit ? clampLimit : raised;

            if (Time.time >= nextLog)
            {
                nextLog = Time.time + 3f;
                Debug.Log("[VLC-STALL] alpha=" + aoaDeg.ToString("0.0")
                    + " g=" + g.ToString("0.00")
                    + " gain=+" + gainDeg.ToString("0.0") + "deg"
                    + " stock=" + stockDeg.ToString("0.0")
                    + " setting=+" + gain.ToString("0.0")
                    + " ramp=" + ramp.ToString("0.0") + "->" + rampEnd.ToString("0.0"));
            }
        }

        private static double Smoothstep(double a, double b, double x)
        {
            // Max guards against a zero-width ramp. Below a the factor is 0 and above b it is 1,
            // with a smooth S-curve between.
            double t = (x - a) / System.Math.Max(b - a, 1e-6);
            if (t < 0.0) t = 0.0; else if (t > 1.0) t = 1.0;
            return t * t * (3.0 - 2.0 * t);
        }
    }
}

using UnityEngine;

namespace BrireRa
{
    /// <summary>
    /// Lookup table of condensed water (kg per kg of dry air) and condensation density against
    /// suction, built for one air state: temperature, pressure and relative humidity.
    /// It is rebuilt only when that state changes noticeably.
    /// </summary>
    public class CondensationTable
    {
        /// <summary>
        /// Arrays hold N + 1 samples so that the last one sits exactly at the ceiling.
        /// </summary>
        const int N = 256;

        readonly float[] water = new float[N + 1];
        readonly float[] dens = new float[N + 1];

        /// <summary>
        /// Starting at -1 stops the first Build from matching a cached state and returning early.
        /// Until then perSuction is 0, so every lookup returns entry 0.
        /// </summary>
        float kelvin = -1f, pascal = -1f, rh = -1f, perSuction;

        /// <summary>Suction at which condensation begins.</summary>
        public float OnsetSuction { get; private set; }

        public void Build(float kelvin, float pascal, float rh)
        {
            if (Mathf.Abs(kelvin - this.kelvin) < 0.01f && Mathf.Abs(pascal - this.pascal) < 1f
                && Mathf.Abs(rh - this.rh) < 0.0001f)
            {
                return;
            }
            this.kelvin = kelvin; this.pascal = pascal; this.rh = rh;

            // The table spans suction up to 70 percent of the ambient pressure.
            float ceiling = 0.7f * Mathf.Max(pascal, 1f);
            // Suction times perSuction is a fractional index. At 100000 Pa the ceiling is 70000
            // Pa, so a suction of 35000 Pa maps to index 128.
            perSuction = N / ceiling;
            OnsetSuction = float.MaxValue;

            for (int i = 0; i <= N; i++)
            {
                water[i] = Condensation.CondensedWater(kelvin, pascal, rh, ceiling * i / N);
                dens[i] = Condensation.Density(water[i]);

                if (OnsetSuction == float.MaxValue && dens[i] > 0f)
                {
                    // Onset is the last dry sample, so interpolation rises from zero there.
                    OnsetSuction = i == 0 ? 0f : ceiling * (i - 1) / N;
                }
            }
        }

        // Linear interpolation between table entries.
        // A nearest-neighbour lookup aliases at every band boundary.
        public float Water(float suction) => Lookup(water, suction);
        public float Density(float suction) => Lookup(dens, suction);

        float Lookup(float[] t, float suction)
        {
            float at = suction * perSuction;
            if (at <= 0f) { return t[0]; }
            if (at >= N) { return t[N]; }
            // At this point at < N, so i + 1 never goes past N.
            int i = (int)at;
            return t[i] + (t[i + 1] - t[i]) * (at - i);
        }
    }
}

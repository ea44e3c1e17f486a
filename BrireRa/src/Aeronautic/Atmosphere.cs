using System;

namespace BrireRa.Aeronautic
{
    /// <summary>The atmosphere the flow calculations run in, computed from the
    /// layered standard profile, with humidity applied on top of it.</summary>
    public static class Atmosphere
    {
        /// Hydrostatic constant over the gas constant: g0/R.
        private const double Hydrostatic = 0.0341632;

        public const double SeaLevelK = 288.15;
        public const double SeaLevelPa = 101325.0;
        public const double AirGamma = 1.4;
        public const double AirGasConstant = 287.05;
        public const double AirCp = 1004.6;
        public const double VapourRatio = 0.622;       // Rv / Ra
        public const double LatentHeat = 2.501e6;

        /// Layer base altitudes in metres and lapse rates in K/m, after the
        /// 1976 standard atmosphere.
        private static readonly double[,] Layers = new double[,]
        {
            {     0.0, -0.0065 },
            { 11000.0,  0.0000 },
            { 20000.0, +0.0010 },
            { 32000.0, +0.0028 },
            { 47000.0,  0.0000 },
            { 51000.0, -0.0028 },
            { 71000.0, -0.0020 },
            { 86000.0,  0.0000 },
        };

        /// Ceiling of the model. Higher altitudes are treated as this one.
        private const double CeilingM = 120000.0;

        /// Temperature and pressure of the standard atmosphere at an altitude
        /// above sea level, clamped between sea level and the ceiling.
        public static void Standard(double altitudeM,
            out double temperatureK, out double pressurePa)
        {
            // Negative altitudes read as sea level, and anything above the ceiling reads as the
            // ceiling.
            double h = Math.Max(0.0, Math.Min(altitudeM, CeilingM));
            double t = SeaLevelK;
            double p = 1.0;

            int layers = Layers.GetLength(0);
            for (int i = 0; i < layers; i++)
            {
                double lb = Layers[i, 0];
                double lr = Layers[i, 1];
                // The last layer has no upper bound and runs up to the clamped altitude.
                double lbNext = i + 1 < layers ? Layers[i + 1, 0] : double.PositiveInfinity;

                // When h lies below this layer's base, dh is not positive and the loop stops. At h
                // = 0 it stops at once with sea-level values.
                double dh = Math.Min(h, lbNext) - lb;
                if (dh <= 0.0)
                {
                    break;
                }

                double tNext = t + lr * dh;          // temperature at the top of the part of this layer below h
                // Isothermal layers need the exponential form, because the power form divides by a
                // zero lapse rate. At 11000 m: t = 216.65 K and p = (216.65/288.15)^5.256 ≈
                // 0.2234, about 22632 Pa.
                p *= lr == 0.0
                    ? Math.Exp(-Hydrostatic * dh / t)
                    : Math.Pow(tNext / t, -Hydrostatic / lr);
                t = tNext;
            }

            temperatureK = t;
            pressurePa = p * SeaLevelPa;
        }

        /// Speed of sound, a = sqrt(γ·R·T).
        public static double SpeedOfSound(double temperatureK)
        {
            // Temperature is floored at 1 K so the root never sees zero or a negative value.
            return Math.Sqrt(AirGamma * AirGasConstant * Math.Max(temperatureK, 1.0));
        }

        /// Saturation vapour pressure over water, Magnus-type formula.
        public static double SaturationPressure(double temperatureK)
        {
            double t = temperatureK - 273.15;
            // For example, 20 °C gives 610.94·e^1.340 ≈ 2333 Pa.
            return 610.94 * Math.Exp(17.625 * t / (t + 243.04));
        }

        /// Dew point from vapour pressure by inverting SaturationPressure.
        public static double DewPoint(double vapourPa)
        {
            // Vapour is floored at 1e-6 Pa so the logarithm stays finite. Zero humidity gives a
            // very low dew point rather than negative infinity.
            double g = Math.Log(Math.Max(vapourPa, 1e-6) / 610.94);
            return 273.15 + 243.04 * g / (17.625 - g);
        }

        /// Mass mixing ratio of water vapour to dry air.
        public static double MixingRatio(double vapourPa, double pressurePa)
        {
            // The 1 Pa floor keeps the ratio finite when vapour approaches total pressure.
            return VapourRatio * vapourPa / Math.Max(pressurePa - vapourPa, 1.0);
        }
    }

    /// <summary>The moist air one point sees: the standard atmosphere at its
    /// altitude, optionally offset in temperature, with the given relative
    /// humidity.</summary>
    public class MoistAir
    {
        public double TemperatureK;
        public double PressurePa;
        public double DensityKgPerM3;
        public double SoundMPerS;
        public double VapourPa;
        public double MixingRatio;
        public double DewPointK;
        public double RelativeHumidity;

        public static MoistAir FromAltitude(double altitudeM, double relativeHumidity,
            double temperatureOffsetK = 0.0)
        {
            Atmosphere.Standard(altitudeM, out double t, out double p);
            // The offset temperature is floored at 150 K before any moist-air quantity is derived.
            return FromState(Math.Max(t + temperatureOffsetK, 150.0), p, relativeHumidity);
        }

        public static MoistAir FromState(double temperatureK, double pressurePa, double relativeHumidity)
        {
            double rh = Math.Min(Math.Max(relativeHumidity, 0.0), 1.0);

            // Relative humidity times saturation pressure at this temperature,
            // but never more than half the total: where the pressure is low the
            // formula otherwise asks for more water vapour than the air
            // contains, and dry air is left negative.
            double vapour = Math.Min(rh * Atmosphere.SaturationPressure(temperatureK),
                pressurePa * 0.5);

            return new MoistAir
            {
                TemperatureK = temperatureK,
                PressurePa = pressurePa,
                // Moist air is lighter than dry air at the same conditions, which
                // is why a humid day reduces lift beyond the pressure change.
                DensityKgPerM3 = (pressurePa - 0.378 * vapour)
                                 / (Atmosphere.AirGasConstant * temperatureK),
                SoundMPerS = Atmosphere.SpeedOfSound(temperatureK),
                VapourPa = vapour,
                MixingRatio = Atmosphere.MixingRatio(vapour, pressurePa),
                DewPointK = Atmosphere.DewPoint(vapour),
                RelativeHumidity = rh,
            };
        }
    }
}

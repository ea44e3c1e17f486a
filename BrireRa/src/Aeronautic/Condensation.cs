using System;

namespace BrireRa.Aeronautic
{
    /// <summary>
    /// When a parcel drawn into suction condenses: it expands adiabatically, cools, and its
    /// vapour, which falls only with the pressure, meets the saturation pressure.
    /// </summary>
    public static class MoistCondensation
    {
        // R/cp of air: the adiabatic exponent of temperature on pressure.
        internal const double Kappa = Atmosphere.AirGasConstant / Atmosphere.AirCp;

        // Lowest temperature the search expands to; the saturation formula fails far below it.
        const double ColdestK = 150.0;

        /// <summary>
        /// The moistest parcel in the air: the same air, its humidity raised by spread.
        /// </summary>
        public static MoistAir Moistest(MoistAir air, double spread)
        {
            return MoistAir.FromState(air.TemperatureK, air.PressurePa, air.RelativeHumidity + spread);
        }

        /// <summary>
        /// The pressure deficit, a share of the ambient pressure, at which the moist parcel
        /// condenses when expanded from the ambient state. 0 for saturated air, 1 when it never
        /// does before ColdestK.
        /// </summary>
        public static double CondensingDeficit(MoistAir air, MoistAir moist)
        {
            double lowest = Math.Pow(Math.Min(ColdestK / air.TemperatureK, 1), 1 / Kappa);
            double wet = 1;
            // Steps of 1% of the pressure down to the first wet ratio, then halves the step.
            for (double ratio = 1; ratio >= lowest; ratio -= 0.01)
            {
                if (Wet(air, moist, ratio))
                {
                    double dry = Math.Min(ratio + 0.01, 1);
                    wet = ratio;
                    for (int i = 0; i < 30 && dry > wet; i++)
                    {
                        double mid = (dry + wet) / 2;
                        if (Wet(air, moist, mid))
                            wet = mid;
                        else
                            dry = mid;
                    }
                    return 1 - wet;
                }
            }
            return 1;
        }

        // Saturated at this share of the ambient pressure: the vapour keeps its share of the
        // pressure while the temperature falls on the dry adiabat.
        static bool Wet(MoistAir air, MoistAir moist, double ratio)
        {
            return moist.VapourPa * ratio >= Atmosphere.SaturationPressure(air.TemperatureK * Math.Pow(ratio, Kappa));
        }
    }
}

namespace BrireRa
{
    /// <summary>
    /// The water a parcel condenses under suction, and how dense the vapour it makes looks.
    /// </summary>
    public static class Condensation
    {
        // Condensed water, kg per kg of dry air, that makes the vapour 63% dense.
        const double OpaqueWater = 0.0005;

        /// <summary>
        /// Kilograms of water per kilogram of dry air that condense when air at kelvin, pascal
        /// and relative humidity rh expands adiabatically by suction pascals. Condensing warms
        /// the parcel by its latent heat, which leaves less to condense.
        /// </summary>
        public static float CondensedWater(double kelvin, double pascal, double rh, double suction)
        {
            Aeronautic.MoistAir air = Aeronautic.MoistAir.FromState(kelvin, pascal, rh);
            double pressure = pascal - suction;
            double dry = kelvin * Math.Pow(pressure / pascal, Aeronautic.MoistCondensation.Kappa);
            if (air.MixingRatio <= Saturated(dry, pressure))
                return 0f;
            // The warmed temperature lies between the dry adiabat and all of the water condensed.
            double low = dry;
            double high = dry + Aeronautic.Atmosphere.LatentHeat * air.MixingRatio / Aeronautic.Atmosphere.AirCp;
            for (int i = 0; i < 40; i++)
            {
                double mid = (low + high) / 2;
                if (mid - dry < Aeronautic.Atmosphere.LatentHeat * (air.MixingRatio - Saturated(mid, pressure)) / Aeronautic.Atmosphere.AirCp)
                    low = mid;
                else
                    high = mid;
            }
            return (float)Math.Max(air.MixingRatio - Saturated((low + high) / 2, pressure), 0);
        }

        /// <summary>
        /// How dense the vapour of this much condensed water looks, 0 for none and toward 1.
        /// </summary>
        public static float Density(double water)
        {
            return (float)(1 - Math.Exp(-Math.Max(water, 0) / OpaqueWater));
        }

        static double Saturated(double kelvin, double pascal)
        {
            return Aeronautic.Atmosphere.MixingRatio(Aeronautic.Atmosphere.SaturationPressure(kelvin), pascal);
        }
    }
}

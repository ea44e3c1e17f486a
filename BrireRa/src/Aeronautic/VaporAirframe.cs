/*
 * Plain data holders that configure something named vapor rendering: airframe geometry and mass,
 * on/off switches for effects, and lighting and look settings. Each type supplies its defaults,
 * either through a static Default factory or through field initializers.
 */
using System;

namespace BrireRa.Aeronautic
{
    public class VaporAirframe
    {
        public double SpanM;
        public double RootChordM;
        public double TipChordM;
        public double LeadingEdgeSweepRad;
        public double ApexM;
        public double WingHeightM;
        public double DihedralRad;
        public double Thickness;
        public double RootSpanM;
        public double SideKeep;
        public double NoseM;
        public double FuselageLengthM;
        public double FuselageRadiusM;
        public double FuselageHeightM;
        public double MassKg;
        public double LeadingEdgeSharpness;
        public double TipCoreRadius;
        public double TipCoreShare;
        public double LeadingEdgeCoreRadius;

        /// <summary>
        /// Each call returns a new instance, so a caller can change the result without touching
        /// other users. Angles are written in degrees and converted to radians. SideKeep is not
        /// assigned here and stays at 0.0.
        /// </summary>
        public static VaporAirframe Default() => new VaporAirframe
        {
            SpanM = 14.0,
            RootChordM = 9.2,
            TipChordM = 1.6,
            LeadingEdgeSweepRad = 55.0 * Math.PI / 180.0,
            ApexM = -5.66,
            WingHeightM = 0.08,
            DihedralRad = -3.0 * Math.PI / 180.0,
            Thickness = 0.06,
            RootSpanM = 1.6,
            NoseM = 9.9,
            FuselageLengthM = 18.5,
            FuselageRadiusM = 1.4,
            FuselageHeightM = 0.0,
            MassKg = 20000.0,
            LeadingEdgeSharpness = 1.0,
            TipCoreRadius = 0.02,
            TipCoreShare = 0.35,
            LeadingEdgeCoreRadius = 0.02
        };

        /// <summary>
        /// Every field is a double, so this copy shares no state with the original.
        /// </summary>
        public VaporAirframe Clone() => (VaporAirframe)MemberwiseClone();
    }

    /// <summary>
    /// Being a struct, it is copied on assignment. A plain default(VaporEffects) has every flag
    /// false, unlike Default(), which sets all five true.
    /// </summary>
    public struct VaporEffects
    {
        public bool TipVortices;
        public bool LeadingEdgeVortices;
        public bool Wing;
        public bool Cone;
        public bool SelfShadow;

        public static VaporEffects Default() => new VaporEffects
        {
            TipVortices = true,
            LeadingEdgeVortices = true,
            Wing = true,
            Cone = true,
            SelfShadow = true
        };
    }

    public class VaporLook
    {
        public double SunIntensity = 3.0;

        public double SkyIntensity = 1.0;

        public double Exposure = 1.0;

        public double DropletRadiusM = 1e-6;

        public double HumiditySpread = 0.06;

        public double EddyM = 0.6;

        /// <summary>
        /// This is one sixtieth, about 0.0167.
        /// </summary>
        public double ShutterS = 1.0 / 60.0;

        public double Anisotropy = 0.75;

        public double ReachScale = 1.0;
    }
}

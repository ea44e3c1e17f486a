namespace BrireRa.Aeronautic
{
    /// <summary>
    /// The numbers one Compute leaves for the deficit formulas and the shader. Airframe axes:
    /// X toward the tail, Y up, Z along the span. A field is reused from frame to frame.
    /// </summary>
    public class VaporField
    {
        // Flight and air.
        public double Mach;
        public double NormalMach;
        public double SpeedMPerS;
        public double CosAlpha;          // flow direction (CosAlpha, SinAlpha, FlowZ)
        public double SinAlpha;
        public double FlowZ;
        public double RollBias;
        public double SlipBias;
        public double SideKeep;
        public double VortexK;           // deficit per Γ²/r²
        public double SaturationDeficit; // deficit at which the moistest air condenses
        public double EvaporationM;

        // Wing and its sheet.
        public double SemispanM;
        public double RootSpanM;
        public double InnerSpanM;
        public double BodyCover;
        public double Separation;
        public double SectionLiftM;
        public double ReachChordM;
        public double ReachScale;
        public double Cos2Sweep;
        public double WingBoundM;

        // Tip vortices of the main wing.
        public double TipLeadingM;
        public double TipChordM;
        public double TipHeightM;
        public double TipCirculation;
        public double TipCore2M2;
        public double TipStart2M2;
        public double TipRollupM;
        public double TipGrowthM;
        public double TipDescent;
        public double TipReachM;
        public double TipBoundM;
        public double TrailSpacingM;

        // Tip vortices of the second surface.
        public double SecondSemispanM;
        public double SecondTipLeadingM;
        public double SecondTipChordM;
        public double SecondTipHeightM;
        public double SecondCirculation;
        public double SecondCore2M2;
        public double SecondStart2M2;
        public double SecondRollupM;
        public double SecondGrowthM;
        public double SecondDescent;
        public double SecondReachM;
        public double SecondBoundM;
        public double SecondSpacingM;

        // Leading-edge vortex and its rope.
        public double EdgeApexM;
        public double EdgeLengthM;
        public double EdgeGradient;
        public double EdgeCore;
        public double EdgeHeight;
        public double EdgeBurstM;
        public double EdgeTrailM;
        public double EdgeBoundM;
        public double EdgeRopeM;         // rope radius, 0 without a rope
        public double EdgeRopeLengthM;
        public double EdgeRopeDeficit;
        public double EdgeRopeWalkM;
        public double EdgeRopeFlare;
        public double RopeGain01;
        public double RopeStartM;        // seed, past the apex
        public double RopeSpanM;
        public double RopeHeightM;
        public double RopeSlopeY;
        public double RopeSlopeZ;

        // Strake and forebody.
        public double StrakeApexM;
        public double StrakeEndM;
        public double ForeEnabled;
        public double ForeStartM;
        public double ForeEndM;
        public double ForeTopM;

        // Body and cone.
        public double NoseM;
        public double BodyLengthM;
        public double BodyRadiusM;
        public double BodyHeightM;
        public double BodyTrailM;
        public double BodyReachM;
        public double BodyDeficitAtSurface;
        public double BodyFloorBlendM;
        public double BodyBoundM;
        public double ConeStrength;
        public double ConeShock;
        public double ConeShockWidth;
        public double ConeFade;
        public double ConeBoundM;

        // Canard.
        public double CanardSection;
        public double CanardRootSpanM;
        public double CanardSemispanM;
        public double CanardRootLeadingM;
        public double CanardRootChordM;
        public double CanardTipLeadingM;
        public double CanardTipChordM;
        public double CanardRootHeightM;
        public double CanardTipHeightM;
        public double CanardBoundM;
    }
}

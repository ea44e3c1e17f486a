namespace BrireRa.Aeronautic
{
    /// <summary>
    /// What the deficit formulas read: the field, the wing it was built on, the edge path and
    /// the tip trails.
    /// </summary>
    public class VaporGeometry
    {
        public VaporField Field;
        public WingShape Shape;
        public EdgePath Path;
        public TrailPaths Trails;
        public TrailPaths SecondTrails;
    }

    /// <summary>
    /// One Compute's result: the geometry, the air and flight it came from, and the box where
    /// anything is visible (zeroed when nothing is).
    /// </summary>
    public class VaporState : VaporGeometry
    {
        public MoistAir Air;
        public Aerodynamics.FlightState Flight;
        public bool Visible;
        public double[] BoundsMin = new double[3];
        public double[] BoundsMax = new double[3];
    }

    /// <summary>
    /// The flight the vapour is computed for. The cuts run 0..1 and take that share away.
    /// </summary>
    public class VaporFlight
    {
        public double AirspeedMPerS;
        public double AngleOfAttackRad;
        public double SideslipRad;
        public double RollRateRadPerS;
        public double BodyCover;
        public double SheetCut;
        public double CanardCut;
        public double RopeGain;
        public double RopeRadiusM;
    }

    /// <summary>
    /// The leading-edge vortex line in 64 samples from the apex: its span, the surface under it
    /// and how far outboard of the root the edge has reached.
    /// </summary>
    public class EdgePath
    {
        public float[] SpanM = new float[64];
        public float[] SurfaceM = new float[64];
        public float[] ReachM = new float[64];
    }

    /// <summary>
    /// The per-frame numbers the shader needs to run the wing and cone formulas.
    /// </summary>
    public class VaporConstants
    {
        public double WingScale;
        public double WingSonic;
        public double WingBeta;
        public double WingKt;
        public double WingCap;
        public double WingReach;
        public double WingTravel;
        public double WingSupersonic;
        public double ConeScale;
        public double ConeBeta;
        public double ConeKt;
        public double ConeCap;
        public double ConeReachM;
    }
}

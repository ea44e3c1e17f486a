using System;
using UnityEngine;
using BrireRa.Aeronautic;

namespace BrireRa
{
    /// <summary>
    /// One frame's worth of what the craft is doing, in world axes unless named otherwise.
    /// </summary>
    public struct VaporFrameInput
    {
        // Where the airframe's origin is and how it is turned: airframe axes to world.
        public Vector3 Position;
        public Quaternion Attitude;
        public Vector3 Velocity;
        public float RawLoadG;
        public double AltitudeM;
        public Vector3 SunDirection;
        public float Daylight;
        public Vector3 SunTint;
        public float SkyScale;
        public float Opacity;
        public float ReachScale;
        public float Dt;
        public bool Grounded;
        public bool GearDown;
        // Vertical wing bend past the root: linear and quadratic in the distance outboard.
        public Vector2 WingFlex;
    }

    // Runs the vapor model for one airframe each frame and draws its box with the raymarch
    // shader. The flight goes through KspBaseline's envelopes on the way in: the measured load
    // becomes the angle the field is computed at, and the cuts, the rope and the opacity follow
    // that load.
    public class VaporDriver
    {
        // Below this speed the flow direction means nothing and no angle is read.
        const float MinFlowMPerS = 1f;
        // The raw load is eased with this time constant, so one physics tick's spike does not flash.
        const double LoadEaseS = 0.1;
        // The step the shader takes at StepScale 1.
        const float BaseStepM = 0.25f;

        readonly Shader shader;
        Material material;
        Mesh cube;
        VaporAirframe airframe;
        WingShape shape;
        VaporState state;
        double landing;
        bool stepped;
        Quaternion lastAttitude;
        VaporFrameInput last;
        float opacity;

        public int MaxSteps = VaporQuality.MaxSteps(3);
        public VaporEffects Effects = VaporEffects.Default();
        // On: the model gets the craft's own speed and angle, as the original add-on drove its
        // vapor. Off: the load is mapped through KspBaseline onto the field's reference flight.
        public bool UpstreamMapping;
        public double Humidity = KspBaseline.Humidity;
        public double OffsetK = KspBaseline.OffsetK;

        // The visible box in airframe axes, from the last step.
        public Vector3 BoxMin { get; private set; }
        public Vector3 BoxMax { get; private set; }
        public double Speed { get; private set; }
        public double Alpha { get; private set; }
        public double Beta { get; private set; }
        public double RollRate { get; private set; }
        public double Altitude { get; private set; }
        public double LoadG { get; private set; }
        public double EffectiveLoad { get; private set; }
        public VaporFlight Flight { get; private set; }
        public float StepScale { get; private set; }
        // Steps a ray across the whole box takes.
        public int Detail { get; private set; }

        public WingShape Shape { get { return shape; } }
        public VaporState State { get { return state; } }
        public bool Visible { get { return state != null && state.Visible && opacity > 0.001f; } }

        public VaporDriver(Shader shader)
        {
            this.shader = shader;
            Flight = new VaporFlight();
            StepScale = 1f;
        }

        /// <summary>
        /// Forgets the airframe, the state and everything eased, so nothing draws until the next
        /// SetAirframe.
        /// </summary>
        public void Reset()
        {
            airframe = null;
            shape = null;
            state = null;
            landing = 0;
            stepped = false;
            opacity = 0f;
            BoxMin = BoxMax = Vector3.zero;
            Speed = Alpha = Beta = RollRate = Altitude = LoadG = EffectiveLoad = 0;
            Flight = new VaporFlight();
        }

        public void SetAirframe(VaporAirframe airframe, WingShape shape)
        {
            this.airframe = airframe;
            this.shape = shape;
        }

        /// <summary>
        /// Swaps the shape alone, as the carried shape between measures does.
        /// </summary>
        public void SetShape(WingShape shape)
        {
            this.shape = shape;
        }

        public void Step(VaporFrameInput input)
        {
            last = input;
            if (airframe == null || shape == null) { opacity = 0f; return; }
            double dt = Math.Max(input.Dt, 0f);

            // The air's velocity over the craft, in airframe axes: X toward the tail, Y up.
            Vector3 flow = -(Quaternion.Inverse(input.Attitude) * input.Velocity);
            Speed = flow.magnitude;
            bool moving = !input.Grounded && Speed >= MinFlowMPerS;
            // Nose above the flight path gives the flow a +up part and a positive angle, as
            // RaymarchVapor.AngleOfAttack reads it.
            Alpha = moving ? Math.Atan2(flow.y, flow.x) : 0;
            Beta = moving ? Math.Asin(Math.Min(Math.Max(-flow.z / Speed, -1.0), 1.0)) : 0;

            // Roll rate about airframe X from the turn since the last step; positive rolls the +Z
            // wing down, the side it loads.
            RollRate = 0;
            if (stepped && dt > 0)
            {
                Quaternion d = Quaternion.Inverse(lastAttitude) * input.Attitude;
                if (d.w < 0) d = new Quaternion(-d.x, -d.y, -d.z, -d.w);
                double half = Math.Acos(Math.Min(d.w, 1f));
                double sin = Math.Sin(half);
                double k = sin > 1e-6 ? 2 * half / sin : 2;
                RollRate = moving ? d.x * k / dt : 0;
            }
            lastAttitude = input.Attitude;

            LoadG = stepped ? LoadG + (input.RawLoadG - LoadG) * (1 - Math.Exp(-dt / LoadEaseS)) : input.RawLoadG;
            stepped = true;
            Altitude = input.AltitudeM;
            landing = KspBaseline.EaseLanding(landing, input.GearDown, dt);
            EffectiveLoad = KspBaseline.EquivalentLoad(LoadG, Alpha, landing, Speed);

            MoistAir air = MoistAir.FromAltitude(Altitude, Humidity, OffsetK);
            VaporFlight flight;
            if (UpstreamMapping)
                flight = new VaporFlight { AirspeedMPerS = Speed, AngleOfAttackRad = Alpha, SideslipRad = Beta, RollRateRadPerS = RollRate };
            else
                flight = KspBaseline.Flight(airframe, air, EffectiveLoad, Beta, RollRate);
            flight.BodyCover = KspBaseline.BodyCover(EffectiveLoad);
            // The sheet shows with the load, with the measured load at speed, or past the stall;
            // whichever gives the most.
            double sheet = Math.Max(KspBaseline.SheetStrength(LoadG, Speed), KspBaseline.PostStallSheet(Alpha, Speed, landing));
            flight.SheetCut = Math.Min(KspBaseline.SheetCut(EffectiveLoad), 1 - sheet);
            flight.CanardCut = KspBaseline.CanardCut(EffectiveLoad);
            flight.RopeGain = KspBaseline.RopeStrength(EffectiveLoad);
            flight.RopeRadiusM = KspBaseline.RopeRadiusM;
            Flight = flight;

            var look = new VaporLook { ReachScale = KspBaseline.BaseReach * KspBaseline.SpeedReach(Speed) * input.ReachScale };
            // The field's flow follows the craft's real angles, whatever angle sets its strength.
            state = VaporFieldModel.Compute(airframe, flight, air, look, shape, Effects.TipVortices, state, null, true, Alpha, Beta);

            opacity = input.Opacity * (float)(KspBaseline.LoadOpacity(EffectiveLoad) * KspBaseline.LoadGate(EffectiveLoad) * KspBaseline.Fade(Speed));

            Vector3 lo = new Vector3((float)state.BoundsMin[0], (float)state.BoundsMin[1], (float)state.BoundsMin[2]);
            Vector3 hi = new Vector3((float)state.BoundsMax[0], (float)state.BoundsMax[1], (float)state.BoundsMax[2]);
            // Room for the wing bend at the tip, up or down.
            float outboard = (float)Math.Max(shape.SemispanM - shape.RootSpanM, 0.0);
            float bend = Mathf.Abs((input.WingFlex.x + input.WingFlex.y * outboard) * outboard);
            lo.y -= bend; hi.y += bend;
            BoxMin = lo; BoxMax = hi;

            // A box longer than MaxSteps base steps is walked in longer steps, up to the cap.
            float diagonal = (hi - lo).magnitude;
            StepScale = Mathf.Clamp(diagonal / (Mathf.Max(MaxSteps, 1) * BaseStepM), 1f, Mathf.Max(VaporMaterial.StepScaleCap, 1f));
            Detail = Math.Min(MaxSteps, (int)Math.Ceiling(diagonal / (BaseStepM * StepScale)));
        }

        /// <summary>
        /// Draws the box for this camera: its place, the attitude, the light and the model's
        /// constants go to the raymarch material.
        /// </summary>
        public void Draw(Camera cam, int layer)
        {
            if (!Visible || shader == null) return;
            if (material == null) material = new Material(shader);
            if (cube == null) cube = Cube();
            VaporConstants k = VaporFieldModel.Constants(state.Field);
            Quaternion q = last.Attitude;
            Vector3 size = BoxMax - BoxMin;
            Vector3 centre = (BoxMin + BoxMax) * 0.5f;

            material.SetVector("_BoxMin", BoxMin);
            material.SetVector("_BoxMax", BoxMax);
            material.SetVector("_Origin", last.Position);
            material.SetVector("_Attitude", new Vector4(q.x, q.y, q.z, q.w));
            material.SetVector("_WingFlex", new Vector4(last.WingFlex.x, last.WingFlex.y, (float)shape.RootSpanM, 0f));
            material.SetVector("_SunDir", Quaternion.Inverse(q) * last.SunDirection);
            material.SetVector("_SunTint", last.SunTint);
            material.SetFloat("_Daylight", last.Daylight);
            material.SetFloat("_SkyScale", last.SkyScale);
            material.SetFloat("_Opacity", opacity);
            material.SetFloat("_Density", (float)KspBaseline.Density);
            material.SetFloat("_MaxSteps", MaxSteps);
            material.SetFloat("_StepScale", StepScale);
            material.SetFloat("_Wing", Effects.Wing ? 1f : 0f);
            material.SetFloat("_Cone", Effects.Cone ? 1f : 0f);
            material.SetFloat("_TipVortices", Effects.TipVortices ? 1f : 0f);
            material.SetFloat("_EdgeVortices", Effects.LeadingEdgeVortices ? 1f : 0f);
            material.SetFloat("_SelfShadow", Effects.SelfShadow ? 1f : 0f);
            material.SetFloat("_WingScale", (float)k.WingScale);
            material.SetFloat("_WingSonic", (float)k.WingSonic);
            material.SetFloat("_WingBeta", (float)k.WingBeta);
            material.SetFloat("_WingKt", (float)k.WingKt);
            material.SetFloat("_WingCap", (float)k.WingCap);
            material.SetFloat("_WingReach", (float)k.WingReach);
            material.SetFloat("_WingTravel", (float)k.WingTravel);
            material.SetFloat("_WingSupersonic", (float)k.WingSupersonic);
            material.SetFloat("_ConeScale", (float)k.ConeScale);
            material.SetFloat("_ConeBeta", (float)k.ConeBeta);
            material.SetFloat("_ConeKt", (float)k.ConeKt);
            material.SetFloat("_ConeCap", (float)k.ConeCap);
            material.SetFloat("_ConeReachM", (float)k.ConeReachM);

            // The unit cube, scaled to the box and placed by the attitude.
            Graphics.DrawMesh(cube, Matrix4x4.TRS(last.Position + q * centre, q, size), material, layer, cam);
        }

        /// <summary>
        /// Frees the material and the cube. The shader is shared between drivers, so it goes too
        /// only when asked.
        /// </summary>
        public void Destroy(bool destroyShader)
        {
            if (material != null) UnityEngine.Object.Destroy(material);
            if (cube != null) UnityEngine.Object.Destroy(cube);
            if (destroyShader && shader != null) UnityEngine.Object.Destroy(shader);
            material = null;
            cube = null;
            Reset();
        }

        static Mesh Cube()
        {
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++)
                v[i] = new Vector3((i & 1) != 0 ? 0.5f : -0.5f, (i & 2) != 0 ? 0.5f : -0.5f, (i & 4) != 0 ? 0.5f : -0.5f);
            return new Mesh
            {
                name = "VaporBox",
                vertices = v,
                triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 },
            };
        }
    }
}

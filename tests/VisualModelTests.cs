using System;
using System.Collections.Generic;
using System.Linq;
using BrireRa;
using BrireRa.Aeronautic;
using UnityEngine;
using Xunit;

/// <summary>The visual part's model and library calls, run in-process on plain inputs.</summary>
public class VisualModelTests
{
    // One outline per side, airframe axes: X toward the tail, Y up, Z along the span.
    static SurfacePolygon Outline(int side, params double[] xz) => new SurfacePolygon
    {
        X = Enumerable.Range(0, xz.Length / 2).Select(i => xz[2 * i]).ToArray(),
        Y = new double[xz.Length / 2],
        Z = Enumerable.Range(0, xz.Length / 2).Select(i => side * xz[2 * i + 1]).ToArray(),
        ThicknessM = 0.1,
        NormalY = 1,
    };

    // A delta wing from 1.5 m out to a 5 m semispan, and a strake ahead of its root along the body.
    static List<SurfacePolygon> DeltaWithStrakes() => new[] { -1, 1 }.SelectMany(s => new[]
    {
        Outline(s, 0, 1.5, 5, 5, 6, 5, 6, 1.5),
        Outline(s, -4, 0.7, -0.2, 1.2, 0.8, 1.2, 0.8, 0.7),
    }).ToList();

    // A box mesh centred on its origin, x by y by z.
    static Mesh Box(float x, float y, float z)
    {
        var v = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) != 0 ? x / 2 : -x / 2, (i & 2) != 0 ? y / 2 : -y / 2, (i & 4) != 0 ? z / 2 : -z / 2)).ToArray();
        return new Mesh { vertices = v, triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 } };
    }

    // A fuselage box 1.4 m wide (and 1.4 m tall unless given) from x -6 to 8 over the wing root, as triangle soup.
    static float[] Fuselage(float height = 1.4f)
    {
        var m = Box(14, height, 1.4f);
        return m.triangles.SelectMany(i => new[] { m.vertices[i].x + 1, m.vertices[i].y, m.vertices[i].z }).ToArray();
    }

    // The measure as RaymarchVapor's MeasureJob runs it: build, cover from the meshes, size, body, prepare.
    static (VaporAirframe, WingShape) Measure(float[] tris)
    {
        var surfaces = DeltaWithStrakes();
        Assert.True(AirframeBuilder.Build(surfaces, -6, 8, 0.7, 0, 2000, out var airframe, out var shape));
        shape.Cover = WingCover.Build(tris, surfaces, airframe.RootSpanM, 0.7);
        WingCover.SizeBody(shape.Cover, airframe);
        if (shape.Cover != null) shape.Cover.BuildBody(shape);
        KspBaseline.Prepare(shape);
        return (airframe, shape);
    }

    // One VaporDriver.Step at 150 m/s and 1000 m: the load through KspBaseline's envelopes sets the
    // field's angle, the craft's own angle its flow.
    static VaporState Vapor(VaporAirframe airframe, WingShape shape, double loadG, double alphaDeg)
    {
        const double speed = 150;
        double alpha = alphaDeg * Math.PI / 180;
        var air = MoistAir.FromAltitude(1000, KspBaseline.Humidity, KspBaseline.OffsetK);
        double load = KspBaseline.EquivalentLoad(loadG, alpha, 0, speed);
        var flight = KspBaseline.Flight(airframe, air, load, 0, 0);
        flight.BodyCover = KspBaseline.BodyCover(load);
        flight.SheetCut = Math.Min(KspBaseline.SheetCut(load), 1 - Math.Max(KspBaseline.SheetStrength(loadG, speed), KspBaseline.PostStallSheet(alpha, speed)));
        flight.CanardCut = KspBaseline.CanardCut(load);
        flight.RopeGain = KspBaseline.RopeStrength(load);
        flight.RopeRadiusM = KspBaseline.RopeRadiusM;
        var look = new VaporLook { ReachScale = KspBaseline.BaseReach * KspBaseline.SpeedReach(speed) };
        return VaporFieldModel.Compute(airframe, flight, air, look, shape, true, null, null, true, alpha, 0);
    }

    [Fact]
    public void Model_DeltaWithStrakes_ShowsSheetAndRopeAt6g_AndLessAt1g()
    {
        var (airframe, shape) = Measure(new float[0]);
        Assert.Null(shape.Cover);
        Assert.Equal(5, shape.SemispanM, 3);
        Assert.Equal(1.5, shape.RootSpanM, 3);
        Assert.Equal(0.7, shape.InnerSpanM, 3);

        var high = Vapor(airframe, shape, 6, 12);
        Assert.True(high.Visible);
        Assert.All(high.BoundsMin.Concat(high.BoundsMax), b => Assert.True(double.IsFinite(b)));
        Assert.True(high.Field.WingBoundM > 0);
        Assert.True(high.Field.EdgeRopeM > 0);
        Assert.True(high.Field.EdgeRopeLengthM > 0.1);
        // The swept wing sees the Mach number normal to its mid-chord line.
        Assert.Equal(high.Flight.Mach * Math.Cos(Aerodynamics.SweepAt(airframe, 0.5)), high.Field.NormalMach, 9);
        // One bound out from the rope's end, its Gaussian has faded to the condensing threshold.
        var f = high.Field;
        double run = f.EdgeRopeLengthM, threshold = Math.Max(f.SaturationDeficit, VaporFieldModel.BoundFloor);
        Assert.True(VaporFieldModel.EdgeDeficit(high, f.EdgeApexM + f.RopeStartM + run, f.RopeHeightM + f.RopeSlopeY * run + f.EdgeBoundM, f.RopeSpanM + f.RopeSlopeZ * run) < threshold);

        var low = Vapor(airframe, shape, 1, 2);
        Assert.Equal(0, low.Field.EdgeRopeM);
        for (int axis = 0; axis < 3; axis++) Assert.True(low.BoundsMax[axis] - low.BoundsMin[axis] <= high.BoundsMax[axis] - high.BoundsMin[axis]);
    }

    [Fact]
    public void Cover_AFuselageOverTheRoot_IsMeasuredAndChangesTheField()
    {
        var (bareFrame, bare) = Measure(new float[0]);
        var (airframe, shape) = Measure(Fuselage());
        // The box stands over the root: it is measured as the body, and the strake's edge clears it.
        Assert.NotNull(shape.Cover);
        Assert.InRange(shape.Cover.BodyRadiusM, 0.7, 0.7 + shape.Cover.CellM);
        Assert.Equal(shape.Cover.BodyRadiusM, airframe.FuselageRadiusM);

        var open = Vapor(bareFrame, bare, 6, 12);
        var covered = Vapor(airframe, shape, 6, 12);
        // Bare, the leading-edge vortex starts at the wing root; over the body it runs from the strake.
        Assert.InRange(open.Field.EdgeApexM, -0.1, 0.1);
        Assert.True(covered.Field.EdgeApexM < -3);
        Assert.True(covered.BoundsMin[0] < open.BoundsMin[0] - 3);
        // The strake ramp starts at the rope's seed, and the body trails from the root's trailing edge to its end at x = 8.
        Assert.True(covered.Field.RopeStartM > 0);
        Assert.Equal(covered.Field.EdgeApexM + covered.Field.RopeStartM, covered.Field.StrakeApexM, 9);
        var root = shape.At(shape.RootSpanM);
        Assert.Equal(8 - root.LeadingM - root.ChordM, covered.Field.BodyTrailM, 3);
        // The rope splays outward beside a 4 m tall body and stays below its top.
        var (tallFrame, tall) = Measure(Fuselage(4));
        Assert.True(Vapor(tallFrame, tall, 6, 12).Field.RopeHeightM < 2);
    }

    [Fact]
    public void Rules_MeasureNeedsAWingOutboardOfTheRoot_ProfileTopInvertsProfile_TrailsAlong_Condensing()
    {
        Assert.Null(PlanformMeasure.Measure(DeltaWithStrakes(), 5));
        Assert.NotNull(PlanformMeasure.Measure(DeltaWithStrakes(), 4.9));

        // The bounds put the top where the peak, falling with height by Profile, meets the threshold.
        foreach (bool covered in new[] { false, true })
        {
            foreach (double ratio in new[] { 1.5, 4, 40 })
            {
                double reach = 0.7, top = WingCover.ProfileTop(ratio, covered) * reach;
                Assert.Equal(1, ratio * WingCover.Profile(top, reach, covered), 9);
                Assert.True(ratio * WingCover.Profile(top * 0.9, reach, covered) > 1);
            }
            Assert.Equal(0, WingCover.ProfileTop(0.8, covered));
        }

        var layout = new TrailLayout { TipX = 6, TipY = 0, SemispanM = 5, CosAlpha = Math.Cos(0.2), SinAlpha = Math.Sin(0.2), Descent = 0.02, RollupM = 20, LengthM = 60 };
        var paths = Trails.Straight(layout, null);
        Assert.True(Trails.NearestAlong(paths.Positive, paths.SpacingM, layout.CosAlpha, layout.SinAlpha, 0, 5, 0, 5) < 0);
        foreach (double along in new[] { 3.0, 20, 50 })
        {
            Trails.Point(paths.Positive, paths.SpacingM, along, out double x, out double y, out double z);
            Assert.Equal(along, Trails.NearestAlong(paths.Positive, paths.SpacingM, layout.CosAlpha, layout.SinAlpha, 0, x + 0.3 * layout.SinAlpha, y - 0.3 * layout.CosAlpha, z), 1);
        }

        var wet = MoistAir.FromState(288.15, 101325, 1);
        var damp = MoistAir.FromState(288.15, 101325, 0.9);
        var dry = MoistAir.FromState(288.15, 101325, 0.5);
        Assert.Equal(0, MoistCondensation.CondensingDeficit(wet, wet), 6);
        Assert.True(MoistCondensation.CondensingDeficit(damp, damp) > 0);
        Assert.True(MoistCondensation.CondensingDeficit(dry, dry) > MoistCondensation.CondensingDeficit(damp, damp));
    }

    [Fact]
    public void CondensationTable_DryUntilTheOnset_ThenWaterAndDensityGrow_LaterInDrierAir()
    {
        var table = new CondensationTable();
        table.Build(288.15f, 101325f, 0.9f);
        float onset = table.OnsetSuction;
        Assert.Equal(0f, table.Water(0));
        Assert.True(onset > 0);
        // The last dry sample lies within one table step of where MoistCondensation has it condense.
        double deficit = MoistCondensation.CondensingDeficit(MoistAir.FromState(288.15, 101325, 0.9), MoistAir.FromState(288.15, 101325, 0.9)) * 101325;
        Assert.InRange(deficit, onset, onset + 0.7 * 101325 / 256 + 1);
        float[] past = { onset + 1000, onset + 5000, onset + 20000 };
        for (int i = 1; i < past.Length; i++)
        {
            Assert.True(table.Water(past[i]) > table.Water(past[i - 1]));
            Assert.True(table.Density(past[i]) > table.Density(past[i - 1]));
        }
        Assert.True(table.Water(past[0]) > 0);

        var drier = new CondensationTable();
        drier.Build(288.15f, 101325f, 0.6f);
        Assert.True(drier.OnsetSuction > onset);
    }

    // A part under the vessel with one renderer on a "model" child, as the example adds them.
    static Part AddPart(Vessel v, Vector3 at, Mesh mesh, Transform parent = null)
    {
        var go = new GameObject("part");
        go.transform.parent = parent ?? v.transform;
        go.transform.localPosition = at;
        var p = go.AddComponent<Part>();
        p.vessel = v;
        var model = new GameObject("model");
        model.transform.parent = go.transform;
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>();
        v.parts.Add(p);
        return p;
    }

    static Vessel NewVessel() => new GameObject("craft").AddComponent<Vessel>();

    [Fact]
    public void PlanformOverlap_HalvesTheSharedHalf_OfTwoOverlappingPlates_AndLeavesAPlateAboveAlone()
    {
        var v = NewVessel();
        // 2 m by 1 m plates, 0.1 m thick: B overlaps A's right half, C lies 1 m above A.
        var parts = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) }.Select(at => AddPart(v, at, Box(2, 0.1f, 1))).ToList();
        v.rootPart = parts[0];
        var boxes = parts.Select(AeroState.GetBox).ToList();
        PlanformOverlap.Compute(boxes.Select(b => b.planform).ToList(), boxes.Select(b => b.Frame()).ToList());

        var a = boxes[0].planform; var b = boxes[1].planform; var c = boxes[2].planform;
        Assert.Equal(64, a.samples.Length);
        for (int s = 0; s < 64; s++)
        {
            Assert.Equal(a.samples[s].x > 0 ? 0.5f : 1f, a.sampleShare[s]);
            Assert.Equal(b.samples[s].x < 0 ? 0.5f : 1f, b.sampleShare[s]);
            Assert.Equal(1f, c.sampleShare[s]);
        }
    }

    [Fact]
    public void CraftMeshes_ReadsEachPartsOwnMeshesInWorld_AndSkipsPlumesDisabledUnreadableAndWingStores()
    {
        var v = NewVessel();
        v.transform.position = new Vector3(100, 0, 0);
        var body = AddPart(v, new Vector3(3, 0, 1), Box(2, 1, 1));
        var model = body.GetComponentsInChildren<MeshRenderer>()[0].transform;
        model.localScale = new Vector3(2, 1, 1);
        model.localRotation = Quaternion.AngleAxis(90, Vector3.up);
        // A part hung under the body's own transform: its renderer is its own, not the body's.
        var child = AddPart(v, new Vector3(0, 0, -2), Box(2, 1, 1), body.transform);
        // A wing whose mesh is skinned (its model renderer has no mesh), with a missile hung under it.
        var wing = AddPart(v, new Vector3(0, 0, 4), null);
        wing.AddModule<ModuleLiftingSurface>();
        var skin = new GameObject("skin");
        skin.transform.parent = wing.transform;
        skin.transform.localScale = new Vector3(2, 2, 2);
        skin.AddComponent<SkinnedMeshRenderer>().sharedMesh = Box(2, 1, 1);
        var store = AddPart(v, new Vector3(0, -0.5f, 4), Box(2, 1, 1));
        store.parent = wing;
        store.AddModule<PartModule>().moduleName = "MissileLauncher";
        // On the body: an engine plume, a disabled renderer, an unreadable mesh.
        foreach (var kind in new[] { "plume", "disabled", "unreadable" })
        {
            var go = new GameObject(kind);
            go.transform.parent = body.transform;
            var mesh = Box(1, 1, 1);
            mesh.isReadable = kind != "unreadable";
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.enabled = kind != "disabled";
            if (kind == "plume") r.sharedMaterial = new Material(Shader.Find("Waterfall/Additive"));
        }

        var read = CraftMeshes.Read(v, Vector3.up).ToList();
        Assert.Equal(new[] { body, child, wing }, read.Select(s => s.Owner));
        Assert.All(read, s => Assert.Equal(36, s.Triangles.Length));
        // The (+x, +y, +z) corner: scaled, turned and placed; the skinned one scaled only once.
        Assert.True((read[0].Vertices[7] - new Vector3(103.5f, 0.5f, -1)).magnitude < 1e-4f);
        Assert.True((read[1].Vertices[7] - new Vector3(104, 0.5f, -0.5f)).magnitude < 1e-4f);
        Assert.True((read[2].Vertices[7] - new Vector3(102, 1, 5)).magnitude < 1e-4f);
    }
}

// The start: does KSP's part for the two plug-ins and no more. It loads them from GameData as KSP
// does, runs the scenes, builds one aircraft, flies it through a scripted pull-up (speed, attitude
// and altitude are set each tick, forces are not integrated), works the Vortex Gain window as a
// player would, and prints the plug-ins' log, what the window draws and the forces on the wings.
// Other aircraft fly near the player (and a missile, a parked and a slow craft and debris); late
// in the run one wing bends, the other breaks off and a wingman leaves. With --takeoff the craft
// first rolls down the runway and lifts off.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using KspHost;
using UnityEngine;

static class Program
{
    const float Dt = 0.02f;
    static float speed = 150f, angle = 20f, altitude = 1000f, strake = 4f, takeoff;
    static int frames = 600;
    static string gameData;
    static Type farWing;
    static Vessel craft;
    static readonly List<Vessel> others = new List<Vessel>();

    static int Main(string[] args)
    {
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            string v = args[i + 1];
            switch (args[i])
            {
                case "--speed": speed = Num(v); break;
                case "--angle": angle = Num(v); break;
                case "--alt": altitude = Num(v); break;
                case "--strake": strake = v == "-" ? float.NaN : Num(v); break;
                case "--frames": frames = int.Parse(v, CultureInfo.InvariantCulture); break;
                case "--gamedata": gameData = v; break;
                case "--takeoff": takeoff = Num(v); break;
                default: Console.Error.WriteLine("usage: Example [--speed m/s] [--angle deg] [--alt m] [--strake m|-] [--frames n] [--takeoff s] [--gamedata dir]"); return 2;
            }
        }
        gameData = gameData ?? FindGameData();
        Say("GameData at " + Path.GetFullPath(gameData));
        Host.LoadPlugins(gameData);
        farWing = Loaded("ferram4.FARWingAerodynamicModel");
        // The visual part's debug log, as a player switches it on: every remeasure and a read-out.
        Loaded("BrireRa.VortexLiftVaporAddon")?.GetField("Verbose").SetValue(null, true);
        Host.LoadScene(GameScenes.LOADING);
        Host.Frame(Dt);
        Host.LoadScene(GameScenes.MAINMENU);
        Host.Frame(Dt);
        Host.LoadScene(GameScenes.FLIGHT);
        SetUpFlight();
        string shown = null;
        Files(0);
        for (int f = 0; f < frames; f++)
        {
            Script(f);
            Fly(f * Dt);
            Graphics.Drawn.Clear();
            Host.Frame(Dt);
            string drawn = GUILayout.Drawn.Count == 0 ? "(nothing drawn)" : string.Join("\n", GUILayout.Drawn.Select(l => "[GUI] " + l));
            if (drawn != shown) { Say("window at frame " + f + ":"); Console.WriteLine(drawn.StartsWith("(") ? "[GUI] " + drawn : drawn); shown = drawn; }
            if (f % 50 == 49) { Report(f * Dt); Visual(); }
            Files(f);
        }
        Host.LoadScene(GameScenes.MAINMENU);
        Host.Frame(Dt);
        Files(frames);
        return 0;
    }

    static readonly Dictionary<string, string> seen = new Dictionary<string, string>();

    // Prints each settings file the plug-in writes, when it writes it.
    static void Files(int f)
    {
        var dir = Path.Combine(gameData, "VortexLiftCoupling", "PluginData");
        if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
        {
            string text = File.ReadAllText(file).Replace("\n", " ").Trim(), old;
            if (seen.TryGetValue(file, out old) && old == text) continue;
            seen[file] = text;
            if (old != null || f > 0) Say("frame " + f + ": " + Path.GetRelativePath(gameData, file) + " now holds: " + text);
        }
    }

    static Type Loaded(string name) => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null);

    static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static void Say(string line) => Console.WriteLine("[HOST] " + line);

    static string FindGameData()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "GameData"))) return Path.Combine(d.FullName, "GameData");
        return "GameData";
    }

    // The player's part: the launcher button, Alt+G, typing into the window's fields, its buttons,
    // hiding the UI, and a game save.
    static void Script(int f)
    {
        var button = ApplicationLauncher.Instance != null ? ApplicationLauncher.Instance.Buttons.FirstOrDefault() : null;
        switch (f)
        {
            case 5: Say("player clicks the Vortex Gain launcher button"); button?.Click(); break;
            case 10: Say("player types 'abc' into both lift coefficients"); GUILayout.Type(0, "abc"); GUILayout.Type(1, "abc"); break;
            case 15: Say("player presses Defaults"); GUILayout.Press("Defaults"); break;
            case 20:
                if (float.IsNaN(strake)) break;
                Say("player types strake length " + strake.ToString(CultureInfo.InvariantCulture) + " for this craft");
                GUILayout.Type(6, strake.ToString(CultureInfo.InvariantCulture));
                break;
            case 25: Say("player types 0.6 into the default lift coefficient"); GUILayout.Type(1, "0.6"); break;
            case 100: Say("player presses Alt+G"); Input.Press(KeyCode.LeftAlt, KeyCode.G); break;
            case 110: Say("player presses Alt+G"); Input.Press(KeyCode.LeftAlt, KeyCode.G); break;
            case 120: Say("player hides the UI (F2)"); GameEvents.onHideUI.Fire(); break;
            case 125: Say("player shows the UI (F2)"); GameEvents.onShowUI.Fire(); break;
            case 130: Say("player types 2.5 into the default vortex threshold"); GUILayout.Type(5, "2.5"); break;
            case 135: Say("game saves"); GameEvents.onGameStateSave.Fire(new ConfigNode("GAME")); break;
            case 140: Say("player presses Close"); GUILayout.Press("Close"); break;
            case 280:
                Say("the left wing bends 0.3 m up and twists 2 deg nose down");
                craft.parts[1].transform.localPosition += new Vector3(0, 0.3f, 0);
                craft.parts[1].transform.localRotation = Quaternion.AngleAxis(2, Vector3.right);
                break;
            case 420:
                Say("the right wing breaks off");
                var wing = craft.parts[3];
                craft.parts.Remove(wing);
                UnityEngine.Object.Destroy(wing.gameObject);
                break;
            case 470:
                Say("Wingman 1 leaves (unloaded)");
                FlightGlobals.VesselsLoaded.Remove(others[0]);
                UnityEngine.Object.Destroy(others[0].gameObject);
                break;
        }
    }

    static void SetUpFlight()
    {
        var body = new GameObject("Kerbin").AddComponent<CelestialBody>();
        var sun = new GameObject("Sun").AddComponent<CelestialBody>();
        sun.position = new Vector3d(1e9, 1e9, 0);
        Planetarium.fetch = new GameObject("Planetarium").AddComponent<Planetarium>();
        Planetarium.fetch.Sun = sun;
        FlightCamera.fetch = new GameObject("FlightCamera").AddComponent<FlightCamera>();
        FlightCamera.fetch.mainCamera = Host.AddCamera("Camera 00");
        FlightCamera.fetch.mainCamera.transform.position = new Vector3(0, 5, -30);
        Host.AddCamera("Camera ScaledSpace");
        craft = Aircraft("Vortex Demo", body, Vector3.zero, farWing != null);
        FlightGlobals.ActiveVessel = craft;
        FlightGlobals.VesselsLoaded.Add(craft);
        // Stock-winged aircraft around the player: four wingmen, one far off, and those that
        // draw no vapor, nearer the camera than the wingmen: a missile, a parked craft, a slow one and debris.
        var at = new[] { new Vector3(-40, 0, -40), new Vector3(40, 0, -40), new Vector3(-80, 0, -80), new Vector3(80, 0, -80), new Vector3(3000, 0, 0),
            new Vector3(0, -25, -55), new Vector3(25, 0, -15), new Vector3(0, 40, -10), new Vector3(20, -30, -50) };
        var names = new[] { "Wingman 1", "Wingman 2", "Wingman 3", "Wingman 4", "Far Wingman", "Missile", "Parked", "Slow", "Debris" };
        for (int i = 0; i < at.Length; i++)
        {
            var v = Aircraft(names[i], body, at[i], false);
            if (names[i] == "Missile") v.rootPart.AddModule<MissileLauncher>();
            if (names[i] == "Debris") v.vesselType = VesselType.Debris;
            v.Landed = names[i] == "Parked";
            others.Add(v);
            FlightGlobals.VesselsLoaded.Add(v);
        }
        FlightGlobals.ready = true;
    }

    /// <summary>What a missile carries, found by its module name.</summary>
    class MissileLauncher : PartModule { }

    static uint nextId = 1000;

    // A command pod as the body, two wings and two strakes with FAR wing modules (stock ones when FAR is not loaded), and gear; each
    // part with a mesh. Airframe axes: forward is the nose, up is up, right is the right wing.
    static Vessel Aircraft(string name, CelestialBody body, Vector3 at, bool far)
    {
        var v = new GameObject(name).AddComponent<Vessel>();
        v.vesselName = name;
        v.mainBody = body;
        v.massTonnes = 2f;
        v.transform.position = at;
        v.rootPart = AddPart(v, "mk1pod", new Vector3(0, 0, 0), Box(new Vector3(1.4f, 1.4f, 9f)));
        if (v.vesselType != VesselType.Debris) v.rootPart.AddModule<ModuleCommand>();
        foreach (int side in new[] { -1, 1 })
        {
            Wing(v, "wingConnector", new Vector3(side * 2.7f, 0, -2f), side, 2.0f, 3.0f, 1.2f, 0.6f, 30, far);
            Wing(v, "strake", new Vector3(side * 0.95f, 0, 1.5f), side, 0.5f, 3.0f, 0.6f, 1.2f, 70, far);
        }
        AddPart(v, "gear", new Vector3(0, -1f, -3f), Box(new Vector3(0.3f, 0.6f, 0.3f)));
        return v;
    }

    // A FAR wing, or a stock one (ModuleLiftingSurface) whose lift the host works out.
    static void Wing(Vessel v, string name, Vector3 at, int side, float semispan, float rootChord, float tipChord, float sweepM, double sweepDeg, bool far)
    {
        // A thin trapezoid plate: root chord at the inboard edge, tip chord swept back by sweepM,
        // the trailing edge bulging 0.15 m aft at 70% of the span.
        float h = 0.05f, s = side * semispan / 2f, r = -side * semispan / 2f;
        var te = Vector3.Lerp(new Vector3(r, 0, -rootChord / 2), new Vector3(s, 0, rootChord / 2 - sweepM - tipChord), 0.7f) - new Vector3(0, 0, 0.15f);
        var pts = new[] { new Vector3(r, 0, rootChord / 2), new Vector3(s, 0, rootChord / 2 - sweepM), new Vector3(s, 0, rootChord / 2 - sweepM - tipChord), te, new Vector3(r, 0, -rootChord / 2) };
        int n = pts.Length;
        var tris = new List<int>();
        for (int i = 1; i + 1 < n; i++) tris.AddRange(new[] { 0, i, i + 1, n, n + i + 1, n + i });
        for (int i = 0; i < n; i++) tris.AddRange(new[] { i, i + n, (i + 1) % n + n, i, (i + 1) % n + n, (i + 1) % n });
        var mesh = new Mesh { vertices = pts.Select(p => p + Vector3.up * h).Concat(pts.Select(p => p - Vector3.up * h)).ToArray(), triangles = tris.ToArray() };
        var p = AddPart(v, name, at, mesh);
        if (!far) { areas[p.AddModule<ModuleLiftingSurface>()] = semispan * (rootChord + tipChord) / 2; return; }
        var m = p.AddModule(farWing);
        Set(m, "b_2_actual", (double)semispan);
        Set(m, "MAC_actual", (double)(rootChord + tipChord) / 2);
        Set(m, "MidChordSweep", sweepDeg);
        Set(m, "TaperRatio", (double)(tipChord / rootChord));
    }

    static void Set(object o, string field, object value) => o.GetType().GetField(field).SetValue(o, value);

    static Part AddPart(Vessel v, string name, Vector3 local, Mesh mesh)
    {
        var go = new GameObject(name);
        go.transform.parent = v.transform;
        go.transform.localPosition = local;
        var p = go.AddComponent<Part>();
        p.partInfo = new AvailablePart { name = name };
        p.vessel = v;
        p.flightID = nextId++;
        p.parent = v.rootPart;
        p.Rigidbody = go.AddComponent<Rigidbody>();
        var model = new GameObject("model");
        model.transform.parent = go.transform;
        model.transform.localPosition = Vector3.zero;
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>();
        v.parts.Add(p);
        return p;
    }

    static Mesh Box(Vector3 size)
    {
        var h = size / 2f;
        var verts = new List<Vector3>();
        for (int i = 0; i < 8; i++) verts.Add(new Vector3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z));
        return new Mesh
        {
            vertices = verts.ToArray(),
            triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 },
        };
    }

    // The pull-up: level at 2 degrees, up to the given angle of attack, held, then eased off to
    // level flight over the last two seconds.
    static float Alpha(float t)
    {
        float total = frames * Dt - takeoff, level = Mathf.Min(2f, angle);
        if (t < 0.5f) return level;
        float up = level + (angle - level) * Mathf.Min((t - 0.5f) / 2f, 1f);
        return up * Mathf.Clamp01((total - 0.5f - t) / 1.5f);
    }

    // The player's craft and its neighbours this tick. During a takeoff roll the craft sits on
    // the runway, gear down, gathering speed. Each vessel's acceleration is what its lift gives
    // it, gravity included, as KSP reads it off the physics.
    static void Fly(float t)
    {
        float air = t - takeoff, u = air < 0 ? speed * t / takeoff : speed;
        double h = air < 0 ? 70 : altitude;
        craft.mainBody.position = new Vector3d(0, -600000 - h, 0);
        craft.Landed = air < 0;
        craft.ActionGroups[KSPActionGroup.Gear] = air < 0;
        foreach (var v in others.Prepend(craft))
        {
            if (v == null) continue;
            float a = air < 0 || v.Landed ? 0 : v.vesselName == "Missile" ? 2 : Alpha(air);
            v.transform.rotation = Quaternion.AngleAxis(-a, Vector3.right);
            v.srf_velocity = new Vector3d(0, 0, v == craft ? u : v.Landed ? 0 : v.vesselName == "Slow" ? 20 : v.vesselName == "Missile" ? 300 : u);
            v.altitude = h;
            v.atmDensity = 1.225 * Math.Exp(-h / 8500.0);
            double q = 0.5 * v.atmDensity * v.srfSpeed * v.srfSpeed;
            var lift = Vector3.zero;
            foreach (var p in v.parts)
            {
                var stock = p.FindModuleImplementing<ModuleLiftingSurface>();
                if (stock != null) stock.liftForce = v.transform.rotation * Vector3.up * (float)(q * areas[stock] * 0.07 * Mathf.Min(a, 18f) / 1000);
                lift += stock != null ? stock.liftForce : p.Forces.Aggregate(Vector3.zero, (sum, f) => sum + (Vector3)f.Key);
            }
            v.acceleration = (Vector3d)(lift / v.massTonnes) + FlightGlobals.getGeeForceAtPosition(v.CoMD);
        }
    }

    static readonly Dictionary<ModuleLiftingSurface, float> areas = new Dictionary<ModuleLiftingSurface, float>();

    static void Report(float t)
    {
        double q = 0.5 * craft.atmDensity * craft.srfSpeed * craft.srfSpeed, lift = 0;
        string extra = "none";
        foreach (var p in craft.parts)
        {
            var m = p.Modules.FirstOrDefault(x => farWing?.IsInstanceOfType(x) == true);
            if (m == null) continue;
            var own = (Vector3)farWing.GetField("worldSpaceForce").GetValue(m);
            lift += (double)farWing.GetField("liftForceWing").GetValue(m);
            var sum = Vector3.zero;
            foreach (var f in p.Forces) sum += (Vector3)f.Key;
            var add = sum - own;
            if (add.magnitude < 1e-4f) continue;
            var vd = ((Vector3)craft.srf_velocity).normalized;
            float drag = -Vector3.Dot(add, vd), up = (add + vd * drag).magnitude;
            extra = string.Format(CultureInfo.InvariantCulture, "{0}#{1} lift {2:F2} kN drag {3:F3} kN", p.partInfo.name, p.flightID, up, drag);
        }
        Say(string.Format(CultureInfo.InvariantCulture, "t={0:F1} alpha={1:F1} U={2:F0} q={3:F0} FAR lift {4:F1} kN stall {5:F1} deg; extra force on {6}",
            t, craft.Landed ? 0 : Alpha(t - takeoff), craft.srfSpeed, q, lift, StallDeg(craft), extra));
    }

    // What the visual part drew this frame: each vapor box (whose vessel, size, opacity), the
    // vessels with a controller and those whose tip vortices were drawn.
    static void Visual()
    {
        var boxes = Graphics.Drawn.Where(d => d.Material.Values.ContainsKey("_BoxMin")).Select(d =>
        {
            var m = d.Material.Values;
            Vector4 lo = (Vector4)m["_BoxMin"], hi = (Vector4)m["_BoxMax"], at = (Vector4)m["_Origin"];
            return string.Format(CultureInfo.InvariantCulture, "{0} box {1:F1}x{2:F1}x{3:F1} m opacity {4:F2}",
                Nearest(new Vector3(at.x, at.y, at.z)), hi.x - lo.x, hi.y - lo.y, hi.z - lo.z, (float)m["_Opacity"]);
        }).ToList();
        Say("vapor drawn: " + (boxes.Count > 0 ? string.Join("; ", boxes) : "none"));
        var controller = Loaded("BrireRa.WingtipVortex");
        if (controller == null) return;
        var ribbons = Graphics.Drawn.Where(d => !d.Material.Values.ContainsKey("_BoxMin") && d.Mesh.vertices.Length > 0).Select(d => Nearest(d.Mesh.vertices[0])).Distinct();
        Say("controllers: " + string.Join(", ", UnityEngine.Object.FindObjectsOfType(controller).Select(o => ((Component)o).gameObject.name).OrderBy(n => n, StringComparer.Ordinal))
            + "; tip vortices drawn on: " + string.Join(", ", ribbons));
    }

    static string Nearest(Vector3 p) =>
        FlightGlobals.VesselsLoaded.Where(v => v != null).OrderBy(v => (v.transform.position - p).sqrMagnitude).First().vesselName;

    // The stall angle FAR reports for the first main wing, with any plug-in's patch applied.
    static double StallDeg(Vessel v)
    {
        var m = v.parts.SelectMany(p => p.Modules).FirstOrDefault(x => x.GetType() == farWing);
        return m == null ? 0 : (double)farWing.GetMethod("CalculateAoAmax").Invoke(m, null) * 180 / Math.PI;
    }
}

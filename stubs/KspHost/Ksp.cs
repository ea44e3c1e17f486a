// Stand-in for KSP's game API that the plug-ins call: parts, modules, vessels, FlightGlobals,
// HighLogic, GameEvents, ConfigNode (KSP's key = value / NAME { } text), KSPUtil, KSPAddon and the
// application launcher. State is set by the host program (the example); physics is not integrated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public delegate void Callback();

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly, MainMenu, Flight }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public enum GameScenes { LOADING, MAINMENU, FLIGHT }

public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static GUISkin Skin = new GUISkin();
}

public static class KSPUtil
{
    public static string ApplicationRootPath = "";
    public static string SanitizeFilename(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => Array.IndexOf(bad, c) >= 0 ? '_' : c).ToArray());
    }
}

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent h) { handlers.Add(h); }
    public void Remove(OnEvent h) { handlers.Remove(h); }
    public void Fire() { foreach (var h in handlers.ToArray()) h(); }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent h) { handlers.Add(h); }
    public void Remove(OnEvent h) { handlers.Remove(h); }
    public void Fire(T data) { foreach (var h in handlers.ToArray()) h(data); }
}

public static class GameEvents
{
    public static readonly EventData<ConfigNode> onGameStateSave = new EventData<ConfigNode>();
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static readonly EventVoid onGUIApplicationLauncherDestroyed = new EventVoid();
    public static readonly EventVoid onHideUI = new EventVoid();
    public static readonly EventVoid onShowUI = new EventVoid();
}

/// <summary>KSP's config text: <c>key = value</c> lines and <c>NAME { ... }</c> blocks. Save writes the
/// node's contents; Load returns them under a root node, or null when the text does not parse.</summary>
public class ConfigNode
{
    public string name;
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "root") { this.name = name; }

    public void AddValue(string key, object value) { values.Add(new KeyValuePair<string, string>(key, value.ToString())); }
    public bool HasValue(string key) => values.Any(v => v.Key == key);
    public string GetValue(string key) => values.Where(v => v.Key == key).Select(v => v.Value).FirstOrDefault();
    public ConfigNode AddNode(string nodeName) { var n = new ConfigNode(nodeName); nodes.Add(n); return n; }

    public bool Save(string path)
    {
        var sb = new StringBuilder();
        Write(sb, 0);
        File.WriteAllText(path, sb.ToString());
        return true;
    }

    void Write(StringBuilder sb, int depth)
    {
        string pad = new string('\t', depth);
        foreach (var v in values) sb.Append(pad).Append(v.Key).Append(" = ").Append(v.Value).Append('\n');
        foreach (var n in nodes)
        {
            sb.Append(pad).Append(n.name).Append('\n').Append(pad).Append("{\n");
            n.Write(sb, depth + 1);
            sb.Append(pad).Append("}\n");
        }
    }

    public static ConfigNode Load(string path)
    {
        if (!File.Exists(path)) return null;
        var stack = new Stack<ConfigNode>();
        stack.Push(new ConfigNode());
        string pending = null;
        foreach (var raw in File.ReadAllLines(path))
        {
            int cut = raw.IndexOf("//", StringComparison.Ordinal);
            string line = (cut >= 0 ? raw.Substring(0, cut) : raw).Trim();
            if (line.Length == 0) continue;
            if (line == "{")
            {
                if (pending == null) return null;
                stack.Push(stack.Peek().AddNode(pending));
                pending = null;
            }
            else if (line == "}")
            {
                if (stack.Count < 2) return null;
                stack.Pop();
            }
            else if (line.Contains("="))
            {
                int eq = line.IndexOf('=');
                stack.Peek().AddValue(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
            }
            else pending = line;
        }
        return stack.Count == 1 ? stack.Peek() : null;
    }
}

public class AvailablePart
{
    public string name;
}

public class PartModule : MonoBehaviour
{
    public Part part;
    string moduleNameSet;
    public string moduleName { get { return moduleNameSet ?? GetType().Name; } set { moduleNameSet = value; } }
}

public class PartModuleList : IEnumerable<PartModule>
{
    readonly List<PartModule> list = new List<PartModule>();
    public void Add(PartModule m) { list.Add(m); }
    public bool Contains(string moduleName) => list.Any(m => m != null && m.moduleName == moduleName);
    public IEnumerator<PartModule> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
}

public class ModuleLiftingSurface : PartModule
{
    public Vector3 liftForce;
}

public class ModuleCommand : PartModule { }

public class Part : MonoBehaviour
{
    public Vessel vessel;
    public AvailablePart partInfo;
    public uint flightID;
    public Part parent;
    public readonly PartModuleList Modules = new PartModuleList();
    public Rigidbody Rigidbody;
    /// <summary>Forces applied this physics tick (kN, world), with where they act; the host clears them.</summary>
    public readonly List<KeyValuePair<Vector3d, Vector3d>> Forces = new List<KeyValuePair<Vector3d, Vector3d>>();

    public void AddForceAtPosition(Vector3d force, Vector3d position)
    {
        // Only recorded, so nothing moves; in KSP the force goes to the part's rigidbody.
        Forces.Add(new KeyValuePair<Vector3d, Vector3d>(force, position));
    }

    public T FindModuleImplementing<T>() where T : class => Modules.OfType<T>().FirstOrDefault();

    public T AddModule<T>() where T : PartModule => (T)AddModule(typeof(T));

    public PartModule AddModule(Type type)
    {
        var m = (PartModule)gameObject.AddComponent(type);
        m.part = this;
        Modules.Add(m);
        return m;
    }
}

public enum VesselType
{
    Debris, SpaceObject, Unknown, Plane, EVA, Flag, DeployedScienceController, DeployedSciencePart, DroppedPart
}

public enum KSPActionGroup { Gear }

public class ActionGroupList
{
    readonly HashSet<KSPActionGroup> on = new HashSet<KSPActionGroup>();
    public bool this[KSPActionGroup g]
    {
        get { return on.Contains(g); }
        set { if (value) on.Add(g); else on.Remove(g); }
    }
}

public class CelestialBody : MonoBehaviour
{
    public Vector3d position;
    public double atmDensityASL = 1.225;
}

public class Vessel : MonoBehaviour
{
    public string vesselName = "Untitled Craft";
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public VesselType vesselType = VesselType.Plane;
    public Vector3d srf_velocity;
    public Vector3d acceleration;
    public Vector3d upAxis = new Vector3d(0, 1, 0);
    public double srfSpeed => srf_velocity.magnitude;
    public double altitude;
    public double atmDensity;
    public bool Landed, packed, loaded = true;
    /// <summary>
    /// Only Landed counts here; in KSP this is also true when the vessel is splashed down.
    /// </summary>
    public bool LandedOrSplashed => Landed;
    public CelestialBody mainBody;
    public readonly ActionGroupList ActionGroups = new ActionGroupList();
    public float massTonnes = 1f;

    /// <summary>
    /// CoM and CoMD are just the vessel transform's position, not a mass-weighted centre of the
    /// parts as in KSP, and GetTotalMass returns the massTonnes field rather than summing part
    /// masses.
    /// </summary>
    public Vector3 CoM => transform.position;
    public Vector3d CoMD => transform.position;
    public float GetTotalMass() => massTonnes;
    public Vector3 GetSrfVelocity() => srf_velocity;
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
    public static bool ready;
    public static List<Vessel> VesselsLoaded = new List<Vessel>();

    /// <summary>Gravity of the active body, pointing down toward its centre.</summary>
    public static Vector3d getGeeForceAtPosition(Vector3d pos)
    {
        var body = ActiveVessel != null ? ActiveVessel.mainBody : null;
        Vector3d down = body != null ? (body.position - pos).normalized : new Vector3d(0, -1, 0);
        // Always 9.81 toward the body's position, whatever the body or the distance, where KSP
        // uses the body's own gravity, which falls off with distance; with no active vessel or
        // body it is straight down, (0, -9.81, 0).
        return down * 9.81;
    }
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
}

public class Planetarium : MonoBehaviour
{
    public static Planetarium fetch;
    public CelestialBody Sun;
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncherButton
    {
        readonly Callback onTrue, onFalse;
        public bool IsOn { get; private set; }
        internal ApplicationLauncherButton(Callback onTrue, Callback onFalse) { this.onTrue = onTrue; this.onFalse = onFalse; }

        public void SetTrue(bool makeCall = true) { IsOn = true; if (makeCall && onTrue != null) onTrue(); }
        public void SetFalse(bool makeCall = true) { IsOn = false; if (makeCall && onFalse != null) onFalse(); }
        /// <summary>The user clicks the button: it toggles and calls the matching callback.</summary>
        public void Click() { if (IsOn) SetFalse(); else SetTrue(); }
    }

    public class ApplicationLauncher
    {
        [Flags] public enum AppScenes { FLIGHT = 1 }
        public static bool Ready { get; internal set; }
        public static ApplicationLauncher Instance { get; internal set; }
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        /// <summary>
        /// Only onTrue and onFalse are kept; the hover, enable and disable callbacks, the scenes
        /// and the texture are ignored, so none of them is ever called or shown, unlike KSP's
        /// launcher.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover,
            Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            var b = new ApplicationLauncherButton(onTrue, onFalse);
            Buttons.Add(b);
            return b;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) { Buttons.Remove(button); }
    }
}

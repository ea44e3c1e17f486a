// Stand-in for KSP's own running: it loads GameData/*/Plugins/*.dll, creates each scene's [KSPAddon]
// behaviours, and runs Unity's frame loop (Start, FixedUpdate, Update, LateUpdate, Camera.onPreCull,
// OnGUI, OnDestroy). What happens in the world (vessels, their motion) is left to the program using it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;

namespace KspHost
{
    public static class Host
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Camera> Cameras = new List<Camera>();
        static readonly List<Type> addons = new List<Type>();
        static readonly HashSet<Type> created = new HashSet<Type>();
        static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();

        public static void Log(string line) => Console.WriteLine(line);

        /// <summary>Loads every plug-in DLL under GameData/*/Plugins, as KSP does at start-up, and
        /// collects their add-ons. The folder above GameData becomes the game's root path.</summary>
        public static void LoadPlugins(string gameData)
        {
            gameData = Path.GetFullPath(gameData);
            KSPUtil.ApplicationRootPath = Path.GetDirectoryName(gameData.TrimEnd('/', '\\')) + "/";
            foreach (var mod in Directory.GetDirectories(gameData).OrderBy(d => d, StringComparer.Ordinal))
            {
                var plugins = Path.Combine(mod, "Plugins");
                if (!Directory.Exists(plugins)) continue;
                foreach (var dll in Directory.GetFiles(plugins, "*.dll").OrderBy(d => d, StringComparer.Ordinal))
                {
                    var name = AssemblyName.GetAssemblyName(dll).Name;
                    // The host's own assembly ships with the program; a copy beside a plug-in is not a plug-in.
                    if (name == typeof(Host).Assembly.GetName().Name) continue;
                    Assembly asm;
                    try { asm = Assembly.LoadFrom(dll); }
                    catch (Exception e) { Log("[LOG] could not load " + dll + ": " + e.Message); continue; }
                    Log("[LOG] loaded " + Path.GetFileName(mod) + "/Plugins/" + Path.GetFileName(dll));
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    addons.AddRange(types.Where(t => typeof(MonoBehaviour).IsAssignableFrom(t) && t.GetCustomAttribute<KSPAddon>() != null));
                }
            }
        }

        /// <summary>Changes scene: every object of the old scene is destroyed, then the new scene's
        /// add-ons are created (once-add-ons only the first time; Instantly ones that are not once
        /// at every scene load).</summary>
        public static void LoadScene(GameScenes scene)
        {
            if (ApplicationLauncher.Instance != null)
            {
                ApplicationLauncher.Ready = false;
                ApplicationLauncher.Instance = null;
                GameEvents.onGUIApplicationLauncherDestroyed.Fire();
            }
            foreach (var b in Behaviours.ToArray()) UnityEngine.Object.Destroy(b.gameObject);
            Cameras.Clear();
            FlightGlobals.ActiveVessel = null;
            FlightGlobals.ready = false;
            FlightGlobals.VesselsLoaded.Clear();
            FlightCamera.fetch = null;
            Planetarium.fetch = null;
            HighLogic.LoadedScene = scene;
            Log("[LOG] scene " + scene);
            foreach (var t in addons)
            {
                var a = t.GetCustomAttribute<KSPAddon>();
                bool here = a.startup == KSPAddon.Startup.Instantly && (scene == GameScenes.LOADING || !a.once)
                    || a.startup == KSPAddon.Startup.MainMenu && scene == GameScenes.MAINMENU
                    || a.startup == KSPAddon.Startup.Flight && scene == GameScenes.FLIGHT;
                if (!here || a.once && created.Contains(t)) continue;
                created.Add(t);
                new GameObject(t.Name).AddComponent(t);
            }
            if (scene == GameScenes.FLIGHT)
            {
                ApplicationLauncher.Instance = new ApplicationLauncher();
                ApplicationLauncher.Ready = true;
                GameEvents.onGUIApplicationLauncherReady.Fire();
            }
        }

        /// <summary>Adds a camera to the scene; cameras take part in Camera.onPreCull each frame.</summary>
        public static Camera AddCamera(string name)
        {
            var cam = new GameObject(name).AddComponent<Camera>();
            Cameras.Add(cam);
            return cam;
        }

        /// <summary>One frame of dt seconds holding one physics tick of the same length.</summary>
        public static void Frame(float dt = 0.02f)
        {
            Time.deltaTime = Time.fixedDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.frameCount++;
            foreach (var b in Behaviours.ToArray()) if (!b.started && !b.destroyed) { b.started = true; Send(b, "Start"); }
            foreach (var b in Live()) if (b is Part p) p.Forces.Clear();
            foreach (var b in Live()) Send(b, "FixedUpdate");
            foreach (var b in Live()) Send(b, "Update");
            foreach (var b in Live()) Send(b, "LateUpdate");
            foreach (var cam in Cameras.ToArray()) if (cam != null) Camera.onPreCull?.Invoke(cam);
            GUILayout.BeginPass();
            foreach (var b in Live()) Send(b, "OnGUI");
            Input.Release();
        }

        static IEnumerable<MonoBehaviour> Live() => Behaviours.ToArray().Where(b => b.started && !b.destroyed);

        internal static void Register(MonoBehaviour b)
        {
            Behaviours.Add(b);
            Send(b, "Awake");
        }

        internal static void DestroyNow(UnityEngine.Object o)
        {
            if (o.destroyed) return;
            if (o is MonoBehaviour b)
            {
                Send(b, "OnDestroy");
                Behaviours.Remove(b);
            }
            o.destroyed = true;
        }

        static void Send(MonoBehaviour b, string message)
        {
            if (b.destroyed || !b.enabled && message != "OnDestroy" && message != "Awake") return;
            var t = b.GetType();
            string key = t.AssemblyQualifiedName + ":" + message;
            MethodInfo m;
            if (!messages.TryGetValue(key, out m))
            {
                for (var s = t; s != null && m == null; s = s.BaseType)
                    m = s.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Log("[EXC] " + t.Name + "." + message + ": " + e.InnerException); }
        }
    }
}

/*
 * Keeps one WingtipVortex controller per vessel for the active vessel and the nearest loaded
 * aircraft, at most ten in all, re-evaluated every half second of unscaled time. Each pass
 * rebuilds the wanted list, destroys controllers whose vessel dropped out or was destroyed, and
 * creates a GameObject with a controller for each newcomer. Before that, each frame may search a
 * loaded assembly named WingtipVortex for MonoBehaviours with the listed type names and destroy
 * them, stopping after four scans in a row find none. The type search result is static and reused
 * by later flight scenes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using BrireRa;

[KSPAddon(KSPAddon.Startup.Flight, false)]
public class VortexLiftManager : MonoBehaviour
{
    const int MaxControllers = 10;
    const float ScanInterval = 0.5f;

    static readonly string[] UpstreamTypeNames =
    {
        "WingtipVortexManager", "WingVaporAddon", "OtherCraftVapor", "ModSettingsWindow", "VaporShaderLoader", "WingtipVortex"
    };
    /// <summary>
    /// Static, unlike upstreamDone, so a later flight scene skips the assembly search and the
    /// first-removal log but still runs its own removal scans.
    /// </summary>
    static bool upstreamScanned, upstreamLogged;
    static Type[] upstreamAddonTypes;

    readonly Dictionary<Vessel, WingtipVortex> controllers = new Dictionary<Vessel, WingtipVortex>();
    readonly List<Vessel> wanted = new List<Vessel>();
    readonly List<Vessel> drop = new List<Vessel>();
    float nextScan, nextUpstreamScan;
    int upstreamEmptyScans;
    bool upstreamDone;

    // Finds the original add-on's behaviours and removes them so only this add-on draws vapor.
    void SuppressUpstream()
    {
        // Runs at most once per ScanInterval, and not at all once this instance is done.
        if (upstreamDone || Time.unscaledTime < nextUpstreamScan) return;
        nextUpstreamScan = Time.unscaledTime + ScanInterval;

        if (!upstreamScanned)
        {
            upstreamScanned = true;
            var found = new List<Type>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name != "WingtipVortex") continue;
                Type[] types;
                // Assemblies whose types fail to load are skipped.
                try { types = assembly.GetTypes(); }
                catch { continue; }
                foreach (Type type in types)
                {
                    if (type != null && !type.IsAbstract && typeof(MonoBehaviour).IsAssignableFrom(type) &&
                        Array.IndexOf(UpstreamTypeNames, type.Name) >= 0)
                        found.Add(type);
                }
            }
            upstreamAddonTypes = found.ToArray();
            // With no matching types this instance stops at once; later instances get the empty
            // array and stop after four empty scans.
            if (upstreamAddonTypes.Length == 0) { upstreamDone = true; return; }
            Debug.Log("[VLC-UPSTREAM] upstream WingtipVortex detected; visual takeover active (" +
                      upstreamAddonTypes.Length + " type(s))");
        }

        int removed = 0;
        foreach (Type type in upstreamAddonTypes)
        {
            UnityEngine.Object[] objects;
            try { objects = UnityEngine.Object.FindObjectsOfType(type); }
            catch { continue; }
            foreach (UnityEngine.Object obj in objects)
            {
                var behaviour = obj as MonoBehaviour;
                if (behaviour != null) { Destroy(behaviour); removed++; }
            }
        }

        if (removed > 0)
        {
            // Any removal restarts the count, so scanning ends only after four consecutive empty
            // scans, about two seconds apart from the last removal.
            upstreamEmptyScans = 0;
            if (!upstreamLogged)
            {
                upstreamLogged = true;
                Debug.Log("[VLC-UPSTREAM] removed " + removed + " upstream WingtipVortex component(s)");
            }
        }
        else if (++upstreamEmptyScans >= 4)
        {
            upstreamDone = true;
            Debug.Log("[VLC-UPSTREAM] takeover complete; scanning stopped");
        }
    }

    void Update()
    {
        SuppressUpstream();
        if (Time.unscaledTime < nextScan) return;
        // The next scan is scheduled before the ready check, so an unready scene is retried after
        // the interval rather than every frame.
        nextScan = Time.unscaledTime + ScanInterval;
        if (!FlightGlobals.ready) return;

        Vessel active = FlightGlobals.ActiveVessel;
        wanted.Clear();
        // The active vessel is wanted whenever it is loaded and not a missile, even without aero
        // surfaces.
        if (active != null && active.loaded && !BDArmoryCraft.IsMissile(active)) wanted.Add(active);

        List<Vessel> loaded = FlightGlobals.VesselsLoaded;
        if (loaded != null)
        {
            // Sorting starts after the active vessel so it keeps its place.
            int first = wanted.Count;
            foreach (Vessel vessel in loaded)
            {
                if (vessel != null && vessel != active && IsAircraft(vessel)) wanted.Add(vessel);
            }
            // Nearest aircraft first, so the cap keeps the closest ones.
            if (active != null && wanted.Count - first > 1)
            {
                Vector3 from = active.transform.position;
                wanted.Sort(first, wanted.Count - first, Comparer<Vessel>.Create((a, b) =>
                    (a.transform.position - from).sqrMagnitude.CompareTo((b.transform.position - from).sqrMagnitude)));
            }
            // Keeps the first ten, so the farthest aircraft lose their controllers.
            if (wanted.Count > MaxControllers) wanted.RemoveRange(MaxControllers, wanted.Count - MaxControllers);
        }

        drop.Clear();
        foreach (KeyValuePair<Vessel, WingtipVortex> pair in controllers)
        {
            // Unity's null check also catches destroyed vessels and controllers; keys are gathered
            // first because the dictionary can't change while it is enumerated.
            if (pair.Key == null || pair.Value == null || !wanted.Contains(pair.Key)) drop.Add(pair.Key);
        }
        foreach (Vessel vessel in drop)
        {
            WingtipVortex controller;
            // Destroys the whole GameObject created below, not only the component.
            if (controllers.TryGetValue(vessel, out controller) && controller != null) Destroy(controller.gameObject);
            controllers.Remove(vessel);
        }

        foreach (Vessel vessel in wanted)
        {
            if (controllers.ContainsKey(vessel)) continue;
            WingtipVortex controller = new GameObject("WingtipVortex " + vessel.vesselName).AddComponent<WingtipVortex>();
            controller.target = vessel;
            controllers[vessel] = controller;
        }
    }

    /// <summary>
    /// A loaded, unpacked vessel with parts counts when its type is not excluded, it is not
    /// reported broken off, and its first aero surface part is found on a vessel that is not a
    /// missile.
    /// </summary>
    static bool IsAircraft(Vessel v)
    {
        if (!v.loaded || v.packed || v.parts == null || v.parts.Count == 0) return false;
        switch (v.vesselType)
        {
            case VesselType.Debris:
            case VesselType.SpaceObject:
            case VesselType.Unknown:
            case VesselType.EVA:
            case VesselType.Flag:
            case VesselType.DeployedScienceController:
            case VesselType.DeployedSciencePart:
            case VesselType.DroppedPart:
                return false;
        }
        if (RaymarchVapor.BrokenOff(v)) return false;
        foreach (Part part in v.parts)
        {
            if (part != null && part.Modules != null && WingtipVortex.IsAeroSurface(part))
                return !BDArmoryCraft.IsMissile(v);
        }
        return false;
    }

    /// <summary>
    /// Destroys every controller's GameObject with the manager so none outlive it.
    /// </summary>
    void OnDestroy()
    {
        foreach (KeyValuePair<Vessel, WingtipVortex> pair in controllers)
        {
            if (pair.Value != null) Destroy(pair.Value.gameObject);
        }
        controllers.Clear();
    }
}

/*
 * Loads the wing vapor shaders from a platform-specific asset bundle and exposes per-vessel vapor
 * queries to other plugins. VaporShaders loads at most once, either from the main-menu addon or
 * lazily from its properties. VortexCouplingApi looks up the vessel's RaymarchVapor instance and
 * forwards each query to it, returning false, null or "inst=0" when there is none. It also keeps a
 * single vessel-and-scale override for vapor strength.
 */
using System;
using UnityEngine;

namespace BrireRa
{
    public static class VaporShaders
    {
        public const string RaymarchName = "WingtipVortex/WingVapor";
        public const string CompositeName = "WingtipVortex/VaporComposite";

        /// <summary>
        /// This is set before any attempt, so a missing or failed bundle is not retried on later
        /// calls and leaves both shaders null.
        /// </summary>
        private static bool loaded;
        private static Shader raymarch;
        private static Shader composite;

        public static Shader Composite { get { Load(); return composite; } }
        public static Shader Raymarch { get { Load(); return raymarch; } }

        public static void Load()
        {
            if (loaded) return;
            loaded = true;
            // Any platform other than the macOS or Linux player, the editor included, uses the
            // windows bundle.
            string plat = Application.platform == RuntimePlatform.OSXPlayer ? "macos"
                : Application.platform == RuntimePlatform.LinuxPlayer ? "linux" : "windows";
            try
            {
                // Resolves to "../Shaders/wingvapor-<plat>.bundle" relative to the folder that
                // holds this assembly.
                string bundlePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                    System.IO.Path.Combine(System.IO.Path.GetDirectoryName(
                        typeof(VaporShaders).Assembly.Location), ".."),
                    System.IO.Path.Combine("Shaders", "wingvapor-" + plat + ".bundle")));
                if (!System.IO.File.Exists(bundlePath))
                {
                    Debug.Log("[VORTEX] wing vapor: no shader bundle at " + bundlePath);
                    return;
                }
                AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
                if (bundle == null) { Debug.Log("[VORTEX] wing vapor: could not load " + bundlePath); return; }
                foreach (Shader s in bundle.LoadAllAssets<Shader>())
                {
                    Debug.Log("[VORTEX] wing vapor: shader " + s.name
                        + (s.isSupported ? " loaded" : " NOT supported on " + SystemInfo.graphicsDeviceType));
                    // An unsupported shader is only logged, so the matching property stays null.
                    if (s.name == RaymarchName && s.isSupported) raymarch = s;
                    // The composite shader is also passed to VaporVolumePass, which reads it from
                    // its own static field.
                    if (s.name == CompositeName && s.isSupported) { composite = s; VaporVolumePass.CompositeShader = s; }
                }
                // The argument false frees the bundle but keeps the shaders already loaded from
                // it.
                bundle.Unload(false);
            }
            catch (Exception e) { Debug.Log("[VORTEX] wing vapor: shader bundle failed: " + e.Message); }
        }
    }

    /// <summary>
    /// With once set to true, this runs at the first main menu and preloads the shaders.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class VortexLiftShaderLoader : MonoBehaviour
    {
        void Start() { VaporShaders.Load(); }
    }

    // =========================================================================
    // Cross-plugin coupling API, protocol v2.
    // =========================================================================
    public static class VortexCouplingApi
    {
        public const int ApiVersion = 2;

        public struct RopeInfo
        {
            public bool Active;
            public Part Part;
            public Part[] Candidates;
            public float Gate, LengthM, RadiusM, Deficit;
            public Vector3 LocalAnchor;
        }

        /// <summary>
        /// Only one override is held at a time, so setting it for another vessel replaces the
        /// previous one.
        /// </summary>
        static Vessel suppressVessel;
        static float suppressScale = 1f;

        public static void SetVaporScale(Vessel vessel, float scale)
        {
            suppressVessel = vessel;
            // A scale of 1.5 is stored as 1, and -0.2 is stored as 0.
            suppressScale = Mathf.Clamp01(scale);
        }

        public static float VaporScale(Vessel vessel)
            => vessel != null && suppressVessel == vessel ? suppressScale : 1f;

        public static string Probe(Vessel vessel)
        {
            RaymarchVapor r = RaymarchVapor.For(vessel);
            return r != null ? "inst=1 " + r.Probe(vessel) : "inst=0";
        }

        // True once this vessel's vapor instance exists and reports ready.
        public static bool IsReady(Vessel vessel)
        {
            RaymarchVapor r = RaymarchVapor.For(vessel);
            return r != null && r.IsReady;
        }

        public static bool TryGetWingParts(Vessel vessel, int sideSign, out Part[] parts)
        {
            parts = null;
            RaymarchVapor r = RaymarchVapor.For(vessel);
            return r != null && r.TryGetWingParts(sideSign, out parts);
        }

        public static bool TryGetRope(Vessel vessel, int sideSign, out RopeInfo info)
        {
            // On failure info stays default, so Active is false.
            info = default(RopeInfo);
            RaymarchVapor r = RaymarchVapor.For(vessel);
            if (r == null) return false;
            Vector3 anchor; float gate, len, rad, def; Part[] cand;
            if (!r.TryGetRopeCandidates(sideSign, out anchor, out gate, out len, out rad, out def, out cand)) return false;
            info.Active = true;
            // Part is the first candidate, and the full list is kept as well.
            info.Part = cand[0]; info.Candidates = cand;
            info.Gate = gate; info.LocalAnchor = anchor;
            info.LengthM = len; info.RadiusM = rad; info.Deficit = def;
            return true;
        }
    }
}

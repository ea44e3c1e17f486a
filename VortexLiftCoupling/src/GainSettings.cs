/*
 * Holds the vortex-lift tuning values: one set of global defaults, plus a cached set per vessel
 * name, each with a lift coefficient, stall-AoA increase, strake length and vortex threshold.
 * Defaults load lazily on first access from PluginData/GainSettings.cfg, or are imported once from
 * a legacy settings.cfg and written back. Per-vessel values come from
 * PluginData/LiftCoefficients/<name>.txt and take the defaults for any key the file lacks. Unsaved
 * changes are tracked by dirty flags and a pending set. Setters ignore NaN and infinity, clamp all
 * but the coefficient to fixed ranges, and only flag a change when the value actually differs.
 */
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace VortexLiftCoupling
{
    public static class GainSettings
    {
        public const float MaxStallAoAIncreaseDeg = 30f;

        public const float MaxStrakeLengthM = 50f;

        public const float MaxVortexThresholdAoA = 30f;

        public const float DefaultLiftCoefficient = 0.5f;

        public const float DefaultStallAoAIncreaseDeg = 5f;

        public const float DefaultStrakeLengthM = 0f;

        public const float DefaultVortexThresholdAoA = 2f;

        /// <summary>
        /// Per-vessel copy of the four values. Because it is a struct, every read from vesselVals
        /// yields a copy, so setters must store it back after changing it.
        /// </summary>
        private struct Vals { public float K, Cap, L, Thr; }

        /// <summary>
        /// Set at the start of the first Ensure call, before anything loads, so later accessors and
        /// the Save during an import do not load again.
        /// </summary>
        private static bool loaded;
        private static float defK = DefaultLiftCoefficient;
        private static float defCap = DefaultStallAoAIncreaseDeg;
        private static float defL = DefaultStrakeLengthM;
        private static float defThr = DefaultVortexThresholdAoA;

        /// <summary>
        /// Dirty and ChangedAt mark unsaved global defaults with the unscaled time of the last
        /// change; Save clears Dirty.
        /// </summary>
        public static bool Dirty;
        public static float ChangedAt;

        /// <summary>
        /// Cache keyed by vessel name, so vessels sharing a name share one entry and one file.
        /// </summary>
        private static readonly Dictionary<string, Vals> vesselVals = new Dictionary<string, Vals>();
        /// <summary>
        /// Names whose file was missing, unreadable or lacked a valid key; EnsureVessel rewrites
        /// these in full.
        /// </summary>
        private static readonly HashSet<string> incomplete = new HashSet<string>();
        public static bool VesselDirty;
        public static float VesselChangedAt;
        /// <summary>
        /// Names with changes not yet written; SaveVesselName removes a name only after its file is
        /// saved.
        /// </summary>
        private static readonly HashSet<string> pending = new HashSet<string>();

        private static float ClampStallAoA(float v)
        {
            return Mathf.Clamp(v, 0f, MaxStallAoAIncreaseDeg);
        }

        private static float ClampStrakeLength(float v)
        {
            return Mathf.Clamp(v, 0f, MaxStrakeLengthM);
        }

        private static float ClampVortexThreshold(float v)
        {
            return Mathf.Clamp(v, 0f, MaxVortexThresholdAoA);
        }

        /// <summary>
        /// The coefficient is only checked to be finite, never clamped, unlike the other three
        /// values.
        /// </summary>
        public static float LiftCoefficient
        {
            get { Ensure(); return defK; }
            set
            {
                Ensure();
                if (float.IsNaN(value) || float.IsInfinity(value)) return;
                if (defK != value)
                {
                    defK = value;
                    Touch();
                }
            }
        }

        public static float StallAoAIncreaseDeg
        {
            get { Ensure(); return defCap; }
            set
            {
                Ensure();
                if (float.IsNaN(value) || float.IsInfinity(value)) return;
                value = ClampStallAoA(value);
                if (defCap != value)
                {
                    defCap = value;
                    Touch();
                }
            }
        }

        public static float StrakeLength
        {
            get { Ensure(); return defL; }
            set
            {
                Ensure();
                if (float.IsNaN(value) || float.IsInfinity(value)) return;
                value = ClampStrakeLength(value);
                if (defL != value)
                {
                    defL = value;
                    Touch();
                }
            }
        }

        public static float VortexThresholdAoA
        {
            get { Ensure(); return defThr; }
            set
            {
                Ensure();
                if (float.IsNaN(value) || float.IsInfinity(value)) return;
                value = ClampVortexThreshold(value);
                if (defThr != value)
                {
                    defThr = value;
                    Touch();
                }
            }
        }

        /// <summary>
        /// Directory holding the plugin assembly; RootDir is its parent, under which PluginData
        /// lives.
        /// </summary>
        private static string PluginsDir()
        {
            return Path.GetDirectoryName(typeof(GainSettings).Assembly.Location);
        }

        private static string RootDir()
        {
            var p = PluginsDir();
            return p == null ? null : Path.GetDirectoryName(p);
        }

        private static string FilePath()
        {
            var r = RootDir();
            if (r == null) return null;
            return Path.Combine(Path.Combine(r, "PluginData"), "GainSettings.cfg");
        }

        /// <summary>
        /// Returns null for an empty name or unknown root, which every caller treats as nothing to
        /// read or write. KSPUtil sanitizes the name for use as a file name.
        /// </summary>
        private static string VesselFile(string vesselName)
        {
            var r = RootDir();
            if (r == null || string.IsNullOrEmpty(vesselName)) return null;
            return Path.Combine(
                Path.Combine(Path.Combine(r, "PluginData"), "LiftCoefficients"),
                KSPUtil.SanitizeFilename(vesselName) + ".txt");
        }

        /// <summary>
        /// Uses unscaledTime, which is unaffected by Time.timeScale, so the change time still
        /// advances when the game's time scale is changed or zero.
        /// </summary>
        private static void Touch()
        {
            Dirty = true;
            ChangedAt = Time.unscaledTime;
        }

        /// <summary>
        /// Resets only the global defaults; per-vessel values already cached or saved keep their
        /// own numbers.
        /// </summary>
        public static void ResetDefaults()
        {
            Ensure();
            defK = DefaultLiftCoefficient;
            defCap = DefaultStallAoAIncreaseDeg;
            defL = DefaultStrakeLengthM;
            defThr = DefaultVortexThresholdAoA;
            Touch();
        }

        private static void Ensure()
        {
            if (loaded) return;
            loaded = true;
            var f = FilePath();
            bool imported = false;
            ConfigNode n = null;
            // A missing or unloadable GainSettings.cfg leaves n null and falls through to the
            // legacy file.
            if (f != null && File.Exists(f))
                n = ConfigNode.Load(f);
            if (n == null)
            {
                try
                {
                    var root = RootDir();
                    var s = root == null ? null : Path.Combine(Path.Combine(root, "PluginData"), "settings.cfg");
                    if (s != null && File.Exists(s))
                    {
                        n = ConfigNode.Load(s);
                        imported = n != null;
                    }
                }
                catch (System.Exception ex)
                {
                    Debug.Log("[VLC-GAIN] settings: old settings.cfg not readable: " + ex.Message);
                }
            }
            // With neither file present, every default keeps its built-in value. Each read value
            // is clamped and then replaced with its default if it parsed as NaN or infinity, which
            // float.TryParse accepts with the invariant culture.
            if (n != null)
            {
                defK = ReadFloat(n, "liftCouplingCoefficient", DefaultLiftCoefficient);
                if (float.IsNaN(defK) || float.IsInfinity(defK)) defK = DefaultLiftCoefficient;
                defCap = ClampStallAoA(ReadFloat(n, "stallAoAIncreaseDeg", DefaultStallAoAIncreaseDeg));
                if (float.IsNaN(defCap) || float.IsInfinity(defCap)) defCap = DefaultStallAoAIncreaseDeg;
                defL = ClampStrakeLength(ReadFloat(n, "strakeLength", DefaultStrakeLengthM));
                if (float.IsNaN(defL) || float.IsInfinity(defL)) defL = DefaultStrakeLengthM;
                defThr = ClampVortexThreshold(ReadFloat(n, "vortexThresholdAoA", DefaultVortexThresholdAoA));
                if (float.IsNaN(defThr) || float.IsInfinity(defThr)) defThr = DefaultVortexThresholdAoA;
            }
            // Saving right away writes the imported values to GainSettings.cfg, so later loads use
            // that file instead of the legacy one.
            if (imported)
            {
                Debug.Log("[VLC-GAIN] imported gain defaults from legacy settings.cfg");
                Save();
            }
        }

        public static void Save()
        {
            // Cleared before writing, so a failed save is only logged and does not leave the flag
            // set for a retry.
            Dirty = false;
            try
            {
                var f = FilePath();
                if (f == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                var n = new ConfigNode("VortexLiftGainSettings");
                // The coefficient keeps up to three decimals and the others up to two, so a
                // coefficient of 0.12345 is stored as 0.123.
                n.AddValue("liftCouplingCoefficient", defK.ToString("0.###", CultureInfo.InvariantCulture));
                n.AddValue("stallAoAIncreaseDeg", defCap.ToString("0.0#", CultureInfo.InvariantCulture));
                n.AddValue("strakeLength", defL.ToString("0.0#", CultureInfo.InvariantCulture));
                n.AddValue("vortexThresholdAoA", defThr.ToString("0.0#", CultureInfo.InvariantCulture));
                n.Save(f);
            }
            catch (System.Exception ex)
            {
                Debug.Log("[VLC-GAIN] settings: could not save: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts from the current defaults and overrides each key found in the file; complete is
        /// true only when all four keys parse as finite numbers. A missing file, a failed load or
        /// an exception returns the defaults or partly filled values with complete false.
        /// </summary>
        private static Vals LoadVals(string name, out bool complete)
        {
            complete = false;
            var v = new Vals
            {
                K = defK,
                Cap = defCap,
                L = defL,
                Thr = defThr
            };
            var p = VesselFile(name);
            if (p == null || !File.Exists(p)) return v;
            try
            {
                var n = ConfigNode.Load(p);
                if (n == null) return v;
                bool ok = true;
                float x;
                if (TryRead(n, "coefficient", out x)) v.K = x; else ok = false;
                if (TryRead(n, "stallAoAIncrease", out x)) v.Cap = ClampStallAoA(x); else ok = false;
                if (TryRead(n, "strakeLength", out x)) v.L = ClampStrakeLength(x); else ok = false;
                if (TryRead(n, "vortexThresholdAoA", out x)) v.Thr = ClampVortexThreshold(x); else ok = false;
                complete = ok;
            }
            catch (System.Exception ex)
            {
                Debug.Log("[VLC-GAIN] per-vessel file: could not read " + p + ": " + ex.Message);
            }
            return v;
        }

        /// <summary>
        /// Loads a name on first use and caches it even when no file existed, so the file is read
        /// at most once until ClearVessel removes the entry.
        /// </summary>
        private static Vals GetVals(string name)
        {
            Vals v;
            if (vesselVals.TryGetValue(name, out v)) return v;
            bool complete;
            v = LoadVals(name, out complete);
            vesselVals[name] = v;
            if (!complete) incomplete.Add(name);
            return v;
        }

        /// <summary>
        /// All four per-vessel getters share this shape: a null vessel yields the global default,
        /// and any other vessel goes through the name cache.
        /// </summary>
        public static float LiftCoefficientFor(Vessel vessel)
        {
            Ensure();
            if (vessel == null) return defK;
            return GetVals(vessel.vesselName).K;
        }

        public static float StallAoAIncreaseFor(Vessel vessel)
        {
            Ensure();
            if (vessel == null) return defCap;
            return GetVals(vessel.vesselName).Cap;
        }

        public static float StrakeLengthFor(Vessel vessel)
        {
            Ensure();
            if (vessel == null) return defL;
            return GetVals(vessel.vesselName).L;
        }

        public static float VortexThresholdFor(Vessel vessel)
        {
            Ensure();
            if (vessel == null) return defThr;
            return GetVals(vessel.vesselName).Thr;
        }

        /// <summary>
        /// With a null vessel the value goes to the global property, which sets Dirty. Otherwise
        /// the cached entry is copied, changed, stored back and its name marked pending. An equal
        /// value changes nothing.
        /// </summary>
        public static void SetLiftCoefficientFor(Vessel vessel, float value)
        {
            Ensure();
            if (float.IsNaN(value) || float.IsInfinity(value)) return;
            if (vessel == null)
            {
                LiftCoefficient = value;
                return;
            }
            var v = GetVals(vessel.vesselName);
            if (v.K == value) return;
            v.K = value;
            vesselVals[vessel.vesselName] = v;
            MarkVessel(vessel.vesselName);
        }

        public static void SetStallAoAIncreaseFor(Vessel vessel, float value)
        {
            Ensure();
            if (float.IsNaN(value) || float.IsInfinity(value)) return;
            // Clamping happens before the equality check, so 40 and 30 both store 30, and
            // repeating either call is a no-op.
            value = ClampStallAoA(value);
            if (vessel == null)
            {
                StallAoAIncreaseDeg = value;
                return;
            }
            var v = GetVals(vessel.vesselName);
            if (v.Cap == value) return;
            v.Cap = value;
            vesselVals[vessel.vesselName] = v;
            MarkVessel(vessel.vesselName);
        }

        public static void SetStrakeLengthFor(Vessel vessel, float value)
        {
            Ensure();
            if (float.IsNaN(value) || float.IsInfinity(value)) return;
            value = ClampStrakeLength(value);
            if (vessel == null)
            {
                StrakeLength = value;
                return;
            }
            var v = GetVals(vessel.vesselName);
            if (v.L == value) return;
            v.L = value;
            vesselVals[vessel.vesselName] = v;
            MarkVessel(vessel.vesselName);
        }

        public static void SetVortexThresholdFor(Vessel vessel, float value)
        {
            Ensure();
            if (float.IsNaN(value) || float.IsInfinity(value)) return;
            value = ClampVortexThreshold(value);
            if (vessel == null)
            {
                VortexThresholdAoA = value;
                return;
            }
            var v = GetVals(vessel.vesselName);
            if (v.Thr == value) return;
            v.Thr = value;
            vesselVals[vessel.vesselName] = v;
            MarkVessel(vessel.vesselName);
        }

        /// <summary>
        /// Sets VesselDirty with the change time; SaveVessel later writes every pending name.
        /// </summary>
        private static void MarkVessel(string name)
        {
            pending.Add(name);
            VesselDirty = true;
            VesselChangedAt = Time.unscaledTime;
        }

        /// <summary>
        /// Replaces the vessel's values with the current defaults and writes its file at once, so
        /// the name ends up neither incomplete nor pending if the write succeeds.
        /// </summary>
        public static void ApplyDefaultsTo(Vessel vessel)
        {
            Ensure();
            if (vessel == null) return;
            string name = vessel.vesselName;
            vesselVals[name] = new Vals { K = defK, Cap = defCap, L = defL, Thr = defThr };
            incomplete.Remove(name);
            MarkVessel(name);
            SaveVesselName(name);
            Debug.Log("[VLC-GAIN] applied defaults to vessel=" + name
                + " K=" + Fmt(defK) + " CAP=" + Fmt(defCap)
                + " L=" + Fmt(defL) + " thr=" + Fmt(defThr));
        }

        /// <summary>
        /// Loads the vessel's values and writes its file when the file was missing or incomplete,
        /// so every missing key gets its default on disk. A complete file is left as it is and only
        /// logged.
        /// </summary>
        public static void EnsureVessel(Vessel vessel)
        {
            Ensure();
            if (vessel == null) return;
            string name = vessel.vesselName;
            GetVals(name);
            if (incomplete.Contains(name) || !File.Exists(VesselFile(name)))
            {
                SaveVesselName(name);
                return;
            }
            var v = vesselVals[name];
            Debug.Log("[VLC-GAIN] snapshot loaded vessel=" + name
                + " K=" + Fmt(v.K) + " CAP=" + Fmt(v.Cap)
                + " L=" + Fmt(v.L) + " thr=" + Fmt(v.Thr));
        }

        /// <summary>
        /// Writes the cached values, or the defaults when the name is not cached, to the vessel's
        /// file. The coefficient uses round-trip format so reloading gives the same float, while
        /// the others keep up to three decimals. Only a successful write clears the incomplete and
        /// pending marks.
        /// </summary>
        private static void SaveVesselName(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            Vals v;
            if (!vesselVals.TryGetValue(name, out v))
                v = new Vals { K = defK, Cap = defCap, L = defL, Thr = defThr };
            try
            {
                var p = VesselFile(name);
                if (p == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                var n = new ConfigNode("VortexLiftCoefficient");
                n.AddValue("name", name);
                n.AddValue("coefficient", v.K.ToString("R", CultureInfo.InvariantCulture));
                n.AddValue("stallAoAIncrease", v.Cap.ToString("0.###", CultureInfo.InvariantCulture));
                n.AddValue("strakeLength", v.L.ToString("0.###", CultureInfo.InvariantCulture));
                n.AddValue("vortexThresholdAoA", v.Thr.ToString("0.###", CultureInfo.InvariantCulture));
                n.Save(p);
                incomplete.Remove(name);
                pending.Remove(name);
                Debug.Log("[VLC-GAIN] saved vessel=" + name
                    + " K=" + Fmt(v.K) + " CAP=" + Fmt(v.Cap)
                    + " L=" + Fmt(v.L) + " thr=" + Fmt(v.Thr));
            }
            catch (System.Exception ex)
            {
                Debug.Log("[VLC-GAIN] per-vessel file: could not save " + name + ": " + ex.Message);
            }
        }

        public static void SaveVessel()
        {
            if (pending.Count == 0)
            {
                VesselDirty = false;
                return;
            }
            // Copies pending first because each successful save removes its name from the set
            // being walked; VesselDirty stays true if any write failed.
            var names = new List<string>(pending);
            for (int i = 0; i < names.Count; i++) SaveVesselName(names[i]);
            VesselDirty = pending.Count > 0;
        }

        /// <summary>
        /// Forgets the vessel's cached values and marks and deletes its file, so the next read
        /// starts again from the defaults. VesselDirty is cleared only when no other name is
        /// pending.
        /// </summary>
        public static void ClearVessel(Vessel vessel)
        {
            if (vessel == null) return;
            string name = vessel.vesselName;
            vesselVals.Remove(name);
            incomplete.Remove(name);
            pending.Remove(name);
            if (pending.Count == 0) VesselDirty = false;
            try
            {
                var p = VesselFile(name);
                if (p != null && File.Exists(p)) File.Delete(p);
            }
            catch (System.Exception ex)
            {
                Debug.Log("[VLC-GAIN] per-vessel file: could not delete: " + ex.Message);
            }
        }

        /// <summary>
        /// A missing key, unparsable text or a non-finite number all return false, which LoadVals
        /// counts as an incomplete file.
        /// </summary>
        private static bool TryRead(ConfigNode n, string key, out float v)
        {
            v = 0f;
            if (!n.HasValue(key)) return false;
            return float.TryParse(n.GetValue(key),
                NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                && !float.IsNaN(v) && !float.IsInfinity(v);
        }

        /// <summary>
        /// A value that fails to parse falls back; unlike TryRead, non-finite results are not
        /// rejected here, and Ensure filters them after the call.
        /// </summary>
        private static float ReadFloat(ConfigNode n, string key, float fallback)
        {
            float v;
            return float.TryParse(n.GetValue(key),
                NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        private static string Fmt(float v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}

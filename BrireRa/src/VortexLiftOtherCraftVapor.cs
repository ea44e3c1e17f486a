/*
 * Keeps vapor sheets on up to three nearby lifting aircraft other than the active vessel. Every
 * half second Pick rebuilds the wanted list from loaded vessels, ordered by distance from the
 * camera. Each LateUpdate then destroys sheets for vessels no longer wanted, creates sheets for
 * new ones, and re-requests every wanted sheet with that vessel's sunlight fraction.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrireRa
{
    // Puts the sheet on the wake of the other aircraft flying near the player, up to
    // MaxOthers of them within MaxDistanceM of the camera. A missile's wake is its own
    // thing, so those are skipped.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class VortexLiftOtherCraftVapor : MonoBehaviour
    {
        const int MaxOthers = 3;
        const float MaxDistanceM = 2000f;

        readonly Dictionary<Vessel, RaymarchVapor> drawn = new Dictionary<Vessel, RaymarchVapor>();
        readonly List<Vessel> wanted = new List<Vessel>();
        readonly List<Vessel> gone = new List<Vessel>();
        readonly List<KeyValuePair<float, Vessel>> near = new List<KeyValuePair<float, Vessel>>();
        float nextPick;

        static readonly System.Comparison<KeyValuePair<float, Vessel>> ByDistance =
            (a, b) => a.Key.CompareTo(b.Key);

        void LateUpdate()
        {
            // When the effect is unavailable, switched off, scaled to almost nothing, or flight
            // isn't ready, all sheets are destroyed rather than left stale.
            if (!RaymarchVapor.Available || !ModSettings.VaporSheet
                || ModSettings.VaporScale <= 0.01f || !FlightGlobals.ready)
            {
                Clear();
                return;
            }
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            if (cam == null) return;

            if (Time.time >= nextPick)
            {
                // Picking runs at most twice a second, while the sheets are still requested on
                // every frame.
                nextPick = Time.time + 0.5f;
                Pick(cam.transform.position);
            }

            // Removals are gathered first because the dictionary can't be changed while it is
            // being enumerated.
            gone.Clear();
            foreach (KeyValuePair<Vessel, RaymarchVapor> kv in drawn)
            {
                if (kv.Key == null || !wanted.Contains(kv.Key)) gone.Add(kv.Key);
            }
            foreach (Vessel v in gone)
            {
                drawn[v].Destroy();
                drawn.Remove(v);
            }

            foreach (Vessel v in wanted)
            {
                if (v == null) continue;
                RaymarchVapor vapor;
                // A vessel gets its sheet the first time it is wanted, and the same sheet is
                // reused on later frames.
                if (!drawn.TryGetValue(v, out vapor)) drawn[v] = vapor = new RaymarchVapor { Primary = false };
                vapor.Request(v, Sunlight.Fraction(v), ModSettings.VaporScale,
                    Mathf.Max(ModSettings.SheetDepth, 0.1f));
            }
        }

        void Pick(Vector3 camera)
        {
            wanted.Clear();
            near.Clear();
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == null || v == FlightGlobals.ActiveVessel) continue;
                // This skips vessels that are packed, landed or splashed, slower than 30 surface
                // speed, or missiles.
                if (v.packed || v.LandedOrSplashed || v.srfSpeed < 30.0 || BDArmoryCraft.IsMissile(v)
                    || RaymarchVapor.BrokenOff(v) || v.mainBody == null) continue;
                // For example, a density of 0.05 against a sea-level density of 1.2 gives about
                // 0.04, so that vessel is skipped. The 0.0001 floor keeps the division defined
                // when a body's sea-level density is zero.
                if ((float)v.atmDensity / Mathf.Max((float)v.mainBody.atmDensityASL, 0.0001f) < 0.1f) continue;
                float d = (v.CoM - camera).magnitude;
                if (d > MaxDistanceM || !Lifts(v)) continue;
                near.Add(new KeyValuePair<float, Vessel>(d, v));
            }
            // Nearest first, so the MaxOthers cap keeps the closest vessels.
            near.Sort(ByDistance);
            for (int i = 0; i < near.Count && i < MaxOthers; i++) wanted.Add(near[i].Value);
        }

        static bool Lifts(Vessel v)
        {
            foreach (Part part in v.parts)
                if (part.Modules.Contains("ModuleLiftingSurface")) return true;
            return false;
        }

        void Clear()
        {
            foreach (RaymarchVapor vapor in drawn.Values) vapor.Destroy();
            drawn.Clear();
            wanted.Clear();
        }

        void OnDestroy()
        {
            Clear();
        }
    }
}

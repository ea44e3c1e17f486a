using UnityEngine;

namespace BrireRa
{
    // Puts the sheet on the active vessel. Its opacity is the player's setting times what the
    // coupling API asks for this vessel; requesting it every frame is also what registers the
    // vessel with the coupling API.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class VortexLiftVaporAddon : MonoBehaviour
    {
        // More log lines: every remeasure and a read-out every two seconds.
        public static bool Verbose;

        RaymarchVapor vapor;
        Vessel vessel;

        void LateUpdate()
        {
            // Switched off or unavailable: the sheet is torn down, as for other craft.
            if (!RaymarchVapor.Available || !ModSettings.VaporSheet
                || ModSettings.VaporScale <= 0.01f || !FlightGlobals.ready)
            {
                Clear();
                return;
            }
            Vessel v = FlightGlobals.ActiveVessel;
            // A missile's wake is its own thing, as for other craft.
            if (v == null || BDArmoryCraft.IsMissile(v))
            {
                Clear();
                return;
            }
            if (vapor == null) vapor = new RaymarchVapor { Primary = true };
            // A new active vessel is registered afresh; the old one no longer answers.
            if (!ReferenceEquals(v, vessel)) vapor.Clear();
            vessel = v;
            vapor.Request(v, Sunlight.Fraction(v), ModSettings.VaporScale * VortexCouplingApi.VaporScale(v),
                Mathf.Max(ModSettings.SheetDepth, 0.1f));
        }

        void Clear()
        {
            if (vapor != null) vapor.Destroy();
            vapor = null;
            vessel = null;
        }

        void OnDestroy()
        {
            Clear();
        }
    }
}

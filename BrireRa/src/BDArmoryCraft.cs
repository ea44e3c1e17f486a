using UnityEngine;

namespace BrireRa
{
    /// <summary>
    /// Tells missiles and the stores hung on wings apart by the weapon mod's module names alone,
    /// so nothing here needs that mod loaded.
    /// </summary>
    public static class BDArmoryCraft
    {
        static readonly string[] MissileModules = { "MissileLauncher", "BDModularGuidance" };
        static readonly string[] StoreModules = { "MissileLauncher", "BDModularGuidance", "MissileTurret", "BDRotaryRail", "ModuleWeapon" };
        // A store may sit this far above its wing's origin and still count as hung under it.
        const float StoreRiseM = 0.1f;

        /// <summary>
        /// A vessel with a missile module and no command part of its own: a fired missile, or a
        /// guided one whose only command part is its guidance. An aircraft carrying missiles has
        /// its own cockpit or probe core and is not one.
        /// </summary>
        public static bool IsMissile(Vessel vessel)
        {
            if (vessel == null || vessel.parts == null) return false;
            bool missile = false;
            foreach (Part p in vessel.parts)
            {
                if (p == null) continue;
                if (Has(p, MissileModules)) missile = true;
                else if (p.Modules.Contains("ModuleCommand")) return false;
            }
            return missile;
        }

        /// <summary>
        /// A weapon or rail whose mount, through any other stores, is a lifting part, and which
        /// hangs at or below that part along up.
        /// </summary>
        public static bool IsWingStore(Part part, Vector3 up)
        {
            if (part == null || !Has(part, StoreModules)) return false;
            Part host = part.parent;
            while (host != null && Has(host, StoreModules)) host = host.parent;
            if (host == null || !WingtipVortex.IsAeroSurface(host)) return false;
            return Vector3.Dot(part.transform.position - host.transform.position, up) <= StoreRiseM;
        }

        static bool Has(Part p, string[] names)
        {
            foreach (string n in names)
                if (p.Modules.Contains(n)) return true;
            return false;
        }
    }
}

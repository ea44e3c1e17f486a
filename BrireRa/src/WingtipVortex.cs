using UnityEngine;

namespace BrireRa
{
    // The tip vortices of one aircraft: from each wingtip a ribbon trails back along the flow,
    // shown while the wings pull enough g fast enough for the cores to condense. VortexLiftManager
    // makes one for each aircraft near the player and sets its target.
    public class WingtipVortex : MonoBehaviour
    {
        public Vessel target;

        const int Segments = 8;
        // The trail spans this much of the flow's travel, and never more than MaxTrailM.
        const float TrailS = 0.5f;
        const float MaxTrailM = 60f;
        // Ribbon width at the tip and at the trail's end: the core spreads as it ages.
        const float CoreM = 0.08f, SpreadM = 0.5f;
        const float MaxAlpha = 0.6f;
        static readonly string[] FarWings = { "FARWingAerodynamicModel", "FARControllableSurface" };

        // Index 0 the tip toward the root's left, 1 toward its right, as a point on the part.
        readonly Part[] tipPart = new Part[2];
        readonly Vector3[] tipLocal = new Vector3[2];
        readonly Vector3[] vertices = new Vector3[2 * 2 * (Segments + 1)];
        int partCount = -1;
        Mesh mesh;
        Material material;

        /// <summary>
        /// A stock lifting or control surface, or a FAR wing, found by module name.
        /// </summary>
        public static bool IsAeroSurface(Part part)
        {
            if (part.FindModuleImplementing<ModuleLiftingSurface>() != null) return true;
            foreach (string n in FarWings)
                if (part.Modules.Contains(n)) return true;
            return false;
        }

        void LateUpdate()
        {
            if (target == null || target.rootPart == null || !target.loaded || target.packed) return;
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            if (cam == null) return;
            // The tips are found again only when the part count changes, a wing lost included.
            if (target.parts.Count != partCount) FindTips();
            if (tipPart[0] == null || tipPart[1] == null) return;
            float strength = Strength();
            if (strength <= 0.001f) return;

            float elevation;
            float daylight = Sunlight.Fraction(target, out elevation);
            Vector3 tint = Sunlight.Tint(elevation) * daylight;
            Vector3 velocity = target.GetSrfVelocity();
            Vector3 back = -velocity.normalized;
            float length = Mathf.Min(velocity.magnitude * TrailS, MaxTrailM);
            Vector3 eye = cam.transform.position;
            for (int side = 0; side < 2; side++)
            {
                Vector3 tip = tipPart[side].transform.TransformPoint(tipLocal[side]);
                for (int i = 0; i <= Segments; i++)
                {
                    float f = (float)i / Segments;
                    Vector3 p = tip + back * (length * f);
                    // Turned to face the camera, widening with age.
                    Vector3 across = Vector3.Cross(back, eye - p).normalized * (0.5f * Mathf.Lerp(CoreM, SpreadM, f));
                    int k = 2 * (side * (Segments + 1) + i);
                    vertices[k] = p - across;
                    vertices[k + 1] = p + across;
                }
            }

            if (mesh == null)
            {
                mesh = new Mesh { name = "WingtipVortex" };
                mesh.vertices = vertices;
                mesh.triangles = Triangles();
            }
            else mesh.vertices = vertices;
            if (material == null) material = new Material(Shader.Find("KSP/Particles/Alpha Blended"));
            material.SetColor("_TintColor", new Color(tint.x, tint.y, tint.z, MaxAlpha * strength));
            Graphics.DrawMesh(mesh, Matrix4x4.identity, material, target.rootPart.gameObject.layer, cam);
        }

        // The outermost outline point of the lifting parts on each side of the root.
        void FindTips()
        {
            partCount = target.parts.Count;
            tipPart[0] = tipPart[1] = null;
            Transform root = target.rootPart.transform;
            Vector3 span = root.right;
            float least = float.MaxValue, most = float.MinValue;
            foreach (Part p in target.parts)
            {
                if (p == null || !IsAeroSurface(p)) continue;
                AeroState.Box box = AeroState.GetBox(p);
                if (box == null || box.planform == null || box.planform.hull == null) continue;
                PlaneFrame frame = box.Frame();
                foreach (Vector2 h in box.planform.hull)
                {
                    Vector3 w = frame.ToWorld(h);
                    float s = Vector3.Dot(w - root.position, span);
                    if (s < least) { least = s; tipPart[0] = p; tipLocal[0] = p.transform.InverseTransformPoint(w); }
                    if (s > most) { most = s; tipPart[1] = p; tipLocal[1] = p.transform.InverseTransformPoint(w); }
                }
            }
        }

        // The lift load, from the vessel's acceleration with gravity taken out and the part along
        // the flow dropped, gated on load and faded in with speed.
        float Strength()
        {
            double speed = target.srfSpeed;
            if (target.atmDensity <= 0 || speed < 1) return 0f;
            Vector3 g = FlightGlobals.getGeeForceAtPosition(target.CoM);
            Vector3 a = (Vector3)target.acceleration - g;
            Vector3 flow = target.GetSrfVelocity().normalized;
            Vector3 lift = a - flow * Vector3.Dot(a, flow);
            float load = lift.magnitude / Mathf.Max(g.magnitude, 0.01f);
            return (float)(KspBaseline.LoadGate(load) * KspBaseline.Fade(speed));
        }

        static int[] Triangles()
        {
            var t = new int[2 * Segments * 6];
            int n = 0;
            for (int side = 0; side < 2; side++)
                for (int i = 0; i < Segments; i++)
                {
                    int k = 2 * (side * (Segments + 1) + i);
                    t[n++] = k; t[n++] = k + 2; t[n++] = k + 1;
                    t[n++] = k + 1; t[n++] = k + 2; t[n++] = k + 3;
                }
            return t;
        }

        void OnDestroy()
        {
            if (mesh != null) Destroy(mesh);
            if (material != null) Destroy(material);
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace BrireRa
{
    /// <summary>
    /// Reads the craft's geometry for shaping the vortices: a cached collection of the
    /// vessel's readable meshes, a snapshot of them in their current world placement, and
    /// an uncached enumeration of every surface in world space.
    /// </summary>
    static class CraftMeshes
    {
        /// <summary>
        /// Either Skin is set and Local and Triangles stay null, or Local and Triangles hold the
        /// mesh data and Skin is null.
        /// </summary>
        public class Cached
        {
            public Renderer Renderer;
            public Part Owner;
            public Vector3[] Local;
            public int[] Triangles;
            public SkinnedMeshRenderer Skin;
        }

        /// <summary>
        /// Gathers every readable mesh on the craft, once. A mesh does not change between
        /// frames; the craft's placement does, and placement is applied later as a matrix.
        /// Skinned meshes are only remembered here and baked when a snapshot is taken.
        /// </summary>
        public static List<Cached> Collect(Vessel vessel)
        {
            var cache = new List<Cached>();

            foreach (var part in vessel.parts)
            {
                foreach (var renderer in part.GetComponentsInChildren<Renderer>(false))
                {
                    // The renderers of child parts are returned here too, so only this part's own
                    // renderers are kept.
                    if (renderer.GetComponentInParent<Part>() != part) { continue; }

                    if (renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null && renderer.sharedMaterial.shader.name.StartsWith("Waterfall")) { continue; } // engine plumes

                    var skin = renderer as SkinnedMeshRenderer;
                    var filter = renderer.GetComponent<MeshFilter>();
                    // Only a skinned renderer or a MeshRenderer with a MeshFilter yields a mesh.
                    // Every other renderer kind gets null and is skipped.
                    Mesh mesh = skin != null ? skin.sharedMesh : renderer is MeshRenderer && filter != null ? filter.sharedMesh : null;

                    // Only static meshes must be readable, because a skinned one is read through
                    // the mesh that BakeMesh writes.
                    if (mesh == null || skin == null && !mesh.isReadable) { continue; }

                    cache.Add(skin != null
                        ? new Cached { Renderer = renderer, Owner = part, Skin = skin }
                        : new Cached { Renderer = renderer, Owner = part, Local = mesh.vertices, Triangles = mesh.triangles });
                }
            }

            return cache;
        }

        /// <summary>
        /// The cached meshes with their current placement. Entries whose renderer or part is
        /// gone, whose renderer is disabled, or whose part is a wing store are skipped.
        /// </summary>
        public static List<Raw> Snapshot(List<Cached> cache, Vector3 up)
        {
            var snap = new List<Raw>(cache.Count);

            foreach (var c in cache)
            {
                // Unity's overloaded null check also catches destroyed renderers and parts. Wing
                // stores are judged against the current up vector, so this test runs on every
                // snapshot.
                if (c.Renderer == null || c.Owner == null || !c.Renderer.enabled || BDArmoryCraft.IsWingStore(c.Owner, up)) { continue; }

                if (c.Skin == null)
                {
                    // Local is the cached array itself, so readers must leave it unchanged. The
                    // matrix is taken now, so it reflects this frame's placement.
                    snap.Add(new Raw { Local = c.Local, Triangles = c.Triangles, ToWorld = c.Renderer.transform.localToWorldMatrix });
                    continue;
                }

                // A skinned mesh is baked once here and its positions are moved into world
                // space, so the readers get plain mesh data for it as well.
                var baked = new Mesh();

                try
                {
                    c.Skin.BakeMesh(baked);

                    var positions = baked.vertices;
                    var transform = c.Renderer.transform;
                    for (int j = 0; j < positions.Length; j++)
                    {
                        // Baked positions already carry the renderer's scale, so TransformPoint
                        // would scale them twice.
                        positions[j] = transform.position + transform.rotation * positions[j];
                    }

                    // Identity, since the positions are already in world space.
                    snap.Add(new Raw { Local = positions, Triangles = baked.triangles, ToWorld = Matrix4x4.identity });
                }
                finally
                {
                    // The position and triangle arrays were taken out before this point, so the
                    // snapshot keeps its data. The finally block also frees the mesh when BakeMesh
                    // throws.
                    UnityEngine.Object.Destroy(baked);
                }
            }

            return snap;
        }

        public struct Raw
        {
            public Vector3[] Local;
            public int[] Triangles;
            public Matrix4x4 ToWorld;
        }

        /// <summary>
        /// Every readable surface part of the vessel, positioned in WORLD space.
        ///
        /// Resolved every call, so skinned meshes are rebaked each time. It uses the same
        /// skips as the cached path: wing stores, disabled renderers, engine plumes, and
        /// renderers that belong to a different part.
        /// </summary>
        public static IEnumerable<Surface> Read(Vessel vessel, Vector3 up)
        {
            foreach (var part in vessel.parts)
            {
                if (BDArmoryCraft.IsWingStore(part, up)) { continue; }

                foreach (var surface in ReadPart(part)) { yield return surface; }
            }
        }

        /// <summary>
        /// One part's own readable surfaces in world space, with Read's skips other than wing
        /// stores.
        /// </summary>
        public static IEnumerable<Surface> ReadPart(Part part)
        {
            foreach (var renderer in part.GetComponentsInChildren<Renderer>(false))
            {
                if (!renderer.enabled) { continue; }

                // GetComponentsInChildren also returns renderers of child parts. Only the
                // renderers this part owns are accepted, so nothing is counted twice.
                if (renderer.GetComponentInParent<Part>() != part) { continue; }

                if (renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null && renderer.sharedMaterial.shader.name.StartsWith("Waterfall")) { continue; } // engine plumes

                var skin = renderer as SkinnedMeshRenderer;
                var filter = renderer.GetComponent<MeshFilter>();
                Mesh mesh = skin != null ? skin.sharedMesh : renderer is MeshRenderer && filter != null ? filter.sharedMesh : null;

                if (mesh == null || skin == null && !mesh.isReadable) { continue; }

                // A skinned mesh is read through BakeMesh() into a temporary mesh.
                Mesh baked = null;
                Vector3[] vertices;
                int[] triangles;

                // The yield stays outside this try, so the temporary mesh is destroyed before
                // each surface is handed out.
                try
                {
                    if (skin != null)
                    {
                        baked = new Mesh();
                        skin.BakeMesh(baked);
                        mesh = baked;
                    }

                    // Mesh.vertices returns a copy, so the in-place transform below leaves the
                    // shared mesh untouched.
                    vertices = mesh.vertices;
                    triangles = mesh.triangles;

                    // Baked vertices already carry the renderer's scale, so only rotation
                    // and position are applied to them.
                    for (int i = 0; i < vertices.Length; i++)
                    {
                        vertices[i] = skin != null
                            ? renderer.transform.position + renderer.transform.rotation * vertices[i]
                            : renderer.transform.TransformPoint(vertices[i]);
                    }
                }
                finally
                {
                    if (baked != null) { UnityEngine.Object.Destroy(baked); }
                }

                yield return new Surface { Vertices = vertices, Triangles = triangles, Owner = part, Name = renderer.name };
            }
        }

        public struct Surface
        {
            public Vector3[] Vertices;
            public int[] Triangles;
            public Part Owner;
            public string Name;
        }
    }
}

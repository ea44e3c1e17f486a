// Stand-in for Unity's object model (Object, GameObject, Component, Transform, MonoBehaviour) and
// its rendering calls (Mesh, renderers, Shader, Material, AssetBundle, Camera, Graphics, Texture2D),
// which only record what they were given. The frame loop that drives the behaviours is Host.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static void Destroy(Object o)
        {
            if (o == null) return;
            // A GameObject is marked destroyed at once, so it equals null straight after the call,
            // while Unity waits until the end of the frame; the objects under its transform are
            // not destroyed, though Unity would destroy them too.
            if (o is GameObject go) { foreach (var c in go.components.ToArray()) Destroy(c); go.destroyed = true; return; }
            KspHost.Host.DestroyNow(o);
        }

        /// <summary>
        /// A shallow copy: a cloned GameObject shares the original's components list and Transform,
        /// where Unity copies the whole hierarchy with new components.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.MemberwiseClone();

        public static Object[] FindObjectsOfType(Type type) =>
            KspHost.Host.Behaviours.Where(b => !b.destroyed && type.IsInstanceOfType(b)).Cast<Object>().ToArray();

        // Unity's null check: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        void Attach(Component c) { c.gameObject = this; c.name = name; components.Add(c); }

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            if (c is MonoBehaviour b) KspHost.Host.Register(b);
            return c;
        }

        public T GetComponent<T>() where T : class => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();

        public Component[] GetComponentsInChildren(Type type) => transform.GetComponentsInChildren(type);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class =>
            Descendants().SelectMany(g => g.components.Where(c => !c.destroyed).OfType<T>()).ToArray();

        public Component[] GetComponentsInChildren(Type type) =>
            Descendants().SelectMany(g => g.components.Where(c => !c.destroyed && type.IsInstanceOfType(c))).ToArray();

        IEnumerable<GameObject> Descendants()
        {
            yield return gameObject;
            foreach (var child in transform.children.ToArray())
                foreach (var g in child.Descendants()) yield return g;
        }
    }

    public class Transform : Component
    {
        Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get { return parentT; }
            // Only the parent links change; localPosition, localRotation and localScale are kept,
            // so the world placement shifts, whereas assigning parent in Unity keeps the world
            // placement.
            set { parentT?.children.Remove(this); parentT = value; value?.children.Add(this); }
        }
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Quaternion rotation
        {
            get { return parentT == null ? localRotation : parentT.rotation * localRotation; }
            set { localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        }
        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.TransformPoint(localPosition); }
            set { localPosition = parentT == null ? value : parentT.InverseTransformPoint(value); }
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var l = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(l.x / s.x, l.y / s.y, l.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class Rigidbody : Component { }

    public class Mesh : Object
    {
        Vector3[] vertexData = new Vector3[0];
        int[] triangleData = new int[0];
        // As in Unity, reading either gives a copy, so changing it leaves the mesh as it is.
        public Vector3[] vertices { get { return (Vector3[])vertexData.Clone(); } set { vertexData = (Vector3[])value.Clone(); } }
        public int[] triangles { get { return (int[])triangleData.Clone(); } set { triangleData = (int[])value.Clone(); } }
        public bool isReadable = true;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        /// <summary>Writes the mesh as posed, with the renderer's scale and without its placement.</summary>
        public void BakeMesh(Mesh into)
        {
            var s = transform.lossyScale;
            into.vertices = sharedMesh.vertices.Select(v => Vector3.Scale(s, v)).ToArray();
            into.triangles = sharedMesh.triangles;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Every shader reports itself supported, and Find never returns null, even for a name the
        /// game lacks; Unity gives null there.
        /// </summary>
        public bool isSupported = true;
        /// <summary>The game's own shader of that name; the stand-in makes one that only carries the name.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    /// <summary>Reads a placeholder bundle: a text file naming the shaders it holds, one per line.</summary>
    public class AssetBundle : Object
    {
        readonly string[] names;
        AssetBundle(string[] names) { this.names = names; }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            return new AssetBundle(File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray());
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            if (typeof(T) != typeof(Shader)) return new T[0];
            return names.Select(n => (T)(Object)new Shader { name = n }).ToArray();
        }

        /// <summary>
        /// Does nothing; Unity frees the bundle here.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { }
    }

    public class Material : Object
    {
        public Shader shader;
        /// <summary>Every value the plug-in handed to the material, by property name.</summary>
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : "none"; }
        public void SetFloat(string property, float value) { Values[property] = value; }
        public void SetVector(string property, Vector4 value) { Values[property] = value; }
        public void SetColor(string property, Color value) { Values[property] = value; }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0f);
    }

    /// <summary>Records each draw call instead of rendering it.</summary>
    public static class Graphics
    {
        public struct Draw { public Mesh Mesh; public Material Material; }
        public static readonly List<Draw> Drawn = new List<Draw>();
        /// <summary>
        /// The matrix, layer and camera are dropped; only the mesh and material are recorded.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera)
        {
            Drawn.Add(new Draw { Mesh = mesh, Material = material });
        }
    }

    public class Texture : Object { }

    public enum TextureFormat { ARGB32 }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        /// <summary>
        /// SetPixels and Apply keep nothing, so the texture never holds pixel data.
        /// </summary>
        public void SetPixels(Color[] colors) { }
        public void Apply() { }
    }

    [Flags] public enum DepthTextureMode { None = 0, Depth = 1 }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        /// <summary>
        /// Filters out only null entries, not disabled cameras; Unity lists only enabled ones.
        /// </summary>
        public static Camera[] allCameras => KspHost.Host.Cameras.Where(c => c != null).ToArray();
        public DepthTextureMode depthTextureMode;
        public float nearClipPlane = 0.3f, farClipPlane = 750000f, depth;
        public int cullingMask = -1;
    }

    public enum RuntimePlatform { WindowsPlayer, OSXPlayer, LinuxPlayer }

    public static class Application
    {
        public static RuntimePlatform platform =>
            System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux) ? RuntimePlatform.LinuxPlayer
            : System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX) ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.WindowsPlayer;
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceType => "Null (stand-in)";
    }

    public enum ColorSpace { Gamma, Linear }

    public static class QualitySettings
    {
        /// <summary>
        /// Fixed at Linear, whatever the settings.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public static class Debug
    {
        public static void Log(object message) => KspHost.Host.Log(message == null ? "Null" : message.ToString());
    }

    public static class Time
    {
        public static float time, unscaledTime, deltaTime = 0.02f, fixedDeltaTime = 0.02f;
        public static int frameCount;
    }
}

// Stand-in for Unity's engine (UnityEngine), which cannot be had here: only
// what FeastPortions and its host call, done in plain C#. Objects live in
// memory; Awake and OnDestroy are sent through reflection as Unity does;
// textures hold real pixels; the only collider is the ground, the plane y = 0.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unity's object lifetime, component lookup, message sending and a few maths, texture and
    /// physics types, all kept in plain lists and fields; unlike Unity, destruction takes effect at
    /// once and clones are shallow.
    /// </summary>
    public class Object
    {
        private static readonly List<GameObject> s_live = new List<GameObject>();
        internal bool m_destroyed;

        public string name { get; set; }

        protected Object()
        {
            if (this is GameObject) s_live.Add((GameObject)this);
        }

        // Unity's null: a destroyed object is equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_destroyed;
            bool bNull = (object)b == null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return base.Equals(other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject clone = Clone(original, null);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            clone.Wake();
            return clone;
        }

        /// <summary>
        /// worldPositionStays is ignored. The clone keeps the original's world position and
        /// rotation whatever the parent, while Unity, given false, places it relative to the
        /// parent.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            GameObject clone = Clone(original, parent);
            clone.Wake();
            return clone;
        }

        // The clone keeps the original's own active flag and copies each component.
        private static GameObject Clone(GameObject original, Transform parent)
        {
            GameObject clone = new GameObject(original.name + "(Clone)");
            clone.m_active = original.m_active;
            clone.transform.position = original.transform.position;
            clone.transform.rotation = original.transform.rotation;
            clone.transform.parent = parent;
            // Only the original's own components are copied, each by MemberwiseClone unless its
            // Copy does more, so reference fields such as lists and arrays stay shared and child
            // objects are not cloned. Unity's Instantiate copies the whole hierarchy and gives
            // serialized fields their own copies.
            foreach (Component c in original.m_components)
            {
                if (c is Transform) continue;
                Component copy = c.Copy();
                copy.gameObject = clone;
                copy.m_awake = false;
                clone.m_components.Add(copy);
            }
            return clone;
        }

        // One scene only: nothing is unloaded.
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Destruction takes effect at once here, including OnDestroy and the equality with null.
        /// Unity delays the actual destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.m_destroyed = true;
            GameObject go = obj as GameObject;
            if ((object)go != null)
            {
                s_live.Remove(go);
                foreach (Transform child in go.transform.m_children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.m_components) Destroy(c);
            }
            Component comp = obj as Component;
            if ((object)comp != null && comp.m_awake) comp.Send("OnDestroy");
        }

        /// <summary>
        /// Gives at most one T per GameObject, the first found. Unity's FindObjectsOfType lists
        /// every active one, several on one object included.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Component
        {
            List<T> found = new List<T>();
            foreach (GameObject go in s_live)
            {
                T c = go.GetComponent<T>();
                if (c != null && go.activeInHierarchy) found.Add(c);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            m_components.Add(transform);
        }

        public Transform transform { get; private set; }

        public bool activeInHierarchy
        {
            get { return m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            m_active = value;
            Wake();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            m_components.Add(c);
            Wake();
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in m_components)
                if (c is T) return (T)c;
            return null;
        }

        // Awake runs once, when the object is or becomes active in the hierarchy.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_components.ToArray())
                if (!c.m_awake)
                {
                    c.m_awake = true;
                    c.Send("Awake");
                }
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.Wake();
        }
    }

    public class Component : Object
    {
        internal bool m_awake;

        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }

        // Calls the named method on every component of this object.
        public void SendMessage(string methodName, object value)
        {
            // A component without the method is skipped silently here. Unity's SendMessage by
            // default logs an error when no component has a receiver.
            foreach (Component c in gameObject.m_components.ToArray()) c.Send(methodName, value);
        }

        internal void Send(string message, params object[] args)
        {
            MethodInfo m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(this, args);
        }

        // Instantiate's copy; a component with data of its own copies that too.
        internal virtual Component Copy() { return (Component)MemberwiseClone(); }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        private Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; }
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public Transform parent
        {
            get { return m_parent; }
            set
            {
                if (m_parent != null) m_parent.m_children.Remove(this);
                m_parent = value;
                if (value != null) value.m_children.Add(this);
            }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public static readonly Vector3 up = new Vector3(0f, 1f, 0f);
        public static readonly Vector3 down = new Vector3(0f, -1f, 0f);
        public static readonly Vector3 forward = new Vector3(0f, 0f, 1f);
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    // Turns about the vertical axis only, all a piece set on the ground needs.
    public struct Quaternion
    {
        public static readonly Quaternion identity = new Quaternion();
        private float m_yaw;

        public static Quaternion Euler(float x, float y, float z)
        {
            Quaternion q = new Quaternion();
            q.m_yaw = y;
            return q;
        }

        public Vector3 eulerAngles { get { return new Vector3(0f, (m_yaw % 360f + 360f) % 360f, 0f); } }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            double yaw = q.m_yaw * Math.PI / 180.0;
            float c = (float)Math.Cos(yaw), s = (float)Math.Sin(yaw);
            return new Vector3(v.x * c + v.z * s, v.y, v.z * c - v.x * s);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public float grayscale { get { return 0.299f * r + 0.587f * g + 0.114f * b; } }
    }

    public static class Mathf
    {
        public const float Rad2Deg = (float)(180.0 / Math.PI);
        public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Clamp(int value, int min, int max) { return Math.Min(Math.Max(value, min), max); }
    }

    // The game loop's clock: the host moves it on as frames pass.
    public static class Time
    {
        /// <summary>
        /// Writable here, while Unity's Time.time is read-only and set by the engine each frame.
        /// </summary>
        public static float time;
    }

    public static class Debug
    {
        public static void LogWarning(object message) { Console.WriteLine("[Warning: Unity] " + message); }
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public struct LayerMask
    {
        private static readonly string[] s_layers = { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle" };

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layer in layerNames)
            {
                int i = Array.IndexOf(s_layers, layer);
                if (i >= 0) mask |= 1 << i;
            }
            return mask;
        }
    }

    public static class Physics
    {
        // The ground, on the terrain layer, is the plane y = 0; the direction is taken as normalised.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit();
            if ((layerMask & LayerMask.GetMask("terrain")) == 0 || direction.y >= 0f || origin.y < 0f) return false;
            float distance = origin.y / -direction.y;
            if (distance > maxDistance) return false;
            hitInfo.point = origin + direction * distance;
            return true;
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { sRGB = 2 }

    public class Texture : Object
    {
        internal readonly Color[] m_pixels;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public int width { get; private set; }
        public int height { get; private set; }
    }

    // Pixels are rows from the bottom up, as Unity keeps them.
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }

        public Color[] GetPixels() { return (Color[])m_pixels.Clone(); }
        public void SetPixels(Color[] colors) { Array.Copy(colors, m_pixels, m_pixels.Length); }

        // A block of the active render texture, copied in at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            for (int row = 0; row < (int)source.height; row++)
                for (int col = 0; col < (int)source.width; col++)
                    m_pixels[(destY + row) * width + destX + col] =
                        rt.m_pixels[((int)source.y + row) * rt.width + (int)source.x + col];
        }

        // Uploads to the graphics card in Unity; there is none here.
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        private RenderTexture(int width, int height) : base(width, height) { }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer,
            RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height);
        }

        // Nothing is pooled here: the texture is simply let go.
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies pixels one for one without scaling, so the source needs at least as many as the
        /// destination. Unity's Blit draws the source stretched over the whole destination.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            Array.Copy(source.m_pixels, dest.m_pixels, dest.m_pixels.Length);
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            Sprite sprite = new Sprite();
            sprite.texture = texture;
            sprite.textureRect = rect;
            sprite.pixelsPerUnit = pixelsPerUnit;
            sprite.name = texture.name;
            return sprite;
        }
    }
}

// Stand-in for the Unity engine (UnityEngine): objects, the scene tree, maths types, textures and
// the key state. Only what the mod, the host example and the tests call; the host sets the keys for
// each frame, and nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b)
            => ReferenceEquals(a, b) || (a is null ? b.destroyed : b is null && a.destroyed);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        // A deep copy of the object, its components and children; references inside the copied
        // tree point at the copies.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            GameObject copy = Copy(original, copies);
            // Each copy is a MemberwiseClone, so every field, private ones too, is copied, and
            // lists, arrays and other non-Object references besides the component and child lists
            // stay shared with the original; Unity copies only serialized fields and runs Awake on
            // the new active objects, which never happens here.
            foreach (Object made in copies.Values)
            {
                for (Type type = made.GetType(); type != typeof(Object); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(made) is Object target &&
                            copies.TryGetValue(target, out Object mapped))
                            field.SetValue(made, mapped);
                    }
                }
            }
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            return copy;
        }

        private static GameObject Copy(GameObject original, Dictionary<Object, Object> copies)
        {
            GameObject copy = (GameObject)original.MemberwiseClone();
            copies[original] = copy;
            copy.components = new List<Component>();
            foreach (Component component in original.components)
            {
                Component made = (Component)component.MemberwiseClone();
                copies[component] = made;
                made.gameObject = copy;
                copy.components.Add(made);
            }
            copy.transform.children = new List<Transform>();
            foreach (Transform child in original.transform.children)
            {
                Transform childCopy = Copy(child.gameObject, copies).transform;
                childCopy.parent = copy.transform;
                copy.transform.children.Add(childCopy);
            }
            return copy;
        }

        // Takes effect at once, running OnDestroy on each behaviour.
        public static void Destroy(Object target)
        {
            // Unity holds the actual destruction until after the current Update loop and only logs
            // an error for a Transform, which this stub skips without a word.
            if (target is GameObject go)
            {
                go.transform.SetParent(null, false);
                Kill(go);
            }
            else if (target is Component component && !(component is Transform))
            {
                component.gameObject.components.Remove(component);
                component.destroyed = true;
                component.Send("OnDestroy");
            }
        }

        private static void Kill(GameObject go)
        {
            go.destroyed = true;
            foreach (Component component in go.components)
            {
                component.destroyed = true;
                component.Send("OnDestroy");
            }
            foreach (Transform child in go.transform.children) Kill(child.gameObject);
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        private string objectName;

        public GameObject(string name, params Type[] components)
        {
            objectName = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public override string name { get => objectName; set => objectName = value; }

        public Transform transform => (Transform)components[0];

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        private Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        // Runs the component's Awake, as Unity does.
        public Component AddComponent(Type type)
        {
            // Awake runs even on an inactive object, and OnEnable and Start never run, while Unity
            // calls Awake only once the object is active.
            Component component = Attach((Component)Activator.CreateInstance(type, true));
            component.Send("Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeSelf) return new T[0];
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        /// <summary>
        /// Only the flag changes; Unity also sends OnEnable or OnDisable to the behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void Send(string message)
            => GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; internal set; }

        /// <summary>
        /// Only local positions are added; the parents' rotation and scale, which Unity applies,
        /// are left out.
        /// </summary>
        public Vector3 position => parent == null ? localPosition : parent.position + localPosition;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // worldPositionStays is ignored and localPosition always kept, which Unity does only
            // for false.
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// Only direct children, by exact name, while Unity's Find also follows a slash-separated
        /// path.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(child => child.name == childName);

        // True for the transform itself too.
        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t == ancestor) return true;
            return false;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal) sizeDelta.x = size;
            else sizeDelta.y = size;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);

        public static Vector2 operator *(Vector2 v, float f) => new Vector2(v.x * f, v.y * f);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", x, y, z);
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Vector2i
    {
        public int x, y;

        public Vector2i(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1, 1, 1);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextureFormat { RGBA32 }

    public enum FilterMode { Point, Bilinear }

    public enum SpriteMeshType { FullRect, Tight }

    // Keeps its pixels, row by row from the bottom.
    public class Texture2D : Object
    {
        private Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => pixels = new Color32[width * height];

        public FilterMode filterMode { get; set; }

        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();

        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Vector4 border { get; private set; }

        /// <summary>
        /// The rect, pivot and pixels per unit are dropped, which Unity's sprite keeps.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border)
            => new Sprite { texture = texture, border = border };
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, Mouse0, Mouse1, Mouse2
    }

    // The key state of one frame, set by the host.
    public static class Input
    {
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key) || Down.Contains(key);

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }
}

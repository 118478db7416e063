// Stand-in for the Unity engine core, written for this project. It does real work, but has only the members the plugin uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        /// <summary>
        /// Compares exactly, component by component. Unity's Vector3 == counts vectors as equal
        /// when they differ by a tiny distance, so values Unity calls equal can differ here.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            var u = new Vector3(rotation.x, rotation.y, rotation.z);
            var t = Cross(u, point) * 2;
            return point + t * rotation.w + Cross(u, t);
        }

        static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color white => new Color(1, 1, 1);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    // Empty: it exists only because the plugin's code aliases it.
    public static class Debug
    {
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public class Object
    {
        internal bool destroyed;
        string _name;
        public virtual string name { get => _name; set => _name = value; }

        static bool Alive(Object o) => o is object && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // Only GameObjects can be copied here. Unity also accepts a Component and returns the
            // matching component on the new copy.
            if (!(original is GameObject source)) throw new NotSupportedException("Only GameObjects can be instantiated here.");
            var map = new Dictionary<Object, Object>();
            // Components are attached to the copy without calling Awake, whereas Unity runs Awake
            // on an active clone's scripts during Instantiate.
            var copy = source.Copy(map);
            // Like Unity, references between objects inside the copied hierarchy point at the copies.
            foreach (var item in map.Values)
                for (var type = item.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(item) is Object old && map.TryGetValue(old, out var now))
                            field.SetValue(item, now);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            if (worldPositionStays) copy.transform.position = source.transform.position;
            return copy as T;
        }

        public static void Destroy(Object obj)
        {
            if (obj is object) Engine.pending.Add(obj);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        GameObject() { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type, true));
            // Awake runs at once even when the GameObject is inactive. Unity waits until the
            // object first becomes active.
            Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive, true);
            return found.Count > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive, false);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive, bool first)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in components)
            {
                if (!(c is T t)) continue;
                found.Add(t);
                if (first) return;
            }
            foreach (var child in transform.children)
            {
                child.gameObject.Collect(found, includeInactive, first);
                if (first && found.Count > 0) return;
            }
        }

        Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour m) Engine.live.Add(m);
            return c;
        }

        internal GameObject Copy(Dictionary<Object, Object> map)
        {
            var copy = new GameObject { name = name, activeSelf = activeSelf };
            map[this] = copy;
            foreach (var c in components) map[c] = copy.Attach(c.Clone());
            copy.transform = (Transform)copy.components[components.IndexOf(transform)];
            foreach (var child in transform.children) child.gameObject.Copy(map).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        protected internal virtual Component Clone() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public virtual Vector3 localPosition { get; set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            // Positions are plain sums of local offsets up the parent chain. Rotation and scale,
            // which Unity applies, are not modelled, and TransformVector and InverseTransformPoint
            // below ignore them too.
            get => (parent is null ? Vector3.zero : parent.position) + localPosition;
            set => localPosition += value - position;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var world = worldPositionStays ? position : default;
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if ((t = t.children.Find(c => c.name == part)) is null) return null;
            return t;
        }

        public void SetAsLastSibling()
        {
            if (parent is null) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }

        public Vector3 TransformVector(Vector3 v) => v;
        public Vector3 InverseTransformPoint(Vector3 p) => p - position;

        protected internal override Component Clone()
        {
            var t = (Transform)base.Clone();
            t.children = new List<Transform>();
            t.parent = null;
            return t;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100, 100), pivot = new Vector2(0.5f, 0.5f);
        float z;

        static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        Rect ParentRect => parent is RectTransform r ? r.rect : default;

        public Vector2 offsetMin
        {
            get => anchoredPosition - Mul(sizeDelta, pivot);
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Mul(sizeDelta, pivot); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Mul(sizeDelta, Vector2.one - pivot);
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Mul(sizeDelta, pivot); }
        }

        public Rect rect
        {
            get
            {
                var p = ParentRect;
                float w = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        Vector2 AnchorPoint
        {
            get
            {
                var p = ParentRect;
                var a = anchorMin + Mul(anchorMax - anchorMin, pivot);
                return new Vector2(p.x + p.width * a.x, p.y + p.height * a.y);
            }
        }

        public override Vector3 localPosition
        {
            get { var a = AnchorPoint + anchoredPosition; return new Vector3(a.x, a.y, z); }
            set { anchoredPosition = new Vector2(value.x, value.y) - AnchorPoint; z = value.z; }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var p = ParentRect;
            if (axis == Axis.Horizontal) sizeDelta.x = size - p.width * (anchorMax.x - anchorMin.x);
            else sizeDelta.y = size - p.height * (anchorMax.y - anchorMin.y);
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            var o = position;
            corners[0] = o + new Vector3(r.x, r.y, 0);
            corners[1] = o + new Vector3(r.x, r.y + r.height, 0);
            corners[2] = o + new Vector3(r.x + r.width, r.y + r.height, 0);
            corners[3] = o + new Vector3(r.x + r.width, r.y, 0);
        }
    }

    // Unity runs its own player loop; here a host drives frames by calling RunFrame.
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal static readonly List<Object> pending = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            // Each frame runs only Update and then LateUpdate on active, enabled behaviours.
            // Unity's Start, OnEnable, FixedUpdate and coroutines never run here.
            Each("Update");
            Each("LateUpdate");
            while (pending.Count > 0)
            {
                var batch = pending.ToArray();
                pending.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        static void Each(string method)
        {
            foreach (var m in live.ToArray())
                if (!m.destroyed && m.enabled && m.gameObject.activeInHierarchy) Call(m, method);
        }

        internal static void Call(object target, string method)
        {
            var type = target.GetType();
            if (!methods.TryGetValue((type, method), out var info))
            {
                for (var t = type; t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, method)] = info;
            }
            // An exception from a script's method is rethrown to the caller of RunFrame or
            // AddComponent, which stops the rest of the frame. Unity logs such an exception and
            // carries on with the other scripts.
            try { info?.Invoke(target, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                g.transform.SetParent(null, false);
                Bury(g);
            }
            else if (o is Component c && !(c is Transform))
            {
                c.gameObject.components.Remove(c);
                End(c);
            }
        }

        static void Bury(GameObject g)
        {
            foreach (var c in g.components.ToArray()) End(c);
            g.destroyed = true;
            foreach (var child in g.transform.children.ToArray()) Bury(child.gameObject);
        }

        static void End(Component c)
        {
            if (c is MonoBehaviour m)
            {
                live.Remove(m);
                Call(m, "OnDestroy");
            }
            c.destroyed = true;
        }
    }
}

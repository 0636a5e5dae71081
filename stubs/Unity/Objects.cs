// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, RectTransform): a plain tree of GameObjects with components, deep-copy Instantiate,
// Destroy at the end of the frame and Unity's "a destroyed object equals null". No rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StandIns;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        private string _name = "";
        internal bool _destroyed;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override bool WasCollected => _destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && _destroyed;
        public override int GetHashCode() => _id;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only a GameObject or a component can be copied in this stub: any other Object, such
            // as a Sprite, fails this cast, whereas Unity can instantiate any Object.
            GameObject source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CopyTree(map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map) if (pair.Value is Component comp && !(comp is Transform)) Copier.Remap(comp, map);
            copy.transform.SetParent(parent, false);
            if (copy.activeInHierarchy) Engine.Wake(copy);
            return (T)map[original];
        }

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null) Engine.DestroyLater(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject._components.Remove(c);
            obj._destroyed = true;
        }

        /// <summary>Keeps a root object alive when another scene loads.</summary>
        public static void DontDestroyOnLoad(Object obj)
        {
            // Any GameObject is flagged here, root or not, whereas Unity only honours this call
            // for root objects and components on them.
            GameObject go = obj is Component c ? c.gameObject : obj as GameObject;
            if (go != null) go._persistent = true;
        }

        /// <summary>
        /// Only components are searched, so asking for GameObject gives an empty array in this
        /// stub, while Unity returns the scene's GameObjects.
        /// </summary>
        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            new Il2CppReferenceArray<T>(Engine.Objects()
                .Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g._components.OfType<T>()).ToArray());

        /// <summary>A fresh identity for a copy made with MemberwiseClone.</summary>
        internal void Renew()
        {
            _id = ++_nextId;
            _destroyed = false;
            Repoint();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal Transform _transform;
        internal bool _persistent;
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, new Transform()) { }

        private GameObject(string name, Transform transform)
        {
            this.name = name;
            Attach(transform);
            _transform = transform;
            Engine.Register(this);
        }

        public Transform transform => _transform;
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (_transform.parent is null || _transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            if (activeInHierarchy) Engine.Wake(this);
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component
        {
            if (typeof(Transform).IsAssignableFrom(typeof(T)))
            {
                // Becoming a RectTransform swaps the transform and keeps its place in the tree.
                if (_transform is T existing) return existing;
                var t = (Transform)Activator.CreateInstance(typeof(T), true);
                _transform.HandOver(t);
                _components[_components.IndexOf(_transform)] = t;
                t._go = this;
                _transform = t;
                return (T)(Component)t;
            }
            var c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            if (activeInHierarchy) Engine.Wake(this);
            return c;
        }

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        private static void Collect<T>(GameObject g, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            found.AddRange(g._components.OfType<T>());
            foreach (var child in g._transform._children.ToList()) Collect(child.gameObject, includeInactive, found);
        }

        private void Attach(Component c)
        {
            c._go = this;
            _components.Add(c);
        }

        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var t = (Transform)Copier.Shallow(_transform);
            t._children = new List<Transform>();
            t._parent = null;
            var copy = new GameObject(name, t) { layer = layer, _active = _active };
            map[this] = copy;
            map[_transform] = t;
            foreach (var c in _components)
            {
                if (c is Transform) continue;
                var cc = (Component)Copier.Shallow(c);
                cc._awake = cc._started = false;
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (var child in _transform._children.ToList())
                child.gameObject.CopyTree(map).transform.SetParent(t, false);
            return copy;
        }

        internal void DestroyTree()
        {
            _transform.SetParent(null, false);
            foreach (var g in Engine.Below(this).ToList())
            {
                foreach (var c in g._components) c._destroyed = true;
                g._destroyed = true;
                Engine.Unregister(g);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject _go;
        internal bool _awake, _started;

        public GameObject gameObject => _go;
        public Transform transform => _go?._transform;
        public override string name { get => _go?.name ?? ""; set { if (_go != null) _go.name = value; } }

        public T GetComponent<T>() => _go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();
        private Vector3 _position;

        public Transform parent => _parent;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        /// <summary>
        /// The position is stored as given and never combined with the parents', unlike Unity,
        /// where it is the world position derived from the hierarchy.
        /// </summary>
        public Vector3 position { get => _position; set => _position = value; }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            // The rotation is dropped in this stub; Unity sets both.
            _position = position;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // worldPositionStays is ignored here, whereas Unity, when it is true, adjusts the
            // local values so the world position is kept.
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
        }

        /// <summary>Follows a "a/b/c" path of child names, inactive children included.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }

        /// <summary>
        /// A root object gives 0 here and SetSiblingIndex leaves it in place, whereas Unity orders
        /// root objects among the scene's roots.
        /// </summary>
        public int GetSiblingIndex() => _parent?._children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            if (_parent is null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Clamp(index, 0, _parent._children.Count), this);
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t._parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        internal void HandOver(Transform to)
        {
            to._position = _position;
            to._children = _children;
            foreach (var c in _children) c._parent = to;
            to._parent = _parent;
            if (_parent != null) _parent._children[_parent._children.IndexOf(this)] = to;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        /// <summary>The size: sizeDelta plus the stretched share of the parent's size.</summary>
        private Vector2 Size
        {
            get
            {
                Vector2 s = sizeDelta;
                if (parent is RectTransform p)
                {
                    Vector2 ps = p.Size;
                    s = new Vector2(s.x + ps.x * (anchorMax.x - anchorMin.x), s.y + ps.y * (anchorMax.y - anchorMin.y));
                }
                return s;
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 s = Size;
                return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y);
            }
        }

        public Vector2 offsetMin
        {
            // offsetMin and offsetMax can only be set in this stub; Unity's can also be read.
            set
            {
                Vector2 now = new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
                Vector2 d = new Vector2(value.x - now.x, value.y - now.y);
                sizeDelta = new Vector2(sizeDelta.x - d.x, sizeDelta.y - d.y);
                anchoredPosition = new Vector2(anchoredPosition.x + d.x * (1 - pivot.x), anchoredPosition.y + d.y * (1 - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            set
            {
                Vector2 now = new Vector2(anchoredPosition.x + sizeDelta.x * (1 - pivot.x), anchoredPosition.y + sizeDelta.y * (1 - pivot.y));
                Vector2 d = new Vector2(value.x - now.x, value.y - now.y);
                sizeDelta = new Vector2(sizeDelta.x + d.x, sizeDelta.y + d.y);
                anchoredPosition = new Vector2(anchoredPosition.x + d.x * pivot.x, anchoredPosition.y + d.y * pivot.y);
            }
        }
    }

    /// <summary>Instantiate's field copy: references into the copied tree point at the copies, as
    /// Unity's serialised copy does; runtime event listeners are not copied.</summary>
    internal static class Copier
    {
        private static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static object Shallow(object o)
        {
            object copy = Clone.Invoke(o, null);
            if (copy is Object u) u.Renew();
            return copy;
        }

        internal static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
                RemapFields(c, t, map);
        }

        private static void RemapFields(object o, Type t, Dictionary<Object, Object> map)
        {
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.FieldType.IsPrimitive && f.FieldType != typeof(string))
                    f.SetValue(o, Value(f.GetValue(o), map));
        }

        private static object Value(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object u: return map.TryGetValue(u, out var m) ? m : u;
                case Events.UnityEventBase e: return Activator.CreateInstance(e.GetType());
                case ICopyable c: return c.CopyWith(x => Value(x, map));
                case Array a when !a.GetType().GetElementType().IsPrimitive:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Value(arr.GetValue(i), map), i);
                    return arr;
            }
            Type t = v.GetType();
            if (!t.IsClass || !t.IsDefined(typeof(SerializableAttribute), false) || v is string || v is Delegate) return v;
            object copy = Shallow(v);
            for (Type b = t; b != null && b != typeof(object); b = b.BaseType) RemapFields(copy, b, map);
            return copy;
        }
    }
}

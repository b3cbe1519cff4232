// UnityEngine stand-in (engine: plain stand-in). The object model: objects that compare to null
// once destroyed, GameObjects with components and a transform hierarchy, and the messages the
// frame loop in EngineLoop sends.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }

        internal static bool Alive(Object? value) => value is not null && !value.destroyed;

        public static bool operator ==(Object? a, Object? b) => Alive(a) ? Alive(b) && ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public static implicit operator bool(Object? value) => Alive(value);
        public override bool Equals(object? other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// <summary>Takes effect at the end of the frame, or of the next frame when called between frames.</summary>
        public static void Destroy(Object? obj)
        {
            if (Alive(obj) && !EngineLoop.Doomed.Contains(obj!)) EngineLoop.Doomed.Add(obj!);
        }

        /// <summary>
        /// The root of any object passed in is kept here; Unity only honours this for a root
        /// GameObject or a component on one, and otherwise warns and does nothing.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var root = (target as GameObject ?? (target as Component)?.gameObject)?.transform.root.gameObject;
            if (root is null) return;
            root.keep = true;
            root.SetScene(SceneManager.Persistent);
        }

        /// <summary>The active components of that type in every scene.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var gameObject in EngineLoop.Objects)
                if (gameObject.activeInHierarchy)
                    foreach (var component in gameObject.components)
                        if (component is T match) found.Add(match);
            return found.ToArray();
        }

        /// <summary>Copies the object with its components and children; references inside the copied
        /// hierarchy point at the copies.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            EngineLoop.Building++;
            GameObject copy;
            try
            {
                copy = Copy(original, null, map);
                foreach (var pair in map)
                    if (pair.Key is Component from && from is not Transform)
                        CopyFields(from, (Component)pair.Value, map);
            }
            finally { EngineLoop.Building--; }
            copy.name = original.name + "(Clone)";
            copy.transform.SetPositionAndRotation(position, rotation);
            copy.Awaken();
            return copy;
        }

        private static GameObject Copy(GameObject source, Transform? parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            copy.activeSelf = source.activeSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var component in source.components)
                if (component is not Transform)
                    map[component] = copy.AddComponent(component.GetType());
            foreach (var child in source.transform.children.ToArray())
                Copy(child.gameObject, copy.transform, map);
            return copy;
        }

        /// <summary>
        /// Copies every instance field, private and non-serialized ones included, unlike Unity,
        /// which clones only serialized fields; arrays are shared by reference with the original
        /// rather than copied, and only list fields are rebuilt with their references remapped.
        /// </summary>
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(from);
                    if (value is Object reference) value = map.TryGetValue(reference, out var mapped) ? mapped : reference;
                    else if (value is IList list && !value.GetType().IsArray)
                    {
                        var copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (var item in list) copy.Add(item is Object o && map.TryGetValue(o, out var m) ? m : item);
                        value = copy;
                    }
                    else if (field.IsInitOnly) continue;
                    field.SetValue(to, value);
                }
        }

        internal virtual void DestroyNow() => destroyed = true;
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;
        private Scene _scene;

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => transform.root.gameObject._scene;
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            _scene = SceneManager.GetActiveScene();
            transform = new Transform { gameObject = this };
            components.Add(transform);
            EngineLoop.Objects.Add(this);
        }

        internal void SetScene(Scene scene)
        {
            _scene = scene;
            foreach (var child in transform.children) child.gameObject.SetScene(scene);
        }

        /// <summary>
        /// Every primitive type gets the cube mesh and a BoxCollider here; Unity gives each type
        /// its own mesh and a matching collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube;
            primitive.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            primitive.AddComponent<BoxCollider>();
            return primitive;
        }

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            if (EngineLoop.Building == 0 && activeInHierarchy) component.Awaken();
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component? GetComponent(Type type)
        {
            foreach (var component in components)
                if (!component.destroyed && type.IsInstanceOfType(component)) return component;
            return null;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T))!;

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component? component) => (component = GetComponent(type)) != null;

        public Component? GetComponentInChildren(Type type, bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            var found = GetComponent(type);
            if (found != null) return found;
            foreach (var child in transform.children)
                if ((found = child.gameObject.GetComponentInChildren(type, includeInactive)) != null) return found;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive)!;

        /// <summary>
        /// Inactive GameObjects are searched too; Unity's GetComponentInParent skips them unless
        /// asked to include inactive ones.
        /// </summary>
        public Component? GetComponentInParent(Type type)
        {
            for (var at = transform; at != null; at = at.parent)
            {
                var found = at.gameObject.GetComponent(type);
                if (found != null) return found;
            }
            return null;
        }

        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T))!;

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject at, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !at.activeInHierarchy) return;
            foreach (var component in at.components)
                if (!component.destroyed && component is T match) found.Add(match);
            foreach (var child in at.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value) Awaken();
        }

        /// <summary>Runs Awake on every component of the hierarchy that is active and not yet awake.</summary>
        internal void Awaken()
        {
            if (!activeInHierarchy) return;
            foreach (var component in components.ToArray()) if (!component.destroyed) component.Awaken();
            foreach (var child in transform.children.ToArray()) child.gameObject.Awaken();
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var component in components.ToArray()) component.DestroyNow();
            transform.parent?.children.Remove(transform);
            EngineLoop.Objects.Remove(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        internal bool awake;

        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public Component? GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public Component? GetComponentInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentInChildren(type, includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component? GetComponentInParent(Type type) => gameObject.GetComponentInParent(type);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual void Awaken() => awake = true;

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (awake) EngineLoop.Send(this, "OnDestroy");
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => !destroyed && enabled && awake && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        internal override void Awaken()
        {
            if (awake) return;
            awake = true;
            EngineLoop.Send(this, "Awake");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            coroutine.Advance();
            if (!coroutine.done) EngineLoop.Coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// <summary>A running coroutine: a stack of nested enumerators, resumed once a frame.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private float _waitUntil;
        private Coroutine? _waitFor;
        internal readonly MonoBehaviour owner;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _stack.Push(routine);
        }

        internal void Advance()
        {
            try
            {
                while (_stack.Count > 0)
                {
                    if (Time.time < _waitUntil || _waitFor is { done: false }) return;
                    var top = _stack.Peek();
                    if (!top.MoveNext())
                    {
                        _stack.Pop();
                        continue;
                    }
                    switch (top.Current)
                    {
                        case IEnumerator nested: _stack.Push(nested); continue;
                        case WaitForSeconds wait: _waitUntil = Time.time + wait.seconds; return;
                        case Coroutine other: _waitFor = other; return;
                        default: return;
                    }
                }
            }
            catch (Exception exception) { EngineLoop.Report(exception); }
            done = true;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform? _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform? parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform? parent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position, scale = lossyScale;
            var worldRotation = rotation;
            _parent?.children.Remove(this);
            _parent = parent;
            if (parent != null)
            {
                parent.children.Add(this);
                gameObject.SetScene(parent.gameObject.scene);
            }
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
            if (parent != null) localScale = Vector3.Scale(scale, Inverse(parent.lossyScale));
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (_parent != null) point = _parent.InverseTransformPoint(point);
            return Vector3.Scale(Quaternion.Inverse(localRotation) * (point - localPosition), Inverse(localScale));
        }

        public bool IsChildOf(Transform parent)
        {
            for (var at = this; at != null; at = at._parent)
                if (at == parent) return true;
            return false;
        }

        private static Vector3 Inverse(Vector3 scale) => new Vector3(
            scale.x == 0f ? 0f : 1f / scale.x, scale.y == 0f ? 0f : 1f / scale.y, scale.z == 0f ? 0f : 1f / scale.z);
    }
}

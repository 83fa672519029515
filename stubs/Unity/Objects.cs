// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject, Transform): lifetime, the null test of destroyed objects,
// activation, component messages and Instantiate, without an engine behind them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum Space { World, Self }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; } = "";
        public int GetInstanceID() => id;

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => id;
        public override string ToString() => name;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            Engine.QueueDestroy(obj, Time.time + t);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (obj) obj.DestroyNow();
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        internal virtual void DestroyNow() => destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Clone(original, parent, false, (position, rotation));

        private static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? pose)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject || !(original is GameObject || original is Component))
            {
                // Assets (ScriptableObjects, materials, meshes) are copied field by field.
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                // Every instance field is copied here, including private, readonly and
                // [NonSerialized] ones, whereas Unity copies only the serialized fields of an
                // asset.
                CopyFields(original, copy, new Dictionary<Object, Object>(), all: true);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject clone = GameObject.CloneHierarchy(source, map);
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map, all: false);
            foreach (var pair in map)
                if (pair.Key is Transform from) ((Transform)pair.Value).CopyLocal(from);
                else if (pair.Key is Behaviour behaviour) ((Behaviour)pair.Value).enabledValue = behaviour.enabledValue;
            clone.name = source.name + "(Clone)";
            if (parent) clone.transform.SetParent(parent, worldPositionStays);
            if (pose is { } p) { clone.transform.position = p.Item1; clone.transform.rotation = p.Item2; }
            clone.RegisterRoot();
            clone.UpdateActivation();
            return original is GameObject ? clone : map[original];
        }

        // Unity copies serialized fields (public or [SerializeField]); references into the copied
        // hierarchy are pointed at the copies, and lists and arrays of them are rebuilt.
        private static void CopyFields(object from, object to, Dictionary<Object, Object> map, bool all)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Object) && type != typeof(Component)
                 && type != typeof(Behaviour) && type != typeof(MonoBehaviour); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!all && (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute)) || !(field.IsPublic || field.IsDefined(typeof(SerializeField)))))
                        continue;
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out Object copy) ? copy : o;
                case Array array when array.GetType().GetElementType() is { } element && typeof(Object).IsAssignableFrom(element):
                    var newArray = Array.CreateInstance(element, array.Length);
                    for (int i = 0; i < array.Length; i++) newArray.SetValue(Remap(array.GetValue(i), map), i);
                    return newArray;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) newList.Add(Remap(item, map));
                    return newList;
                case Array array:
                    return array.Clone();
                // Other values, including instances of plain serializable classes, are shared with
                // the original in this stub, while Unity gives the copy its own instances.
                default: return value;
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            IEnumerable<T> found = typeof(GameObject) == typeof(T)
                ? Engine.AllObjects().Where(g => g.activeInHierarchy).Cast<T>()
                : Engine.AllObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().Where(c => c);
            return mode == FindObjectsSortMode.InstanceID ? found.OrderBy(o => o.GetInstanceID()).ToArray() : found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable message is sent here, unlike Unity, which calls both on the new
        /// instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool activeSelfValue = true;
        internal bool dontDestroyOnLoad;
        private bool registered;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        private GameObject(string name, bool register)
        {
            this.name = name;
            components.Add(new Transform { gameObjectValue = this });
            if (register) RegisterRoot();
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is accepted as a layer in this stub, unlike Unity, which logs an error for a
        /// value outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws for a tag that
        /// is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        internal void RegisterRoot()
        {
            if (!registered) { registered = true; Engine.Register(this); }
            foreach (Transform child in transform.children) child.gameObject.RegisterRoot();
        }

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            UpdateActivation();
        }

        // Sends Awake/OnEnable to components that just became active, and OnDisable to those
        // that stopped being active, through the whole subtree.
        internal void UpdateActivation()
        {
            bool active = activeInHierarchy;
            foreach (Component component in components.ToArray())
                if (component is Behaviour behaviour) behaviour.SetLive(active);
            foreach (Transform child in transform.children.ToArray()) child.gameObject.UpdateActivation();
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObjectValue = this;
            components.Add(component);
            if (component is Behaviour behaviour) behaviour.SetLive(activeInHierarchy);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => (c as Component));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.OfType<T>().Where(c => (c as Component)).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                found.AddRange(go.GetComponents<T>());
                foreach (Transform child in go.transform.children) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t is not null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    if (t.gameObject.GetComponent<T>() is { } c && (c as Component)) return c;
            return default;
        }

        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, false) { layer = source.layer, tag = source.tag, activeSelfValue = source.activeSelfValue };
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.components)
            {
                if (component is Transform || !component) continue;
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.gameObjectValue = copy;
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CloneHierarchy(child.gameObject, map);
                childCopy.transform.parentValue = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component component in components.ToArray())
                if (component is not Transform) component.DestroyNow();
            destroyed = transform.destroyed = true;
            transform.parent?.children.Remove(transform);
            Engine.Unregister(this);
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectValue;
        public GameObject gameObject => gameObjectValue;
        public Transform transform => gameObjectValue.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform destroys its whole game object in this stub, while Unity does
            // not permit it and only logs an error.
            if (this is Transform && !gameObject.destroyed) { gameObject.DestroyNow(); return; }
            if (this is Behaviour behaviour) behaviour.Dispose();
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledValue = true;
        internal bool awoken, started, live;
        // The client whose code made this behaviour, if any.
        internal object owner = Engine.CurrentClient?.Invoke();
        public bool enabled
        {
            get => enabledValue;
            set { if (enabledValue == value) return; enabledValue = value; SetLive(gameObject && gameObject.activeInHierarchy); }
        }
        public bool isActiveAndEnabled => this && enabledValue && gameObject.activeInHierarchy && awoken;

        internal void SetLive(bool activeHierarchy)
        {
            if (destroyed) return;
            if (activeHierarchy && !awoken)
            {
                awoken = true;
                Engine.Send(this, "Awake");
                if (destroyed) return;
            }
            bool nowLive = activeHierarchy && enabledValue && awoken;
            if (nowLive == live) return;
            live = nowLive;
            if (live) { Engine.Track(this); Engine.Send(this, "OnEnable"); }
            else { Engine.Send(this, "OnDisable"); (this as MonoBehaviour)?.StopAllCoroutines(); }
        }

        internal void Dispose()
        {
            if (live) { live = false; Engine.Send(this, "OnDisable"); }
            if (awoken) Engine.Send(this, "OnDestroy");
            (this as MonoBehaviour)?.StopAllCoroutines();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // A coroutine starts here even when the game object is inactive, whereas Unity logs an
            // error and does not start it.
            var coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            coroutine.Step(Coroutine.Phase.Update, force: true);
            return coroutine;
        }
        public void StopAllCoroutines() { foreach (var c in coroutines) c.done = true; coroutines.Clear(); }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentValue;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentValue is not null) t = t.parentValue; return t; } }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 position = this.position; Quaternion rotation = this.rotation; Vector3 scale = lossyScale;
            parentValue?.children.Remove(this);
            parentValue = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                this.position = position; this.rotation = rotation;
                Vector3 p = newParent ? newParent.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / p.x, scale.y / p.y, scale.z / p.z);
            }
            gameObject.UpdateActivation();
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentValue is null ? local : parentValue.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentValue is null ? localPosition : parentValue.TransformPoint(localPosition);
            set => localPosition = parentValue is null ? value : parentValue.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentValue is null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue is null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public Vector3 lossyScale => parentValue is null ? localScale : Vector3.Scale(parentValue.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self)
        {
            Quaternion turn = Quaternion.Euler(x, y, z);
            if (relativeTo == Space.Self) localRotation = localRotation * turn;
            else rotation = turn * rotation;
        }
        public void Rotate(Vector3 euler, Space relativeTo = Space.Self) => Rotate(euler.x, euler.y, euler.z, relativeTo);
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t is not null; t = t.parentValue) if (t == other) return true;
            return false;
        }
        /// <summary>
        /// Only direct children are matched by name in this stub, while Unity also accepts a path
        /// such as "a/b" to reach deeper descendants.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);
        internal void CopyLocal(Transform from) { localPosition = from.localPosition; localRotation = from.localRotation; localScale = from.localScale; }
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine(message);
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
    }

    /// <summary>Assets by path. The game stand-in provides them with Add.</summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new();
        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out Object asset) ? asset as T : null;
        /// <summary>Stand-in control: makes an asset loadable at the path.</summary>
        public static void Add(string path, Object asset) => assets[path] = asset;
        internal static void Clear() => assets.Clear();
    }
}

// Stand-in for the engine's object model (UnityEngine): plain classes with only the members the plug-in uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
        /// <summary>
        /// Does nothing in this stub, so the object and its components stay in the scene. The
        /// engine removes a destroyed object at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj) { }
        /// <summary>
        /// Does nothing in this stub. The engine destroys the object at once.
        /// </summary>
        public static void DestroyImmediate(Object obj) { }
        /// <summary>
        /// Only a null check here. In the engine a destroyed object also tests false and compares
        /// equal to null, but since Destroy does nothing here, no live object ever does.
        /// </summary>
        public static implicit operator bool(Object o) => o is not null;
        public static bool operator ==(Object x, Object y) => ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !ReferenceEquals(x, y);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        /// <summary>Copies the object's whole hierarchy; references inside it point at the copies.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copies = new Dictionary<object, object>(new SameObject());
            // The copies keep the source's names, whereas the engine adds "(Clone)" to the name of
            // the copied root object.
            var copy = source.CloneInto(copies);
            foreach (var clone in copies.Values) Remap(clone, copies);
            copy.transform.SetParent(parent, worldPositionStays);
            return (T)copies[original];
        }

        private static readonly MethodInfo memberwiseClone = typeof(object).GetMethod(nameof(MemberwiseClone), BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>As the engine does: references into the copied hierarchy point at the copies, serializable values are copied, events are not.</summary>
        private static void Remap(object clone, Dictionary<object, object> copies)
        {
            for (var type = clone.GetType(); type != null && type != typeof(object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(clone);
                    if (value == null) continue;
                    if (value is Delegate) field.SetValue(clone, null);
                    else if (copies.TryGetValue(value, out var mapped)) field.SetValue(clone, mapped);
                    else if (value is not Object && value.GetType() is { IsClass: true, IsSerializable: true } type2 && type2 != typeof(string) && value is not Array)
                        field.SetValue(clone, memberwiseClone.Invoke(value, null));
                    else if (value is Array array && field.FieldType.GetElementType() is { } element && typeof(Object).IsAssignableFrom(element))
                    {
                        var copied = (Array)array.Clone();
                        for (int i = 0; i < copied.Length; i++)
                            if (copied.GetValue(i) is { } item && copies.TryGetValue(item, out var mappedItem)) copied.SetValue(mappedItem, i);
                        field.SetValue(clone, copied);
                    }
                }
        }

        internal Object ShallowCopy() => (Object)MemberwiseClone();

        private sealed class SameObject : IEqualityComparer<object>
        {
            bool IEqualityComparer<object>.Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }

    public class Component : Object
    {
        private GameObject owner;

        /// <summary>A component made on its own gets a game object of its own.</summary>
        public GameObject gameObject => owner ??= new GameObject(GetType().Name, this);
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal void Attach(GameObject gameObject) => owner = gameObject;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    /// <summary>A scene object: a transform, components and children. Root objects are found by path.</summary>
    public class GameObject : Object
    {
        private static readonly List<GameObject> roots = new();
        private List<Component> components = new();
        private string objectName;

        public GameObject() : this("GameObject") { }

        public GameObject(string name, params Type[] components)
        {
            objectName = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Add(transform);
            foreach (var type in components.Where(type => !typeof(Transform).IsAssignableFrom(type))) Add((Component)Activator.CreateInstance(type));
            roots.Add(this);
        }

        internal GameObject(string name, Component component) : this(name) => Add(component);

        public override string name { get => objectName; set => objectName = value; }
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public void SetActive(bool value) => activeSelf = value;

        private void Add(Component component)
        {
            component.Attach(this);
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            includeInactive || activeSelf
                ? components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray()
                : new T[0];

        /// <summary>A path of names from a root object, e.g. "UI Root/Overlay Canvas".</summary>
        public static GameObject Find(string path)
        {
            // Unlike the engine, which finds only active objects and also accepts a plain name
            // anywhere in the scene, this returns inactive objects too. It needs a path whose
            // first name is a parentless object made by a constructor, so a parentless copy from
            // Instantiate is not found.
            var names = path.Split('/');
            var found = roots.FirstOrDefault(root => root.transform.parent == null && root.name == names[0])?.transform;
            foreach (var part in names.Skip(1)) found = found?.Find(part);
            return found?.gameObject;
        }

        internal GameObject CloneInto(Dictionary<object, object> copies)
        {
            var copy = (GameObject)ShallowCopy();
            copies[this] = copy;
            copy.components = new List<Component>();
            foreach (var component in components)
            {
                var clone = (Component)component.ShallowCopy();
                copies[component] = clone;
                copy.Add(clone);
            }
            copy.transform = (Transform)copies[transform];
            copy.transform.children = new List<Transform>();
            foreach (var child in transform.children)
            {
                var childCopy = child.gameObject.CloneInto(copies);
                childCopy.transform.parent = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }
    }
}

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public static Camera main { get; set; }
        public Matrix4x4 projectionMatrix { get; set; } = Matrix4x4.identity;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public int pixelHeight { get; set; } = 1080;
    }
}

namespace UnityEngine
{
    /// <summary>Place in the hierarchy; positions are kept as set, and world and local space are the same.</summary>
    public class Transform : Component
    {
        internal List<Transform> children = new();
        public Vector3 position { get; set; }
        public Vector3 localPosition { get => position; set => position = value; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
        public Transform parent { get; internal set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Matches only direct children by name. The engine's Find also takes a path of names
        /// separated by '/'.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(child => child.name == name);

        /// <summary>
        /// worldPositionStays is ignored here. When it is true, the engine recomputes the local
        /// position, rotation and scale so that the world pose is kept.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Insert(Math.Min(index, parent.children.Count), this);
        }

        public Vector3 TransformPoint(Vector3 point) => point;
        public Vector3 InverseTransformPoint(Vector3 point) => point;
        public Vector3 TransformVector(Vector3 vector) => vector;
    }

    public static class Time
    {
        public static int frameCount { get; set; }
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
    }

    public class TextAsset : Object
    {
        public string text { get; set; }
    }
}

namespace UnityEngine
{
    /// <summary>The engine's log writes to the console.</summary>
    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine(message);
    }
}

// Stand-in for the engine's object model (UnityEngine): plain classes with only the members the plug-in uses.
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
        public static void Destroy(Object obj) { }
        public static void DestroyImmediate(Object obj) { }
        public static implicit operator bool(Object o) => o is not null;
        public static bool operator ==(Object x, Object y) => ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !ReferenceEquals(x, y);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class Component : Object
    {
        public Transform transform { get; set; } = new();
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

    /// <summary>A scene object with its components; children are not kept apart.</summary>
    public class GameObject : Object
    {
        public System.Collections.Generic.List<Component> components = new();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OfType<T>(components));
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
    public class Transform
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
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

// Stand-in for the engine's object model (UnityEngine): plain classes with only the members the plug-in uses.
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
        public static implicit operator bool(Object o) => o is not null;
    }

    public class Component : Object
    {
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }
}

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public static Camera main { get; set; }
        public Matrix4x4 projectionMatrix { get; set; } = Matrix4x4.identity;
    }
}

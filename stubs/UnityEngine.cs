// Stand-in for Unity's UnityEngine: the host engine is not rebuilt, only what the plug-in calls.
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // As in Unity, a missing object tests false.
        public static implicit operator bool(Object o) => o is not null;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}

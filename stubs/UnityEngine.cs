/**
 * Stand-in for the Unity engine: what the network layer compiles against
 */
namespace UnityEngine
{
    public class Object
    {
        public static implicit operator bool(Object o)
        {
            // This stub only checks for null, unlike Unity, which also gives false for a destroyed
            // object.
            return !ReferenceEquals(o, null);
        }
    }

    public class MonoBehaviour : Object
    {
    }
}

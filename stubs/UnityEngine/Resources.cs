// Stand-in for Unity's Resources: every loaded object of a kind, active or not, assets included.
namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }
}

// Stand-in for the Unity engine (module Animation): Animator, written from the project's callers.
namespace UnityEngine
{
    public class Animator : Behaviour
    {
        public static int StringToHash(string name)
        {
            uint h = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? "")) { h ^= b; for (int i = 0; i < 8; i++) h = (h >> 1) ^ (0xEDB88320u & (uint)-(int)(h & 1)); }
            return (int)~h;
        }
    }
}

// Stand-in for UnityEngine.SceneManagement.Scene (Unity engine): the one scene that every live object is in.
namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        readonly bool m_valid;
        internal Scene(bool valid) => m_valid = valid;
        public bool IsValid() => m_valid;
    }
}

// Stand-in for UnityEngine.Joint (Unity physics): only a type to find and strip (TankPreview); joins nothing.
namespace UnityEngine
{
    public class Joint : Component
    {
    }
}

// Stand-in for UnityEngine.Audio (Unity engine): the namespace src/ imports; a mixer group routes nothing here.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

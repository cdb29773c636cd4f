// Stand-in for UnityEngine.UnityException (Unity engine): the engine's general exception type.
using System;

namespace UnityEngine
{
    public class UnityException : Exception
    {
    }
}

// Stand-in for Unity.Services.Core (Unity Gaming Services core): UnityServices initialisation, its options
// and RequestFailedException. Initialisation always succeeds at once.
using System;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initialized = 2 }

    /// <summary>Options for UnityServices.InitializeAsync (the sign-in profile, set by SetProfile).</summary>
    public class InitializationOptions
    {
        internal string Profile;
    }

    /// <summary>Starts the services; here nothing to reach, so it is done at once.</summary>
    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }
        public static Task InitializeAsync(InitializationOptions options = null)
        {
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }

    /// <summary>A failed service request, with its error code.</summary>
    public class RequestFailedException : Exception
    {
        public RequestFailedException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}

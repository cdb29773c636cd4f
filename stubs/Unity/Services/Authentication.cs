// Stand-in for Unity.Services.Authentication (Unity Authentication): anonymous sign-in, which always succeeds,
// the SetProfile option and AuthenticationException.
using System.Threading.Tasks;
using Unity.Services.Core;

namespace Unity.Services.Authentication
{
    /// <summary>The signed-in player; sign-in needs no server here.</summary>
    public class AuthenticationService
    {
        public static AuthenticationService Instance { get; } = new AuthenticationService();

        public bool IsSignedIn { get; private set; }

        public Task SignInAnonymouslyAsync()
        {
            IsSignedIn = true;
            return Task.CompletedTask;
        }
    }

    public static class AuthenticationExtensions
    {
        /// <summary>Picks the sign-in profile (each running copy of the game uses its own).</summary>
        public static InitializationOptions SetProfile(this InitializationOptions options, string profile)
        {
            options.Profile = profile;
            return options;
        }
    }

    /// <summary>A failed sign-in.</summary>
    public class AuthenticationException : RequestFailedException
    {
        public AuthenticationException(int errorCode, string message) : base(errorCode, message)
        {
        }
    }
}

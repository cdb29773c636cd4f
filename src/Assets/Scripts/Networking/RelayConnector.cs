using System;
using System.Threading;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;

namespace WeTank
{
    // ------------------------------------------------------------------------
    // Unity Relay + Authentication glue.
    // ------------------------------------------------------------------------
    public static class RelayConnector
    {
        /// <summary>
        /// This limit applies to each awaited step separately. CreateAsync chains two steps, so it
        /// can take up to about 60 seconds.
        /// </summary>
        private const int TimeoutMs = 30000;

        // Held for the life of the process so a second copy of the game started on
        // the same machine gets its own Authentication profile (and so its own
        // player id) instead of sharing the first one.
        private static Mutex s_InstanceMutex;

        // Shared, memoised sign-in so concurrent callers wait on one request.
        private static Task s_SignIn;

        public static Task SignInAsync()
        {
            // A faulted or cancelled sign-in is not cached; the next call starts a fresh attempt.
            if (s_SignIn == null || s_SignIn.IsFaulted || s_SignIn.IsCanceled)
            {
                s_SignIn = SignInCore();
            }
            else if (s_SignIn.IsCompleted && !AuthenticationService.Instance.IsSignedIn)
            {
                // Sign-in finished earlier but the player is now signed out, so the completed task
                // cannot be reused.
                s_SignIn = SignInCore();
            }
            return s_SignIn;
        }

        private static async Task SignInCore()
        {
            // Services are initialised only once per process, so the profile chosen here cannot
            // change for later sign-ins.
            if (UnityServices.State != ServicesInitializationState.Initialized)
            {
                var options = new InitializationOptions();
                // A command-line profile wins, and in that case InstanceProfile never runs and no
                // instance mutex is taken.
                string profile = CommandLine.AuthProfile ?? InstanceProfile();
                if (!string.IsNullOrEmpty(profile))
                {
                    options.SetProfile(profile);
                }
                await WithTimeout(UnityServices.InitializeAsync(options), "Timed out starting Unity Services.");
            }
            if (!AuthenticationService.Instance.IsSignedIn)
            {
                await WithTimeout(AuthenticationService.Instance.SignInAnonymouslyAsync(), "Timed out signing in.");
            }
        }

        public static async Task<(Allocation allocation, string joinCode)> CreateAsync(int maxConnections)
        {
            // A join code is requested only after the allocation exists. If the second step times
            // out, the allocation is left without a code.
            var allocation = await WithTimeout(
                RelayService.Instance.CreateAllocationAsync(maxConnections), "Timed out creating the game.");
            string code = await WithTimeout(
                RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId), "Timed out getting a join code.");
            return (allocation, code);
        }

        public static Task<JoinAllocation> JoinAsync(string joinCode) =>
            WithTimeout(RelayService.Instance.JoinAllocationAsync(joinCode), "Timed out joining the game.");

        public static string Friendly(Exception e)
        {
            // Only one level of AggregateException is unwrapped.
            if (e is AggregateException ag && ag.InnerException != null) e = ag.InnerException;
            string raw = e.Message ?? "";
            string m = raw.ToLowerInvariant();
            // TimeoutException messages come from WithTimeout and are already meant for the
            // player.
            if (e is TimeoutException) return raw;
            if (e is AuthenticationException) return "Couldn't sign in to Unity Services. Check your internet connection and try again.";
            if (e is RelayServiceException re)
            {
                switch (re.Reason)
                {
                    case RelayExceptionReason.JoinCodeNotFound:
                    case RelayExceptionReason.AllocationNotFound:
                        return "No game found with that code. Check the code and make sure the host is still in the lobby.";
                    case RelayExceptionReason.ParseError:
                        return "That join code isn't valid.";
                    case RelayExceptionReason.TooManyRequests:
                        return "Too many attempts - wait a few seconds and try again.";
                    case RelayExceptionReason.ProxyNotAvailable:
                        return "Couldn't reach Unity Relay. Check your internet connection.";
                }
            }
            // This substring matching is a fallback for errors without a recognised Relay reason.
            // The "not found" check runs before the network checks.
            if (m.Contains("join code") || m.Contains("not found")) return "No game found with that code.";
            if (m.Contains("network") || m.Contains("connection") || m.Contains("dns") || m.Contains("host")) return "Network problem: " + raw;
            // An exception with an empty message is shown by its type name, so the player never
            // sees a blank error.
            return string.IsNullOrEmpty(raw) ? e.GetType().Name : raw;
        }

        private static async Task WithTimeout(Task task, string message)
        {
            // The losing task is not cancelled; it keeps running in the background after a
            // timeout.
            var finished = await Task.WhenAny(task, Task.Delay(TimeoutMs));
            if (finished != task) throw new TimeoutException(message);
            // Awaiting the finished task rethrows its own exception instead of the task's wrapped
            // form.
            await task;
        }

        private static async Task<T> WithTimeout<T>(Task<T> task, string message)
        {
            var finished = await Task.WhenAny(task, Task.Delay(TimeoutMs));
            if (finished != task) throw new TimeoutException(message);
            return await task;
        }

        // Each running copy of the game needs its own Authentication profile so the
        // first holds a named mutex; the next copy falls through to the first free
        // "instanceN".
        private static string InstanceProfile()
        {
            // Slots 0..7 are tried in order; the first unowned one wins.
            for (int i = 0; i < 8; i++)
            {
                try
                {
                    // owned is false when another process already holds this name, and the handle
                    // is then disposed without being kept.
                    var mutex = new Mutex(true, "WeTankTogether.Instance." + i, out bool owned);
                    if (owned)
                    {
                        s_InstanceMutex = mutex;        // keep it owned for the process lifetime
                        // Slot 0 returns null, so the first copy of the game uses the default
                        // profile.
                        return i == 0 ? null : "instance" + i;
                    }
                    mutex.Dispose();
                }
                catch (Exception)
                {
                    // If the OS refuses to create a named mutex, later slots are not tried.
                    break;
                }
            }
            // Every well-known slot was taken (or the OS refused to name one):
            // fall back to a random profile, which is still distinct in practice.
            return "instance" + UnityEngine.Random.Range(100, 999);
        }
    }
}

// Stand-in for Unity.Services.Relay (Unity Relay): allocations are loopback TCP listeners, and join codes
// live as small files in <system temp>/wetank-relay/<CODE> holding the port and the host's process id.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Unity.Services.Core;
using Unity.Services.Relay.Models;

namespace Unity.Services.Relay.Models
{
    /// <summary>A host's allocation: a listener on a loopback port (released when the host shuts down).</summary>
    public class Allocation
    {
        public Guid AllocationId { get; } = Guid.NewGuid();
        internal TcpListener Listener;
        internal int Port;
        internal string JoinCode;

        /// <summary>Stops listening and removes the join code from the registry.</summary>
        internal void Release()
        {
            try
            {
                Listener.Stop();
            }
            catch (Exception)
            {
            }
            RelayService.Instance.Forget(this);
        }
    }

    /// <summary>A joiner's allocation: the host's loopback port.</summary>
    public class JoinAllocation
    {
        public Guid AllocationId { get; } = Guid.NewGuid();
        internal int Port;
    }
}

namespace Unity.Services.Relay
{
    public enum RelayExceptionReason { Unknown, AllocationNotFound, JoinCodeNotFound, ParseError, TooManyRequests, ProxyNotAvailable }

    /// <summary>A failed Relay request and why.</summary>
    public class RelayServiceException : RequestFailedException
    {
        public RelayServiceException(RelayExceptionReason reason, string message) : base((int)reason, message)
        {
            Reason = reason;
        }

        public RelayExceptionReason Reason { get; }
    }

    /// <summary>Creates allocations and finds them again by join code, across the copies on this machine.</summary>
    public class RelayService
    {
        const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        public static RelayService Instance { get; } = new RelayService();

        readonly ConcurrentDictionary<Guid, Allocation> m_Allocations = new ConcurrentDictionary<Guid, Allocation>();

        RelayService()
        {
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                foreach (var a in m_Allocations.Values)
                {
                    Forget(a);
                }
            };
        }

        static string Folder => Path.Combine(Path.GetTempPath(), "wetank-relay");

        /// <summary>
        /// maxConnections and region are ignored here, so nothing limits how many clients reach the
        /// listener. The Relay service, by contrast, caps an allocation at maxConnections peers and
        /// places it in a region.
        /// </summary>
        public Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null) => Run(() =>
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var allocation = new Allocation { Listener = listener, Port = ((IPEndPoint)listener.LocalEndpoint).Port };
            m_Allocations[allocation.AllocationId] = allocation;
            return allocation;
        });

        public Task<string> GetJoinCodeAsync(Guid allocationId) => Run(() =>
        {
            if (!m_Allocations.TryGetValue(allocationId, out var allocation))
            {
                throw new RelayServiceException(RelayExceptionReason.AllocationNotFound, "Allocation not found.");
            }
            if (allocation.JoinCode == null)
            {
                Directory.CreateDirectory(Folder);
                for (int attempt = 0; allocation.JoinCode == null; attempt++)
                {
                    var chars = new char[6];
                    for (int i = 0; i < chars.Length; i++)
                    {
                        chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
                    }
                    string code = new string(chars);
                    try
                    {
                        using (var file = new StreamWriter(new FileStream(Path.Combine(Folder, code), FileMode.CreateNew)))
                        {
                            file.Write(allocation.Port + "\n" + Environment.ProcessId + "\n");
                        }
                        allocation.JoinCode = code;
                    }
                    catch (IOException) when (attempt < 20)
                    {
                        // That code is taken: draw another.
                    }
                }
            }
            return allocation.JoinCode;
        });

        public Task<JoinAllocation> JoinAllocationAsync(string joinCode) => Run(() =>
        {
            string code = (joinCode ?? "").Trim().ToUpperInvariant();
            string path = Path.Combine(Folder, code);
            if (code.Length == 0 || !IsAlphanumeric(code) || !File.Exists(path))
            {
                throw NotFound();
            }
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (IOException)
            {
                throw NotFound();
            }
            if (lines.Length < 2 || !int.TryParse(lines[0], out int port) || !int.TryParse(lines[1], out int pid) || !IsRunning(pid))
            {
                TryDelete(path);    // left behind by a copy that is gone
                throw NotFound();
            }
            return new JoinAllocation { Port = port };
        });

        internal void Forget(Allocation allocation)
        {
            m_Allocations.TryRemove(allocation.AllocationId, out _);
            if (allocation.JoinCode != null)
            {
                TryDelete(Path.Combine(Folder, allocation.JoinCode));
            }
        }

        /// <summary>The work is local and quick; a failure comes back as a faulted task, as from the service.</summary>
        static Task<T> Run<T>(Func<T> work)
        {
            try
            {
                return Task.FromResult(work());
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }

        static RelayServiceException NotFound() =>
            new RelayServiceException(RelayExceptionReason.JoinCodeNotFound, "Join code not found.");

        static bool IsAlphanumeric(string code)
        {
            foreach (char c in code)
            {
                if (Alphabet.IndexOf(c) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        static bool IsRunning(int pid)
        {
            try
            {
                using (var p = Process.GetProcessById(pid))
                {
                    return !p.HasExited;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
            }
        }
    }
}

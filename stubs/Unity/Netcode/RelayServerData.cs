// Stand-in for Unity.Networking.Transport.Relay.RelayServerData (Unity Transport): carries an allocation's
// loopback port (and, for the host, its open listener) to UnityTransport.SetRelayServerData.
using Unity.Services.Relay.Models;

namespace Unity.Networking.Transport.Relay
{
    /// <summary>Where to reach a relay allocation; here, a loopback port.</summary>
    public struct RelayServerData
    {
        internal readonly int Port;
        internal readonly Allocation Allocation;

        public RelayServerData(Allocation allocation, string connectionType)
        {
            Allocation = allocation;
            Port = allocation?.Port ?? 0;
        }

        public RelayServerData(JoinAllocation allocation, string connectionType)
        {
            Allocation = null;
            Port = allocation?.Port ?? 0;
        }
    }
}

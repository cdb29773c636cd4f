/*
 * Holds host and client scores as networked integers that start at 0, are readable by every client
 * and writable only by the server, plus two text references.
 */
using UnityEngine;
using TMPro;
using Unity.Netcode;

public class KillCounter : NetworkBehaviour
{
    public NetworkVariable<int> HostPoint = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<int> ClientPoint = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public TMP_Text HostPointText;
    public TMP_Text ClientPointText;
}

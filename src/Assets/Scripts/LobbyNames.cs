/*
 * Holds references to a relay object, a player-list entry and two name labels.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Unity.Netcode;

public class LobbyNames : NetworkBehaviour
{
    public UnityWebRelay UWR;
    public PlayerListItems PLItems;
    public TMP_Text NameTop;
    public TMP_Text NameBottom;
}

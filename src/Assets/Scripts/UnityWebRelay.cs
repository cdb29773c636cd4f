/*
 * Network behaviour holding inspector references for a relay lobby screen: a code label, relay and
 * name input fields, name labels, player list and lobby objects, a start button, two canvases and
 * a prefab, with no methods defined.
 */
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;
using UnityEngine.UI;

public class UnityWebRelay : NetworkBehaviour
{
    [SerializeField] private TMP_Text codeText;
    [SerializeField] private TMP_InputField inputRelay;
    [SerializeField] public TMP_InputField inputName;
    public TMP_Text displayName;
    public TMP_Text displayNameHost;
    public TMP_Text displayNameClient;

    public PlayerListItems PLItems;
    public LobbyNames LN;

    public string hostName;

    public Button StartGameButton;

    public TMP_Text ReadyButtonText;



    public PlayerListItems PLI;

    public int characterLimit = 10;

    public GameObject Canvas;

    public GameObject Canvas0;

    public GameObject prefab;
}

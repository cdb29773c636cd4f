/*
 * Holds scene references to an output text and two objects, with no behaviour of its own.
 */
using WeTank;
using Unity.Netcode;
using TMPro;
using UnityEngine;

namespace WeTank.UI
{
    public class DisplayCodeUI : NetworkBehaviour
    {
        [SerializeField]
        TMP_Text m_outputText;

        //Is Relay Ready
        public GameObject RelayTXT;

        //Matchmaking Screen
        public GameObject Can;
    }
}

/*
 * Holds a player's name and ready labels, a ready flag and a button.
 */
using UnityEngine;
using TMPro;

public class PlayerListItems : MonoBehaviour
{
    public TMP_Text PlayerNameText;
    public TMP_Text PlayerReadyText;
    public bool Ready;
    public GameObject PlayButton;
}

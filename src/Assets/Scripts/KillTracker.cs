/*
 * A network component with no fields or behavior of its own.
 */
using UnityEngine;
using TMPro;
using Unity.Netcode;

public class KillTracker : NetworkBehaviour
{
    
}

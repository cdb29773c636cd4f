/*
 * Holds a reference to a canvas object and defines no behavior.
 */
using UnityEngine;


public class QuitGame : MonoBehaviour
{
    public GameObject quitCanvas;
}

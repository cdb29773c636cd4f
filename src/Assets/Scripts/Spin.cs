/*
 * Spins six assigned objects 10 degrees about their own z axis on every rendered frame, so the
 * spin rate depends on frame rate.
 */
using UnityEngine;

public class Spin : MonoBehaviour
{
    public GameObject tireL1;
    public GameObject tireL2;
    public GameObject tireL3;
    public GameObject tireR1;
    public GameObject tireR2;
    public GameObject tireR3;



    public void Update()
    {
        // At 60 frames per second this adds up to 600 degrees per second.
        tireL1.transform.Rotate(0f, 0f, 10f);
        tireL2.transform.Rotate(0f, 0f, 10f);
        tireL3.transform.Rotate(0f, 0f, 10f);
        tireR1.transform.Rotate(0f, 0f, 10f);
        tireR2.transform.Rotate(0f, 0f, 10f);
        tireR3.transform.Rotate(0f, 0f, 10f);
    }

    public void FixedUpdate()
    {
    }
}

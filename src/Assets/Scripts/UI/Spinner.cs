using UnityEngine;

namespace WeTank
{
/// <summary>Connecting wheel: spins at a constant rate in unscaled time.</summary>
public sealed class Spinner : MonoBehaviour
{
    public float DegreesPerSecond = -300f;

    void Update()
    {
        transform.Rotate(0f, 0f, DegreesPerSecond * Time.unscaledDeltaTime);
    }
}
}

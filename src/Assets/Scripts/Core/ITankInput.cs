using UnityEngine;

namespace WeTank
{
/// <summary>Anything that can drive a tank for one simulation step.</summary>
public interface ITankInput
{
    /// <summary>
    /// Receives the tank being driven and returns its command for this step.
    /// </summary>
    TankCommand ReadCommand(TankActor tank);
}
}

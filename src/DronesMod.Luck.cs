/*
 * LuckDroneLogic inherits everything from StunDroneLogic and adds or overrides nothing.
 */
using UnityEngine;

namespace DronesMod
{
    public class LuckDroneLogic : StunDroneLogic
    {
    }
}

/*
 * Declares four empty sealed MonoBehaviour types under AirShipsPlus with no fields or behavior of
 * their own.
 */
using UnityEngine;

namespace AirShipsPlus
{
    public sealed class Airship : MonoBehaviour
    {
    }

    public sealed class AirshipControlls : MonoBehaviour
    {
    }

    public sealed class AirshipFuelSystem : MonoBehaviour
    {
    }

    public sealed class AirshipPort : MonoBehaviour
    {
    }
}

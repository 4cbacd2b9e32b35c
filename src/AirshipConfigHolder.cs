/*
 * Declares an empty sealed Unity component that adds no data or behavior.
 */
using UnityEngine;

public sealed class AirshipConfigHolder : MonoBehaviour
{
}

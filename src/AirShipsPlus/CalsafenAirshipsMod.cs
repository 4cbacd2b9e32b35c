using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using PrefabObjectList = System.Collections.Generic.List<System.ValueTuple<string, UnityEngine.GameObject>>;

namespace AirShipsPlus
{
    /// <summary>
    /// These component types have no members and add no behaviour of their own.
    /// </summary>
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

using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

/// <summary>
/// Has no fields or logic; only its presence on an object matters.
/// </summary>
public sealed class AirshipConfigHolder : MonoBehaviour
{
}

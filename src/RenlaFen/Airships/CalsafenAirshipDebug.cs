/*
 * Gates diagnostic output on a config entry passed in through Configure. Until then, or if that
 * entry is null or false, Enabled is false and both log methods do nothing.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace RenlaFen.Airships
{
	internal static class CalsafenAirshipDebug
	{
		private static ConfigEntry<bool> _enabled;

		public static bool Enabled
		{
			get
			{
				return _enabled != null && _enabled.Value;
			}
		}

		public static void Configure(ConfigEntry<bool> enabled)
		{
			_enabled = enabled;
		}

		public static void Log(string message)
		{
			if (Enabled)
			{
				Debug.Log(message);
			}
		}

		public static void LogInfo(ManualLogSource log, string message)
		{
			if (Enabled)
			{
				log.LogInfo(message);
			}
		}
	}
}

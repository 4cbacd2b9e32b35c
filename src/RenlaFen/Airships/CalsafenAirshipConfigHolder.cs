/*
 * Binds the airship settings into the BepInEx config file and keeps the resulting entries, so
 * other code reads live values through .Value. The constructor binds the debug entry and passes it
 * to CalsafenAirshipDebug before it binds the numeric flight settings. BepInEx keeps the four
 * numeric entries within the AcceptableValueRange given for each. Two lookup methods map the four
 * known vehicle prefab names to their recipe toggle and to a hard-coded fuel capacity. Names are
 * matched exactly, and any other name gets a default.
 */
using BepInEx.Configuration;

namespace RenlaFen.Airships
{
	public sealed class CalsafenAirshipConfigHolder
	{
		public ConfigEntry<bool> Enabled { get; }

		public ConfigEntry<bool> EnableCalsafenBalloon { get; }

		public ConfigEntry<bool> EnableCalsafenAirship { get; }

		public ConfigEntry<bool> EnableCalsafenSkyCaravel { get; }

		public ConfigEntry<bool> EnableCalsafenRunebroom { get; }

		public ConfigEntry<bool> EnableCoreRecipes { get; }

		public ConfigEntry<bool> EnableAirshipDebugLogs { get; }

		public ConfigEntry<float> FuelInterval { get; }

		public ConfigEntry<float> LiftForce { get; }

		public ConfigEntry<float> CruiseForce { get; }

		public ConfigEntry<float> TurnSpeed { get; }

		/// <summary>
		/// BepInEx finds stored values by section and key, so renaming a key here drops any value a
		/// user has already saved under the old one.
		/// </summary>
		public CalsafenAirshipConfigHolder(ConfigFile config)
		{
			Enabled = config.Bind("Airships", "Enabled", defaultValue: true, "Register Calsafen airships and Ancient Core fuel.");
			EnableCalsafenBalloon = config.Bind("Airships", "EnableCalsafenBalloon", defaultValue: true, "Expose Calsafen Balloon build recipe. Safe prefab registration remains enabled for existing worlds.");
			EnableCalsafenAirship = config.Bind("Airships", "EnableCalsafenAirship", defaultValue: true, "Expose Calsafen Airship build recipe. Safe prefab registration remains enabled for existing worlds.");
			EnableCalsafenSkyCaravel = config.Bind("Airships", "EnableCalsafenSkyCaravel", defaultValue: true, "Expose Calsafen Sky Caravel build recipe. Safe prefab registration remains enabled for existing worlds.");
			EnableCalsafenRunebroom = config.Bind("Airships", "EnableCalsafenRunebroom", defaultValue: true, "Expose Calsafen Runebroom build recipe. Safe prefab registration remains enabled for existing worlds.");
			EnableCoreRecipes = config.Bind("Airships", "EnableCoreRecipes", defaultValue: true, "Expose Ancient/Warpstone/Mithril/Meteorite Core crafting recipes.");
			EnableAirshipDebugLogs = config.Bind("Debug", "EnableAirshipDebugLogs", defaultValue: false, "Enable verbose Calsafen airship startup/runtime diagnostic logs.");
			// From here on, debug logging follows this entry. Before this call,
			// CalsafenAirshipDebug logs nothing.
			CalsafenAirshipDebug.Configure(EnableAirshipDebugLogs);
			// Allowed range is 5 to 300 seconds. The default of 30 is one Ancient Core for every
			// 30 seconds of piloted flight.
			FuelInterval = config.Bind("Airships", "Fuel consumption interval", 30f, new ConfigDescription("Seconds of piloted flight per Ancient Core.", new AcceptableValueRange<float>(5f, 300f)));
			LiftForce = config.Bind("Airships", "Lift force", 18f, new ConfigDescription("Vertical force while piloting a fueled airship.", new AcceptableValueRange<float>(1f, 100f)));
			CruiseForce = config.Bind("Airships", "Cruise force", 10f, new ConfigDescription("Forward and reverse force while piloting.", new AcceptableValueRange<float>(1f, 100f)));
			TurnSpeed = config.Bind("Airships", "Turn speed", 55f, new ConfigDescription("Yaw speed while piloting.", new AcceptableValueRange<float>(5f, 180f)));
		}

		/// <summary>
		/// Only these four exact names are gated. Any other name, including one with a suffix,
		/// returns true, so its recipe stays enabled.
		/// </summary>
		public bool IsVehicleRecipeEnabled(string prefabName)
		{
			return prefabName switch
			{
				"Calsafen_AirShipOne" => EnableCalsafenBalloon.Value, 
				"Calsafen_AirShipTwo" => EnableCalsafenAirship.Value, 
				"Calsafen_AirShipThree" => EnableCalsafenSkyCaravel.Value, 
				"Calsafen_MagicBroom" => EnableCalsafenRunebroom.Value, 
				_ => true, 
			};
		}

		/// <summary>
		/// Capacities are fixed here and not read from config. For example, "Calsafen_AirShipTwo"
		/// gives 500, and an unknown name gives 300, the same as the balloon.
		/// </summary>
		public int FuelCapacity(string prefabName)
		{
			return prefabName switch
			{
				"Calsafen_AirShipOne" => 300, 
				"Calsafen_AirShipTwo" => 500, 
				"Calsafen_AirShipThree" => 500, 
				"Calsafen_MagicBroom" => 200, 
				_ => 300, 
			};
		}
	}
}

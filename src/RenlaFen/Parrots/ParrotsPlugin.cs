/*
 * Holds the parrot feature's shared static state: the log source, the animator controller, BepInEx
 * config entries and a fixed list of food item names. ParrotRegistry.Register calls Configure once
 * it has built ParrotConfig, and Configure binds each entry under numbered sections of the host
 * plugin's config file. RegisterLocalizations forwards to ParrotOriginalLocalization and records
 * that it ran.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace RenlaFen.Parrots
{
    internal static class ParrotsPlugin
    {
        internal static ManualLogSource ParrotsLogger;
        internal static RuntimeAnimatorController CachedAnimatorController;
        /// <summary>
        /// Set once Register returns, whether or not any backend accepted the words, so it only
        /// records that registration was attempted.
        /// </summary>
        internal static bool s_localizationsRegistered;

        public static ConfigEntry<KeyCode> ShoulderKey;
        public static ConfigEntry<float>   ShoulderHoldTime;
        public static ConfigEntry<float>   TamingTime;
        public static ConfigEntry<float>   HatchTime;
        public static ConfigEntry<bool>    BreedingEnabled;
        public static ConfigEntry<int>     MaxParrotsNearby;
        public static ConfigEntry<float>   PregnancyDuration;

        /// <summary>
        /// Each entry is bound only while its field is null, so a repeat call keeps the existing
        /// entries. The logger and controller, by contrast, are overwritten on every call.
        /// </summary>
        internal static void Configure(RenlaFenPlugin plugin, ParrotConfig config, RuntimeAnimatorController animatorController)
        {
            ParrotsLogger = plugin.ParrotLog;
            CachedAnimatorController = animatorController;

            if (ShoulderKey == null) ShoulderKey = plugin.Config.Bind("2 - Shoulder Parrot", "Mount Key", KeyCode.G, "Key to mount/dismount parrot on your shoulder");
            if (ShoulderHoldTime == null) ShoulderHoldTime = plugin.Config.Bind("2 - Shoulder Parrot", "Hold Threshold", 0.4f, new ConfigDescription("Seconds to hold mount key for shoulder perch (short press = call to land nearby)", new AcceptableValueRange<float>(0.2f, 1.0f)));

            // Defaults come from ParrotConfig on the first bind, but BepInEx keeps a value already
            // saved in the config file. The range also bounds the value: a ParrotConfig taming
            // time of 1000 would be held to 600.
            if (TamingTime == null) TamingTime = plugin.Config.Bind("3 - Taming", "Taming Time", config.ParrotTamingTime.Value, new ConfigDescription("Seconds to tame a parrot while fed", new AcceptableValueRange<float>(30f, 600f)));

            if (HatchTime == null) HatchTime = plugin.Config.Bind("4 - Egg", "Hatch Time", config.EggHatchSeconds.Value, new ConfigDescription("Seconds for a dropped parrot egg to hatch", new AcceptableValueRange<float>(10f, 600f)));

            if (BreedingEnabled == null) BreedingEnabled = plugin.Config.Bind("5 - Breeding", "Enabled", config.EnableParrotBreeding.Value, "Allow tamed parrots to breed when fed and near a partner");
            if (MaxParrotsNearby == null) MaxParrotsNearby = plugin.Config.Bind("5 - Breeding", "Max Nearby", 4, new ConfigDescription("Max parrots within range before breeding stops", new AcceptableValueRange<int>(1, 20)));
            if (PregnancyDuration == null) PregnancyDuration = plugin.Config.Bind("5 - Breeding", "Pregnancy Duration", 600f, new ConfigDescription("Seconds of pregnancy before offspring spawns", new AcceptableValueRange<float>(60f, 3600f)));
        }

        internal static void RegisterLocalizations()
        {
            ParrotOriginalLocalization.Register();
            s_localizationsRegistered = true;
        }

        /// <summary>
        /// Four fixed item names, set when the class loads.
        /// </summary>
        internal static readonly string[] FoodItemNames = new[] { "Blueberries", "Raspberry", "Carrot", "Turnip" };
    }
}

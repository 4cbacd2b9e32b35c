/*
 * Wires the parrot content into the game through Jotunn at startup. ParrotRegistry builds its
 * config and asset loader from the host plugin. Unless parrots are disabled, Register then
 * publishes the config to ParrotRuntimeUtil, loads the animator controller and passes both to
 * ParrotsPlugin. After that it registers backend prefabs, the egg item and the live creature, each
 * gated by its own config switch. ParrotRuntimeUtil exposes the config statically so Harmony patch
 * classes, which have no instance, can read it.
 */
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenlaFen.Parrots
{
    internal static class ParrotRuntimeUtil
    {
        /// <summary>
        /// Stays null until Register runs with parrots enabled. The ComponentInfo diagnostic's
        /// Prepare treats null as debug logging being off.
        /// </summary>
        internal static ParrotConfig Config { get; private set; }

        internal static void Configure(ParrotConfig config)
        {
            Config = config;
        }
    }

    public sealed class ParrotRegistry
    {
        private readonly ManualLogSource _log;
        private readonly ParrotConfig _config;
        private readonly ParrotAssetLoader _loader;
        private readonly RenlaFenPlugin _plugin;
        /// <summary>
        /// Tries the full asset path first, then the short name. It stays null if neither loads,
        /// and that null is passed on to ParrotsPlugin unchanged.
        /// </summary>
        public static RuntimeAnimatorController CachedAnimatorController { get; private set; }

        public ParrotRegistry(RenlaFenPlugin plugin)
        {
            _plugin = plugin;
            _log = plugin.ParrotLog;
            _config = new ParrotConfig(plugin.Config);
            _loader = new ParrotAssetLoader(_log);
        }

        public void Register()
        {
            if (!_config.EnableParrots.Value)
            {
                ParrotDebugLog.Info(_log, "[CalsafenParrots] Disabled by config. No Parrots assets registered.");
                return;
            }

            // Published before any other step so later readers of ParrotRuntimeUtil.Config see
            // this same instance.
            ParrotRuntimeUtil.Configure(_config);
            _config.LogAndMigrate(_log);
            if (_config.EnableParrotDebugLogs.Value) _loader.LogBundleInventory();

            CachedAnimatorController = _loader.LoadAsset<RuntimeAnimatorController>("Assets/Animations/PR_ParrotAnimator.controller")
                ?? _loader.LoadAsset<RuntimeAnimatorController>("PR_ParrotAnimator");
            ParrotsPlugin.Configure(_plugin, _config, CachedAnimatorController);
            ParrotBreedingAudit.LogConfig(_log, _config);

            // Backend prefabs are added whatever the egg and gameplay switches say, as long as
            // parrots are enabled.
            RegisterBackendPrefabs();
            if (_config.EnableParrotEgg.Value) RegisterParrotEgg();
            if (_config.EnableParrotGameplay.Value)
            {
                RegisterParrotCreature();
                ParrotDebugLog.Info(_log, "[CalsafenParrots] Live PR_Parrot1 registered through Jotunn CreatureManager. Original Character/Humanoid/MonsterAI/Tameable stack preserved.");
            }
            else
            {
                ParrotDebugLog.Info(_log, "[CalsafenParrots] EnableParrotGameplay=false. PR_Parrot1 creature was not registered; no placeholder/hybrid creature is created.");
            }
        }

        private void RegisterBackendPrefabs()
        {
            // These prefabs are registered with Jotunn PrefabManager.
            foreach (var prefabName in ParrotAssets.BackendPrefabs)
            {
                var prefab = _loader.LoadPrefab(prefabName);
                PrefabManager.Instance.AddPrefab(prefab);
                if (_config.EnableParrotDebugLogs.Value)
                {
                    ParrotDebugLog.Info(_log, "[CalsafenParrots] Registered backend prefab through Jotunn PrefabManager: " + prefabName);
                }
            }
        }

        private void RegisterParrotEgg()
        {
            // Name and Description are localization tokens; their English text is supplied by
            // ParrotOriginalLocalization.
            var eggConfig = new ItemConfig
            {
                Name = "$item_parrotegg",
                Description = "$item_parrotegg_desc",
                Amount = 1,
                Enabled = false
            };
            var added = ItemManager.Instance.AddItem(new CustomItem(_loader.LoadBundle(), "PR_ParrotEgg", true, eggConfig));
            ParrotDebugLog.Info(_log, string.Format("[CalsafenParrots] PR_ParrotEgg Jotunn ItemManager registration registered={0}.", added));
        }

        private void RegisterParrotCreature()
        {
            var creatureConfig = new CreatureConfig
            {
                Name = "Macaw",
                Faction = Character.Faction.ForestMonsters
            };
            var added = CreatureManager.Instance.AddCreature(new CustomCreature(_loader.LoadBundle(), "PR_Parrot1", true, creatureConfig));
            ParrotDebugLog.Info(_log, string.Format("[CalsafenParrots] PR_Parrot1 Jotunn CreatureManager registration registered={0}.", added));
        }

        /// <summary>
        /// Recognises the egg by shared name or by drop prefab name. For example, a shared name of
        /// "Parrot Egg" contains a space, so the case-insensitive "parrotegg" search misses it and
        /// only the exact comparison catches it. A name like "pr_parrotegg" is caught by the
        /// search. A null m_shared or a missing drop prefab becomes an empty string, which matches
        /// nothing.
        /// </summary>
        internal static bool IsParrotEggItem(ItemDrop.ItemData itemData)
        {
            if (itemData == null)
            {
                return false;
            }

            var shared = itemData.m_shared?.m_name ?? string.Empty;
            // Unity's implicit bool conversion treats a destroyed prefab as false, so that case
            // also yields an empty string.
            var drop = itemData.m_dropPrefab ? itemData.m_dropPrefab.name : string.Empty;
            return shared == "$item_parrotegg"
                || shared == "Parrot Egg"
                || shared == "PR_ParrotEgg"
                || shared.IndexOf("parrotegg", System.StringComparison.OrdinalIgnoreCase) >= 0
                || drop == "PR_ParrotEgg";
        }
    }
}

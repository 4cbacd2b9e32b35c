/*
 * Adds parrot support to a BepInEx game mod: reflection wrappers for taming and follow calls, a
 * string hash helper, the bound config section with a one-time migration of old timing defaults,
 * config-gated debug logging, and an egg component that hatches into a parrot. The egg component
 * reads its hatch time through the plugin's config entry and logs through ParrotDebugLog.
 * ParrotDebugLog in turn reads its switch from the runtime config. An egg counts only the whole
 * seconds it spends at rest, stores that count on its network object, and replaces itself with a
 * tamed parrot once the count reaches the hatch time.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RenlaFen.Parrots
{
    /// <summary>
    /// Each member is looked up once by name when the class is first used, and is null when the
    /// game type has no member with that exact signature, so every wrapper checks for null before
    /// using it.
    /// </summary>
    internal static class ParrotCompat
    {
        private static readonly MethodInfo TameMethod =
            typeof(Tameable).GetMethod("Tame", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);

        private static readonly MethodInfo GetTamenessMethod =
            typeof(Tameable).GetMethod("GetTameness", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);

        private static readonly MethodInfo SetFollowTargetMethod =
            typeof(MonsterAI).GetMethod("SetFollowTarget", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(GameObject) }, null);

        private static readonly FieldInfo FollowField =
            typeof(MonsterAI).GetField("m_follow", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Does nothing when the Tame method was not found.
        /// </summary>
        internal static void TameSafe(Tameable tameable)
        {
            TameMethod?.Invoke(tameable, null);
        }

        internal static float GetTamenessSafe(Tameable tameable)
        {
            // Returns 0 when there is no tameable, when the method was not found, or when the call
            // returns something other than a float.
            if (tameable == null || GetTamenessMethod == null)
            {
                return 0f;
            }

            object result = GetTamenessMethod.Invoke(tameable, null);
            return result is float f ? f : 0f;
        }

        /// <summary>
        /// Prefers the game's SetFollowTarget method; when that is not found, it writes the
        /// m_follow field directly instead, and when neither is found it does nothing.
        /// </summary>
        internal static void SetFollowTargetSafe(MonsterAI ai, GameObject target)
        {
            if (ai == null)
            {
                return;
            }

            if (SetFollowTargetMethod != null)
            {
                SetFollowTargetMethod.Invoke(ai, new object[] { target });
                return;
            }

            FollowField?.SetValue(ai, target);
        }

        /// <summary>
        /// Reads m_follow directly and gives null when the AI or field is missing, or when the
        /// stored value is not a GameObject.
        /// </summary>
        internal static GameObject GetFollowTargetSafe(MonsterAI ai)
        {
            return ai == null || FollowField == null ? null : FollowField.GetValue(ai) as GameObject;
        }
    }

    internal static class ParrotStringExtensions
    {
        /// <summary>
        /// Computes a djb2-style hash: each character multiplies the running value by 33 (shift
        /// plus add) and XORs in the character code, letting the int wrap on overflow in an
        /// unchecked context. For "A" (65): 5381*33 = 177573, and 177573 ^ 65 = 177636.
        /// </summary>
        internal static int GetStableHashCode(this string text)
        {
            int hash = 5381;
            if (text == null)
            {
                // A null string hashes to the seed 5381, the same value as the empty string.
                return hash;
            }

            foreach (char c in text)
            {
                hash = ((hash << 5) + hash) ^ c;
            }

            return hash;
        }
    }

    /// <summary>
    /// Binds every Parrots entry in the given config file. Where a range is given, BepInEx keeps
    /// the stored value within it.
    /// </summary>
    public sealed class ParrotConfig
    {
        public ConfigEntry<bool> EnableParrots { get; }
        public ConfigEntry<bool> EnableParrotEgg { get; }
        public ConfigEntry<bool> EnableParrotGameplay { get; }
        public ConfigEntry<bool> EnableParrotEggHatching { get; }
        public ConfigEntry<bool> EnableParrotTaming { get; }
        public ConfigEntry<bool> EnableParrotBreeding { get; }
        public ConfigEntry<bool> EnableShoulderParrot { get; }
        public ConfigEntry<bool> EnableParrotWorldSpawns { get; }
        public ConfigEntry<float> EggHatchSeconds { get; }
        public ConfigEntry<float> ParrotTamingTime { get; }
        public ConfigEntry<string> AllowedParrotFoods { get; }
        public ConfigEntry<string> ShoulderHotkey { get; }
        public ConfigEntry<string> ParrotFollowHotkey { get; }
        public ConfigEntry<float> ParrotGroundVisualYOffset { get; }
        public ConfigEntry<float> ParrotShoulderOffsetX { get; }
        public ConfigEntry<float> ParrotShoulderOffsetY { get; }
        public ConfigEntry<float> ParrotShoulderOffsetZ { get; }
        public ConfigEntry<float> ParrotShoulderRotX { get; }
        public ConfigEntry<float> ParrotShoulderRotY { get; }
        public ConfigEntry<float> ParrotShoulderRotZ { get; }
        public ConfigEntry<float> ParrotReturnDistance { get; }
        public ConfigEntry<float> ParrotTeleportDistance { get; }
        public ConfigEntry<bool> EnableParrotDebugLogs { get; }
        public ConfigEntry<bool> OldDefaultsMigrated { get; }

        public ParrotConfig(ConfigFile config)
        {
            EnableParrots = config.Bind("Parrots", "EnableParrots", true, "Register Calsafen Parrots prefabs.");
            EnableParrotEgg = config.Bind("Parrots", "EnableParrotEgg", true, "Register PR_ParrotEgg as a safe ItemDrop.");
            EnableParrotGameplay = config.Bind("Parrots", "EnableParrotGameplay", true, "Enable live PR_Parrot1 gameplay systems.");
            EnableParrotEggHatching = config.Bind("Parrots", "EnableParrotEggHatching", true, "Allow dropped PR_ParrotEgg items to hatch. When gameplay is disabled, hatching uses a safe visual PR_Parrot1 placeholder.");
            EnableParrotTaming = config.Bind("Parrots", "EnableParrotTaming", true, "Enable safe Calsafen parrot taming. Vanilla Tameable is only used when live gameplay is enabled and stable.");
            EnableParrotBreeding = config.Bind("Parrots", "EnableParrotBreeding", true, "Enable vanilla Procreation breeding for tamed parrots when fed and near a partner.");
            EnableShoulderParrot = config.Bind("Parrots", "EnableShoulderParrot", true, "Enable tamed parrot shoulder perch using the ShoulderHotkey.");
            EnableParrotWorldSpawns = config.Bind("Parrots", "EnableParrotWorldSpawns", false, "Phase 3 placeholder. World spawning is intentionally not implemented in Phase 2.");
            EggHatchSeconds = config.Bind("Parrots", "EggHatchSeconds", 120f, new ConfigDescription("Seconds a dropped PR_ParrotEgg must rest before hatching.", new AcceptableValueRange<float>(5f, 3600f)));
            ParrotTamingTime = config.Bind("Parrots", "ParrotTamingTime", 120f, new ConfigDescription("Seconds required for Calsafen parrot tame progress.", new AcceptableValueRange<float>(30f, 3600f)));
            AllowedParrotFoods = config.Bind("Parrots", "AllowedParrotFoods", "Blueberries,Raspberry,Carrot,Turnip", "Comma-separated internal prefab names accepted by parrots as taming food.");
            ShoulderHotkey = config.Bind("Parrots", "ShoulderHotkey", "G", "Keyboard key used to perch/release your tamed parrot.");
            ParrotFollowHotkey = config.Bind("Parrots", "ParrotFollowHotkey", "H", "Keyboard key used to toggle Follow/Stay for your tamed parrot.");
            ParrotGroundVisualYOffset = config.Bind("Parrots", "ParrotGroundVisualYOffset", 0.18f, new ConfigDescription("Visual-only Y offset applied to the PR_Parrot1 Visual child while not perched.", new AcceptableValueRange<float>(-1f, 1f)));
            ParrotShoulderOffsetX = config.Bind("Parrots", "ParrotShoulderOffsetX", 0.18f, new ConfigDescription("Local shoulder X offset for perched parrots.", new AcceptableValueRange<float>(-1f, 1f)));
            ParrotShoulderOffsetY = config.Bind("Parrots", "ParrotShoulderOffsetY", 0.18f, new ConfigDescription("Local shoulder Y offset for perched parrots.", new AcceptableValueRange<float>(-1f, 1f)));
            ParrotShoulderOffsetZ = config.Bind("Parrots", "ParrotShoulderOffsetZ", -0.08f, new ConfigDescription("Local shoulder Z offset for perched parrots.", new AcceptableValueRange<float>(-1f, 1f)));
            ParrotShoulderRotX = config.Bind("Parrots", "ParrotShoulderRotX", 0f, new ConfigDescription("Local shoulder X rotation for perched parrots.", new AcceptableValueRange<float>(-180f, 180f)));
            ParrotShoulderRotY = config.Bind("Parrots", "ParrotShoulderRotY", 85f, new ConfigDescription("Local shoulder Y rotation for perched parrots.", new AcceptableValueRange<float>(-180f, 180f)));
            ParrotShoulderRotZ = config.Bind("Parrots", "ParrotShoulderRotZ", -8f, new ConfigDescription("Local shoulder Z rotation for perched parrots.", new AcceptableValueRange<float>(-180f, 180f)));
            ParrotReturnDistance = config.Bind("Parrots", "ParrotReturnDistance", 25f, new ConfigDescription("Distance where an owned parrot forcefully resumes follow/catch-up.", new AcceptableValueRange<float>(5f, 200f)));
            ParrotTeleportDistance = config.Bind("Parrots", "ParrotTeleportDistance", 100f, new ConfigDescription("Distance where an owned parrot teleports safely near its owner.", new AcceptableValueRange<float>(20f, 500f)));
            EnableParrotDebugLogs = config.Bind("Parrots", "EnableParrotDebugLogs", false, "Enable verbose Calsafen parrot diagnostics.");
            OldDefaultsMigrated = config.Bind("Parrots", "OldDefaultsMigrated", false, "Set after the first launch; old EggHatchSeconds and ParrotTamingTime defaults are then left as they are.");

            // These five entries are overwritten after binding, so whatever the config file holds
            // for them is replaced by these values each time the object is built.
            EnableShoulderParrot.Value = true;
            EnableParrotWorldSpawns.Value = false;
            EnableParrotGameplay.Value = true;
            EnableParrotEggHatching.Value = true;
            EnableParrotTaming.Value = true;
        }

        /// <summary>
        /// Splits on commas, trims each piece and drops blank ones: "Blueberries, ,Carrot " gives
        /// ["Blueberries", "Carrot"]. A null setting is treated as empty, and yields an empty
        /// array.
        /// </summary>
        public string[] FoodPrefabs()
        {
            return (AllowedParrotFoods.Value ?? string.Empty)
                .Split(',')
                .Select(food => food.Trim())
                .Where(food => !string.IsNullOrWhiteSpace(food))
                .ToArray();
        }

        /// <summary>
        /// Runs the migration only while OldDefaultsMigrated is false, then sets that flag in every
        /// case. Each later launch leaves the timings untouched, even if they match an old default.
        /// </summary>
        public void LogAndMigrate(ManualLogSource log)
        {
            bool migrated = false;

            // EggHatchSeconds migration/default handling.
            if (!OldDefaultsMigrated.Value && EggHatchSeconds.Value == 300f)
            {
                // Only the exact old value 300 is replaced; a first-launch value of, say, 250 is
                // kept.
                EggHatchSeconds.Value = 120f;
                migrated = true;
                ParrotDebugLog.Info(log, "[CalsafenParrots] Migrated old default EggHatchSeconds=300 to new default 120.");
            }

            // ParrotTamingTime migration/default handling.
            if (!OldDefaultsMigrated.Value && (ParrotTamingTime.Value == 600f || ParrotTamingTime.Value == 300f))
            {
                // The old value is captured before the overwrite so the log can report it. A
                // first-launch value of 600 or 300 becomes 120, while 450 stays as it is.
                float oldValue = ParrotTamingTime.Value;
                ParrotTamingTime.Value = 120f;
                migrated = true;
                ParrotDebugLog.Info(log, $"[CalsafenParrots] Migrated old default ParrotTamingTime={oldValue} to new default 120.");
            }

            // Set unconditionally, so the migration above happens at most once per config file.
            OldDefaultsMigrated.Value = true;
            if (migrated)
            {
                ParrotDebugLog.Info(log, "[CalsafenParrots] Old Parrots config defaults were updated once. If you want custom timings, edit the config file after this launch.");
            }

            if (EnableParrotDebugLogs.Value)
            {
                ParrotDebugLog.Info(log, $"[CalsafenParrots] Config EggHatchSeconds={EggHatchSeconds.Value} ParrotTamingTime={ParrotTamingTime.Value}");
                ParrotDebugLog.Info(log, $"[CalsafenParrots] Using config value EggHatchSeconds={EggHatchSeconds.Value} from config file.");
                ParrotDebugLog.Info(log, $"[CalsafenParrots] Using ParrotTamingTime={ParrotTamingTime.Value}");
            }
        }
    }

    internal static class ParrotDebugLog
    {
        /// <summary>
        /// False when the runtime config is not yet available, so messages logged before it exists
        /// are dropped.
        /// </summary>
        public static bool Enabled => ParrotRuntimeUtil.Config?.EnableParrotDebugLogs.Value ?? false;
        public static void Info(ManualLogSource log, object message) { if (Enabled) log?.LogInfo(message); }
        public static void Unity(object message) { if (Enabled) Debug.Log(message); }
    }

    /// <summary>
    /// Sits on the egg's dropped item and hatches it once the item has rested long enough.
    /// </summary>
    public class ParrotEggHatch : MonoBehaviour
    {
        /// <summary>
        /// ZDO key holding the whole seconds this egg has spent at rest; since it lives on the
        /// network object, progress carries over between owners and reloads.
        /// </summary>
        internal const string ZdoKey = "PR_HatchTimer";
        /// <summary>
        /// Falls back to 120 seconds when the plugin's config entry is not available.
        /// </summary>
        internal static float HatchTime => ParrotsPlugin.HatchTime?.Value ?? 120f;
        
        private ZNetView m_nview;
        private ItemDrop m_itemDrop;
        /// <summary>
        /// Local accumulator of physics time since the last one-second tick; it is not stored on
        /// the network object.
        /// </summary>
        private float m_updateTimer;

        void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_itemDrop = GetComponent<ItemDrop>();
            
            if (m_nview != null && m_nview.IsValid())
            {
                 // Writes the stored value back to itself (0 when absent), so the key exists on
                 // the ZDO from the start.
                 m_nview.GetZDO().Set(ZdoKey, m_nview.GetZDO().GetFloat(ZdoKey, 0f));
            }
        }

        void FixedUpdate()
        {
            // Only the owner advances the timer, which keeps the shared ZDO value from being
            // counted by several clients at once.
            if (m_nview == null || !m_nview.IsValid()) return;
            if (!m_nview.IsOwner()) return;

            var rb = m_itemDrop != null ? m_itemDrop.GetComponent<Rigidbody>() : null;
            // Counting happens only while the item's rigidbody is asleep, i.e. resting. A moving
            // egg, or one with no Rigidbody, pauses without losing progress.
            if (rb == null || !rb.IsSleeping()) return;

            m_updateTimer += Time.fixedDeltaTime;
            // Time adds up across fixed steps; at fixedDeltaTime 0.02 it takes 50 resting steps to
            // reach one second. Any amount over 1 is discarded by the reset.
            if (m_updateTimer < 1f) return;
            m_updateTimer = 0f;
            
            float timer = m_nview.GetZDO().GetFloat(ZdoKey, 0f);
            // Adds exactly one second per tick, whatever the time that really passed. With
            // HatchTime 120, the egg hatches on the 120th resting tick.
            timer += 1f;
            m_nview.GetZDO().Set(ZdoKey, timer);

            if (timer >= HatchTime) Hatch();
        }

        /// <summary>
        /// Plays the spawn effect if that prefab exists, spawns PR_Parrot1 half a unit above the
        /// egg, tames it, and then removes the egg.
        /// </summary>
        void Hatch()
        {
            ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger, "Parrot egg hatching!");
            
            Vector3 pos = transform.position;

            ZNetScene scene = ZNetScene.instance;
            GameObject vfx = scene != null ? scene.GetPrefab("vfx_spawn") : null;
            if (vfx != null)
            {
                Instantiate(vfx, pos, Quaternion.identity);
            }

            // Spawn the macaw using its prefab name from ZNetScene
            GameObject macawPrefab = scene != null ? scene.GetPrefab("PR_Parrot1") : null;
            
            if (macawPrefab != null)
            {
                // Spawning half a unit up starts the parrot just above the egg's spot.
                GameObject macaw = Instantiate(macawPrefab, pos + Vector3.up * 0.5f, Quaternion.identity);
                
                Tameable tame = macaw.GetComponent<Tameable>();
                if (tame != null)
                {
                    // A parrot spawned without a Tameable component is left wild and is given no
                    // command.
                    ParrotCompat.TameSafe(tame);
                    
                    // The parrot is given a command for the nearest player within 30 units; when
                    // no player is that close, the parrot stays tamed but gets no command.
                    Player p = Player.GetClosestPlayer(pos, 30f);
                    if (p != null)
                    {
                        tame.Command(p, false);
                    }
                }
                ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger, "Blue-and-Yellow Macaw hatched (tamed) at " + pos);
            }
            else 
            {
                // When the parrot prefab is missing, the egg is still destroyed below, so its
                // progress is lost.
                ParrotsPlugin.ParrotsLogger.LogError("PR_Parrot1 prefab not found in ZNetScene!");
            }
            
            // Only the owner may destroy a networked object; Hatch is reached only from the owner
            // path of FixedUpdate.
            if (m_nview.IsOwner())
            {
                m_nview.Destroy();
            }
        }
    }
}

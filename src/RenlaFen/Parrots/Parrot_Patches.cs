/*
 * Harmony patches that apply parrot-specific behaviour to game types. Creatures are picked out by
 * the "PR_Parrot1" name prefix and eggs through ParrotRegistry.IsParrotEggItem; all other objects
 * pass through untouched. The patches cover feather drops, level-based tinting, skipping motion
 * updates during owned follow flight, deferred text registration, and faction and hit/death
 * effects. They also cover egg hatching with hover progress, AI tuning with sound wiring, and a
 * replacement food search. Several of them resolve prefabs by name through ZNetScene.instance and
 * skip that work when the scene or the prefab is missing.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace RenlaFen.Parrots
{
    /// <summary>
    /// Patch CharacterDrop.Start for parrots to add drops
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), "Start")]
    internal static class CharacterDrop_Start_ParrotDrops
    {
        /// <summary>
        /// Runs after CharacterDrop.Start and fills drops only for a parrot whose list is null or
        /// empty, so drops already set on the prefab are kept.
        /// </summary>
        static void Postfix(CharacterDrop __instance)
        {
            if (__instance.gameObject.name.StartsWith("PR_Parrot1"))
            {
                // Add drops only if not already configured
                if (__instance.m_drops == null || __instance.m_drops.Count == 0)
                {
                    // Get prefab for drops
                    ZNetScene zNetScene = ZNetScene.instance;
                    // Without ZNetScene or a "Feathers" prefab, a warning is logged and the drop
                    // list stays as it was.
                    GameObject featherPrefab = (zNetScene != null) ? zNetScene.GetPrefab("Feathers") : null;

                    if (featherPrefab == null)
                    {
                        ParrotsPlugin.ParrotsLogger.LogWarning("Feathers prefab not found in ZNetScene");
                        return;
                    }

                    // Replaces the list with one drop: 2 to 4 Feathers at chance 1, not one per
                    // player, with the level multiplier flag set.
                    __instance.m_drops = new System.Collections.Generic.List<CharacterDrop.Drop>
                    {
                        new CharacterDrop.Drop
                        {
                            m_prefab = featherPrefab,
                            m_amountMin = 2,
                            m_amountMax = 4,
                            m_chance = 1f,
                            m_onePerPlayer = false,
                            m_levelMultiplier = true
                        }
                    };

                    ParrotsPlugin.ParrotsLogger.LogDebug("Parrot drops configured: 2-4 Feathers");
                }
            }
        }
    }

    /// <summary>
    /// Patch Character.Start to tint parrots with one or more stars
    /// </summary>
    [HarmonyPatch(typeof(Character), "Start")]
    internal static class Character_Start_ParrotColors
    {
        /// <summary>
        /// The shader property ID is computed once and reused. The two colours are RGBA values for
        /// the level 2 and level 3+ tints.
        /// </summary>
        private static readonly int ColorProp = UnityEngine.Shader.PropertyToID("_Color");
        private static readonly UnityEngine.Color StarOneColor = new UnityEngine.Color(0.4f, 0.85f, 0.3f, 1f);
        private static readonly UnityEngine.Color StarTwoColor = new UnityEngine.Color(0.9f, 0.15f, 0.1f, 1f);

        static void Postfix(Character __instance)
        {
            if (!__instance.gameObject.name.StartsWith("PR_Parrot1")) return;

            // Level 1 is left untinted. Level 2 gets StarOneColor, and level 3 or higher gets
            // StarTwoColor.
            int characterLevel = __instance.GetLevel();
            if (characterLevel <= 1) return;

            Transform visual = __instance.transform.Find("Visual");
            if (visual == null) return;

            SkinnedMeshRenderer renderer = visual.GetComponentInChildren<SkinnedMeshRenderer>();
            if (renderer == null) return;

            // Reading the renderer's existing property block first keeps its other per-renderer
            // overrides, so only _Color changes and the shared material is not edited.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);

            if (characterLevel == 2)
            {
                block.SetColor(ColorProp, StarOneColor);
                renderer.SetPropertyBlock(block);
                ParrotsPlugin.ParrotsLogger.LogDebug("1-star parrot: green variant");
            }
            else if (characterLevel >= 3)
            {
                block.SetColor(ColorProp, StarTwoColor);
                renderer.SetPropertyBlock(block);
                ParrotsPlugin.ParrotsLogger.LogDebug("2-star parrot: scarlet variant");
            }
        }
    }

    /// <summary>
    /// Patch Character.UpdateMotion to skip the original method while the owner
    /// controls a parrot that is in follow flight.
    /// </summary>
    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class Character_UpdateMotion_ParrotFixes
    {
        /// <summary>
        /// Returning false skips Character.UpdateMotion only on the instance whose ZNetView is
        /// owner while the parrot is in follow flight. Non-owners and every other case run the
        /// original.
        /// </summary>
        static bool Prefix(Character __instance)
        {
            if (ParrotFlightBehavior.IsInFollowFlight(__instance))
            {
                ZNetView zn = __instance.GetComponent<ZNetView>();
                if (zn != null && zn.IsOwner())
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Register localisations at FejdStartup.Awake() if they were not registered yet.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), "Awake")]
    internal static class FejdStartup_Awake_DeferredLocalizations
    {
        /// <summary>
        /// Skips when ParrotsPlugin.s_localizationsRegistered is already set. Failures are logged
        /// and swallowed, so FejdStartup.Awake is not interrupted.
        /// </summary>
        static void Postfix()
        {
            if (ParrotsPlugin.s_localizationsRegistered)
                return;
            try
            {
                ParrotsPlugin.RegisterLocalizations();
            }
            catch (System.Exception ex)
            {
                ParrotsPlugin.ParrotsLogger.LogError(
                    "Deferred RegisterLocalizations() failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Patch Humanoid.Awake to set parrot faction and hit/death effects
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "Awake")]
    internal static class Humanoid_Awake_ParrotFaction
    {
        static void Postfix(Humanoid __instance)
        {
            if (!__instance.gameObject.name.StartsWith("PR_Parrot1")) return;

            // Faction and empty default items are set before the ZNetScene check, so they apply
            // even when effects cannot be wired.
            __instance.m_faction = Character.Faction.AnimalsVeg;
            __instance.m_defaultItems = System.Array.Empty<UnityEngine.GameObject>();

            ZNetScene zNetScene = ZNetScene.instance;
            if (zNetScene == null) return;

            GameObject hitSfx = zNetScene.GetPrefab("PR_SFX_Hit");
            // Hit sparks fall back to "vfx_clubhit" when "vfx_HitSparks" is not found.
            GameObject sparkPrefab = zNetScene.GetPrefab("vfx_HitSparks")
                ?? zNetScene.GetPrefab("vfx_clubhit");
            __instance.m_hitEffects = MakeEffects(hitSfx, sparkPrefab);

            GameObject deathSfx = zNetScene.GetPrefab("PR_SFX_Death");
            GameObject boar = zNetScene.GetPrefab("Boar");
            // The death visual is borrowed from the Boar prefab's death effects. If Boar, its
            // Humanoid or its effects are missing, deathVfx is null and only the sound is used.
            GameObject deathVfx = FindVisualEffect(boar == null
                ? null
                : boar.GetComponent<Humanoid>()?.m_deathEffects);
            __instance.m_deathEffects = MakeEffects(deathSfx, deathVfx);

            ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger,
                "Parrot VFX: hit="
                + (sparkPrefab != null ? sparkPrefab.name : "none")
                + ", death="
                + (deathVfx != null ? deathVfx.name : "none"));
        }

        private static GameObject FindVisualEffect(EffectList effects)
        {
            // Returns null for a null list or a null prefab array.
            if (effects?.m_effectPrefabs == null)
            {
                return null;
            }

            foreach (EffectList.EffectData item in effects.m_effectPrefabs)
            {
                // The first entry with a prefab and no AudioSource is taken as the visual effect.
                // Sound-only entries are passed over.
                if (item.m_prefab != null && item.m_prefab.GetComponent<AudioSource>() == null)
                {
                    return item.m_prefab;
                }
            }

            return null;
        }

        /// <summary>
        /// Null prefabs are dropped. For example, a null hitSfx with sparks found gives a one-entry
        /// list, and two nulls give an empty array rather than null.
        /// </summary>
        private static EffectList MakeEffects(params GameObject[] prefabs)
        {
            List<EffectList.EffectData> effects = new List<EffectList.EffectData>();
            foreach (GameObject prefab in prefabs)
            {
                if (prefab != null)
                {
                    effects.Add(new EffectList.EffectData
                    {
                        m_prefab = prefab,
                        m_enabled = true
                    });
                }
            }

            return new EffectList
            {
                m_effectPrefabs = effects.ToArray()
            };
        }
    }

    /// <summary>
    /// Patch Egg hatching behavior - ItemDrop.Awake is a private non-static method
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    internal static class ItemDrop_Awake_ParrotEgg
    {
        static void Postfix(ItemDrop __instance)
        {
            // The component is added only when absent, so an egg prefab that already carries
            // ParrotEggHatch is not given a second one.
            if (ParrotRegistry.IsParrotEggItem(__instance.m_itemData))
            {
                // Add egg hatching component if not present
                if (__instance.GetComponent<ParrotEggHatch>() == null)
                {
                    __instance.gameObject.AddComponent<ParrotEggHatch>();
                }
            }
        }
    }

    /// <summary>
    /// Patch ItemDrop.GetHoverText to show hatching progress of parrot eggs
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), "GetHoverText")]
    internal static class ItemDrop_GetHoverText_EggProgress
    {
        static void Postfix(ItemDrop __instance, ref string __result)
        {
            if (!ParrotRegistry.IsParrotEggItem(__instance.m_itemData)) return;

            ZNetView zNetView = __instance.GetComponent<ZNetView>();
            if (zNetView == null || !zNetView.IsValid()) return;

            // Elapsed time comes from the egg's ZDO under ParrotEggHatch.ZdoKey and defaults to 0.
            // For example, elapsed 450 with HatchTime 1800 gives 25, and the hover text gains an
            // orange "Hatching: 25%" line.
            float elapsedTime = zNetView.GetZDO().GetFloat(ParrotEggHatch.ZdoKey, 0f);
            float hatchTime = ParrotEggHatch.HatchTime;

            if (elapsedTime >= 0f)
            {
                float progress = Mathf.Clamp01(elapsedTime / hatchTime) * 100f;
                // This resolves to the Localization class in this namespace, which maps the key to
                // "Hatching".
                string hatchingText = Localization.instance.Localize("$parrot_hatching");
                __result += string.Format("\n<color=#FFA500>{0}: {1:F0}%</color>", hatchingText, progress);
            }
        }
    }

    /// <summary>
    /// Patch MonsterAI.Awake to set up parrot behavior
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "Awake")]
    internal static class MonsterAI_Awake_ParrotSetup
    {
        /// <summary>
        /// Runs after MonsterAI.Awake for parrots only. It applies the AI values, logs the
        /// character's fly speeds and repairs the animator, then adds ParrotFlightBehavior if it is
        /// not already present.
        /// </summary>
        static void Postfix(MonsterAI __instance)
        {
            if (!__instance.gameObject.name.StartsWith("PR_Parrot1")) return;

            SetupParrotAI(__instance);
            SetupParrotCharacter(__instance);
            FixAnimatorController(__instance);
            if (__instance.GetComponent<ParrotFlightBehavior>() == null)
            {
                __instance.gameObject.AddComponent<ParrotFlightBehavior>();
            }
        }

        /// <summary>
        /// Reassigns the cached animator controller when the parrot's Animator has none.
        /// </summary>
        private static void FixAnimatorController(MonsterAI ai)
        {
            // Expects the Animator on a child named "Visual". Without that child or Animator,
            // nothing is changed.
            Transform visual = ai.transform.Find("Visual");
            if (visual == null) return;
            Animator animator = visual.GetComponent<Animator>();
            if (animator == null) return;

            // The cached controller is assigned only when the Animator has none, so a controller
            // set on the prefab is never replaced.
            if (animator.runtimeAnimatorController == null && ParrotsPlugin.CachedAnimatorController != null)
            {
                animator.runtimeAnimatorController = ParrotsPlugin.CachedAnimatorController;
                ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger,
                    "[ParrotPatches] Fixed missing AnimatorController: assigned '"
                    + ParrotsPlugin.CachedAnimatorController.name + "' "
                    + string.Format("({0} clips)", ParrotsPlugin.CachedAnimatorController.animationClips.Length));
            }
            else if (animator.runtimeAnimatorController == null)
            {
                ParrotsPlugin.ParrotsLogger.LogWarning(
                    "[ParrotPatches] Animator has no controller AND no cached controller available!");
            }
        }

        private static void SetupParrotAI(MonsterAI ai)
        {
            // Food is searched for every 2 seconds and can be eaten from within 2 units. Player
            // hunting, attacks on player objects and interception are all turned off.
            ai.m_consumeRange = 2f;
            ai.m_consumeSearchInterval = 2f;
            ai.m_enableHuntPlayer = false;     // Parrots don't hunt players
            ai.m_attackPlayerObjects = false;
            ai.m_interceptTimeMax = 0f;
            ai.m_interceptTimeMin = 0f;
            ai.m_maxChaseDistance = 1f;        // Minimal chase
            ai.m_fleeIfNotAlerted = true;
            // Fleeing is enabled when not alerted, and the low-health flee threshold is set to 1.
            ai.m_fleeIfLowHealth = 1f;

            // Parrots are very alert: detect threats from afar
            ai.m_viewRange = 10f;
            ai.m_viewAngle = 90f;
            ai.m_hearRange = 6f;
            ai.m_alertRange = 5f;

            // SFX wiring: PR_SFX_* prefabs from mar_parrots AssetBundle
            ZNetScene zNetScene = ZNetScene.instance;
            // Sounds are wired only when ZNetScene exists and the named prefab is found. Otherwise
            // the prefab's existing idle and alert effects stay in place.
            if (zNetScene != null)
            {
                // Idle chirp
                GameObject chirpPrefab = zNetScene.GetPrefab("PR_SFX_Chirp");
                if (chirpPrefab != null)
                {
                    EffectList chirp = new EffectList();
                    chirp.m_effectPrefabs = new EffectList.EffectData[]
                    {
                        new EffectList.EffectData
                        {
                            m_prefab = chirpPrefab,
                            m_enabled = true
                        }
                    };
                    ai.m_idleSound = chirp;
                    // The idle chirp is offered every 8 seconds with a 0.5 chance.
                    ai.m_idleSoundInterval = 8f;
                    ai.m_idleSoundChance = 0.5f;
                    ParrotsPlugin.ParrotsLogger.LogDebug(
                        "Parrot SFX: idle chirp wired (every 8s, 50% chance)");
                }

                // Alerted squawk
                GameObject squawkPrefab = zNetScene.GetPrefab("PR_SFX_Squawk");
                if (squawkPrefab != null)
                {
                    EffectList squawk = new EffectList();
                    squawk.m_effectPrefabs = new EffectList.EffectData[]
                    {
                        new EffectList.EffectData
                        {
                            m_prefab = squawkPrefab,
                            m_enabled = true
                        }
                    };
                    ai.m_alertedEffects = squawk;
                    ParrotsPlugin.ParrotsLogger.LogDebug(
                        "Parrot SFX: alerted squawk wired");
                }
            }

            ParrotsPlugin.ParrotsLogger.LogDebug(
                "Parrot AI configured: randomFly=true, range=60, airDuration=45, altitude=prefab(5/15/3), consumeSearchInterval=2, fleeIfNotAlerted=true, viewRange=10");
        }

        private static void SetupParrotCharacter(MonsterAI ai)
        {
            // Nothing is modified here; the prefab's fly speeds are only logged.
            Character character = ai.GetComponent<Character>();
            if (character == null) return;

            ParrotsPlugin.ParrotsLogger.LogDebug(
                string.Format("Parrot Character: keeping prefab fly speeds (slow={0}, fast={1}, turn={2}, accel={3})",
                    character.m_flySlowSpeed, character.m_flyFastSpeed,
                    character.m_flyTurnSpeed, character.m_acceleration));
        }

    }

    /// <summary>
    /// Patch MonsterAI.FindClosestConsumableItem so that flying parrots find no food,
    /// and otherwise pick the closest valid item matching one of the consume items.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "FindClosestConsumableItem")]
    internal static class MonsterAI_FindClosestConsumableItem_ParrotFix
    {
        /// <summary>
        /// Replaces the original for parrots. While flying, the result is null. Otherwise items on
        /// the "item" layer within maxRange are checked against m_consumeItems.
        /// </summary>
        static bool Prefix(MonsterAI __instance, float maxRange, ref ItemDrop __result)
        {
            if (!__instance.gameObject.name.StartsWith("PR_Parrot1"))
                return true;

            Character ch = __instance.GetComponent<Character>();
            if (ch != null && ch.m_flying)
            {
                __result = null;
                return false;
            }

            int mask = LayerMask.GetMask("item");
            Collider[] hits = Physics.OverlapSphere(
                __instance.transform.position, maxRange, mask);

            ItemDrop closest = null;
            // Starts from a large sentinel distance so the first matching item always becomes the
            // closest.
            float closestDist = 999999f;

            foreach (var collider in hits)
            {
                // A collider must have an attached Rigidbody carrying an ItemDrop with a valid
                // ZNetView to be considered.
                if (collider.attachedRigidbody == null) continue;
                ItemDrop item = collider.attachedRigidbody.GetComponent<ItemDrop>();
                if (item == null) continue;
                ZNetView nz = item.GetComponent<ZNetView>();
                if (nz == null || !nz.IsValid()) continue;

                foreach (var consumeItem in __instance.m_consumeItems)
                {
                    if (consumeItem == null) continue;
                    // Items are matched on the shared item name. The inner loop breaks after the
                    // first match because further consume entries would give the same distance.
                    if (item.m_itemData.m_shared.m_name !=
                        consumeItem.m_itemData.m_shared.m_name)
                        continue;

                    float dist = Vector3.Distance(
                        item.transform.position, __instance.transform.position);
                    if (dist < closestDist)
                    {
                        closest = item;
                        closestDist = dist;
                    }
                    break;
                }
            }

            // Null when no matching item was found, and the original method is always skipped for
            // parrots.
            __result = closest;
            return false;
        }
    }
}

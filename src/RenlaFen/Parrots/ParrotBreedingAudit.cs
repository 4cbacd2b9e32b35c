/*
 * Writes breeding diagnostics for parrots, and both entry points return at once unless
 * ParrotDebugLog.Enabled is set. LogConfig prints the breeding config values and whether each
 * configured food name resolves to an ObjectDB item. LogParrot audits a parrot instance once: it
 * reads its tamed, fed and level state, reports its Procreation settings, then hands off to
 * LogPartnerDetection. That method scans other parrots and names the first condition that blocks
 * breeding. State reads are wrapped in try/catch so a throwing game call is logged or treated as
 * false instead of stopping the audit.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace RenlaFen.Parrots
{
    internal static class ParrotBreedingAudit
    {
        /// <summary>
        /// Instance IDs already audited. Nothing here removes entries, so each ID is logged at most
        /// once for the life of the process.
        /// </summary>
        private static readonly HashSet<int> LoggedParrots = new HashSet<int>();

        internal static void LogConfig(ManualLogSource log, ParrotConfig config)
        {
            if (!ParrotDebugLog.Enabled)
            {
                return;
            }

            // Plugin config entries that are null print "NULL" instead of throwing. The config
            // argument and its EnableParrotBreeding entry are dereferenced directly, so both must
            // be non-null.
            ParrotDebugLog.Info(log,
                "[CalsafenParrots][BreedingAudit] BreedingEnabled=" + (ParrotsPlugin.BreedingEnabled?.Value.ToString() ?? "NULL")
                + " EnableParrotBreeding=" + config.EnableParrotBreeding.Value
                + " MaxParrotsNearby=" + (ParrotsPlugin.MaxParrotsNearby?.Value.ToString() ?? "NULL")
                + " PregnancyDuration=" + (ParrotsPlugin.PregnancyDuration?.Value.ToString() ?? "NULL")
                + " FoodList=" + string.Join(",", ParrotsPlugin.FoodItemNames));

            LogFoodResolution(log);
        }

        internal static void LogParrot(Tameable tameable)
        {
            if (!ParrotDebugLog.Enabled)
            {
                return;
            }

            if (tameable == null) return;
            GameObject go = tameable.gameObject;
            // Only objects whose name starts with "PR_Parrot1" are audited, which also covers
            // spawned copies such as "PR_Parrot1(Clone)".
            if (go == null || !go.name.StartsWith("PR_Parrot1", StringComparison.Ordinal)) return;

            // Dedup by instance ID — log once per parrot instance, not every frame
            int instanceId = go.GetInstanceID();
            // HashSet.Add returns false for a duplicate ID, which ends the call before any
            // logging.
            if (!LoggedParrots.Add(instanceId)) return;

            ManualLogSource log = ParrotsPlugin.ParrotsLogger;

            Character character = go.GetComponent<Character>();
            Humanoid humanoid = go.GetComponent<Humanoid>();
            MonsterAI ai = go.GetComponent<MonsterAI>();
            Procreation procreation = go.GetComponent<Procreation>();

            bool tamed = false;
            bool fed = false;
            int level = 0;
            // Each read is guarded separately, so one failing read leaves its default (false or 0)
            // and the summary line is still written.
            try
            {
                tamed = character != null && character.IsTamed();
                level = character != null ? character.GetLevel() : 0;
            }
            catch (Exception ex)
            {
                log.LogWarning("[CalsafenParrots][BreedingAudit] Character state read failed name=" + go.name + " error=" + ex.Message);
            }

            try { fed = !tameable.IsHungry(); }
            catch (Exception ex)
            {
                log.LogWarning("[CalsafenParrots][BreedingAudit] Tameable fed state read failed name=" + go.name + " error=" + ex.Message);
            }

            // hasTameable is printed as true unconditionally because tameable was already checked
            // for null above.
            ParrotDebugLog.Info(log,
                "[CalsafenParrots][BreedingAudit] "
                + $"name={go.name} level={level} tamed={tamed} fed={fed} "
                + $"hasTameable={true} hasProcreation={procreation != null} hasMonsterAI={ai != null} "
                + $"hasHumanoid={humanoid != null} hasCharacter={character != null}");

            if (procreation == null)
            {
                // The reason distinguishes three cases: a missing config entry, breeding switched
                // off, or breeding on with the component still absent.
                string reason = ParrotsPlugin.BreedingEnabled == null
                    ? "BreedingEnabled config entry is NULL"
                    : !ParrotsPlugin.BreedingEnabled.Value
                        ? "BreedingEnabled=false at Tameable.Awake"
                        : "BreedingEnabled=true but Procreation was not added";
                log.LogWarning("[CalsafenParrots][BreedingAudit] hasProcreation=false reason=" + reason);
                // Without Procreation there are no ranges to test, so the partner scan is skipped.
                return;
            }

            string offspringName = procreation.m_offspring != null ? procreation.m_offspring.name : "NULL";
            ParrotDebugLog.Info(log,
                "[CalsafenParrots][BreedingAudit] "
                + $"Procreation m_offspring={offspringName} m_maxCreatures={procreation.m_maxCreatures} "
                + $"m_totalCheckRange={procreation.m_totalCheckRange} m_partnerCheckRange={procreation.m_partnerCheckRange} "
                + $"m_pregnancyChance={procreation.m_pregnancyChance} m_pregnancyDuration={procreation.m_pregnancyDuration} "
                + $"m_requiredLovePoints={procreation.m_requiredLovePoints} m_updateInterval={procreation.m_updateInterval}");

            LogPartnerDetection(log, go, character, tameable, procreation);
        }

        private static void LogFoodResolution(ManualLogSource log)
        {
            ObjectDB db = ObjectDB.instance;
            foreach (string foodName in ParrotsPlugin.FoodItemNames)
            {
                // If ObjectDB has no instance yet, every food name is reported as not existing.
                bool resolved = db != null && db.GetItemPrefab(foodName) != null;
                ParrotDebugLog.Info(log,
                    $"[CalsafenParrots][BreedingAudit] food={foodName} prefabExists={resolved}");
            }
        }

        private static void LogPartnerDetection(ManualLogSource log, GameObject go, Character character,
            Tameable tameable, Procreation procreation)
        {
            Vector3 pos = go.transform.position;
            int nearbyPartner = 0;
            int nearbyTotal = 0;
            bool actualPartner = false;
            string blockedReason = "none";

            // Considers every character except this one whose object name starts with
            // "PR_Parrot1". The two ranges are counted independently. For example, with
            // m_totalCheckRange 20 and m_partnerCheckRange 3, a parrot 2 m away counts in both,
            // while one 10 m away counts only toward nearbyTotal.
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == null) continue;
                GameObject otherGo = other.gameObject;
                if (otherGo == null || otherGo == go) continue;
                if (!otherGo.name.StartsWith("PR_Parrot1", StringComparison.Ordinal)) continue;

                float dist = Vector3.Distance(pos, otherGo.transform.position);
                if (dist <= procreation.m_totalCheckRange) nearbyTotal++;
                if (dist <= procreation.m_partnerCheckRange)
                {
                    nearbyPartner++;
                    Tameable otherTameable = otherGo.GetComponent<Tameable>();
                    bool otherTamed = false;
                    bool otherFed = false;
                    try
                    {
                        otherTamed = other.IsTamed();
                        otherFed = otherTameable != null && !otherTameable.IsHungry();
                    }
                    catch
                    {
                        // Keep count, but do not treat unavailable state as a valid partner.
                    }

                    // One in-range parrot that is both tamed and fed is enough to mark a partner
                    // as found.
                    if (otherTamed && otherFed) actualPartner = true;
                }
            }

            bool tamed = character != null && SafeIsTamed(character);
            bool fed = SafeIsFed(tameable);
            // The checks run in order and the first failure wins. For example, a tamed, fed parrot
            // with nearbyTotal 4 and m_maxCreatures 4 reports "too many nearby" even when a valid
            // partner is in range.
            if (ParrotsPlugin.BreedingEnabled == null || !ParrotsPlugin.BreedingEnabled.Value)
            {
                blockedReason = "config disabled";
            }
            else if (procreation == null)
            {
                blockedReason = "no Procreation";
            }
            else if (procreation.m_offspring == null)
            {
                blockedReason = "no offspring prefab";
            }
            else if (!tamed)
            {
                blockedReason = "not tamed";
            }
            else if (!fed)
            {
                blockedReason = "not fed";
            }
            else if (nearbyTotal >= procreation.m_maxCreatures)
            {
                blockedReason = "too many nearby";
            }
            else if (!actualPartner)
            {
                blockedReason = "partner not found/fed/tamed/in range";
            }

            ParrotDebugLog.Info(log,
                $"[CalsafenParrots][BreedingAudit] name={go.name} nearbyPartnerRange={nearbyPartner} nearbyTotalRange={nearbyTotal} "
                + $"partnerFound={actualPartner} blockedReason={blockedReason}");
        }

        /// <summary>
        /// Both helpers return false when the game call throws, so an unreadable state counts as
        /// not tamed or not fed.
        /// </summary>
        private static bool SafeIsTamed(Character character)
        {
            try { return character != null && character.IsTamed(); }
            catch { return false; }
        }
        private static bool SafeIsFed(Tameable tameable)
        {
            try { return tameable != null && !tameable.IsHungry(); }
            catch { return false; }
        }
    }
}

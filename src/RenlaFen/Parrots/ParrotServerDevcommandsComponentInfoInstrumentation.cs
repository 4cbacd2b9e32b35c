/*
 * Harmony calls Prepare first, and the prefix is applied only when parrot debug logs are on and
 * the ServerDevcommands type exists. TargetMethod then resolves SearchComponents by name. On the
 * first call, the prefix walks every prefab known to ZNetScene and ObjectDB and logs each
 * suspicious component slot with a name-based owner guess. It then counts the hits.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RenlaFen.Parrots
{
    /// <summary>
    /// Parrot-only diagnostic prefix for ServerDevcommands.ComponentInfo.SearchComponents.
    /// It logs prefab components that are missing or Unity-null before the original method runs.
    /// It does not repair or suppress the original method.
    /// </summary>
    [HarmonyPatch]
    internal static class ParrotServerDevcommandsComponentInfoInstrumentation
    {
        /// <summary>
        /// Set on the first call, before scanning starts, so the scan runs at most once while the
        /// game runs, even if it throws partway through.
        /// </summary>
        private static bool _logged;

        private static bool Prepare()
        {
            // Reads the shared config from ParrotRuntimeUtil. If parrots were disabled, that
            // config is null and ?? turns the check into false.
            return (ParrotRuntimeUtil.Config?.EnableParrotDebugLogs.Value ?? false)
                && AccessTools.TypeByName("ServerDevcommands.ComponentInfo") != null;
        }

        private static System.Reflection.MethodBase TargetMethod()
        {
            var type = AccessTools.TypeByName("ServerDevcommands.ComponentInfo");
            return type == null ? null : AccessTools.Method(type, "SearchComponents");
        }

        private static bool Prefix()
        {
            if (_logged)
            {
                return true;
            }

            _logged = true;
            var found = 0;
            foreach (var prefab in EnumeratePrefabs())
            {
                if (prefab == null)
                {
                    continue;
                }

                // Passing true includes components on inactive children.
                var components = prefab.GetComponentsInChildren<Component>(true);
                for (var i = 0; i < components.Length; i++)
                {
                    var component = components[i];
                    // Unity's == on Component is true for an empty slot. These entries are counted
                    // and skipped so GetType is never called on them.
                    if (component == null)
                    {
                        found++;
                        Debug.LogWarning(string.Format("[CalsafenParrots] ComponentInfo diagnostic prefab='{0}' componentIndex={1} component=NULL missingMonoBehaviour=True registeredBy='{2}'", prefab.name, i, GuessRegistrant(prefab.name)));
                        continue;
                    }

                    var type = component.GetType();
                    var behaviour = component as MonoBehaviour;
                    // The cast to object tests the C# reference, while the second test uses
                    // Unity's overloaded ==. Together they match a MonoBehaviour object that still
                    // exists in C# but that Unity reports as null.
                    if ((object)behaviour != null && behaviour == null)
                    {
                        found++;
                        Debug.LogWarning(string.Format("[CalsafenParrots] ComponentInfo diagnostic prefab='{0}' componentIndex={1} componentType='{2}' unityNull=True registeredBy='{3}'", prefab.name, i, type.FullName, GuessRegistrant(prefab.name)));
                    }
                }
            }

            ParrotDebugLog.Unity(string.Format("[CalsafenParrots] ComponentInfo diagnostic completed suspiciousComponents={0}. Original ServerDevcommands.SearchComponents will continue normally.", found));
            // Returns true on every path, so the original SearchComponents always runs after this
            // prefix.
            return true;
        }

        /// <summary>
        /// Lazy iterator that yields ZNetScene prefabs first, then ObjectDB items. The shared
        /// HashSet drops any prefab already seen, so one listed in both sources is scanned once.
        /// Either source is skipped while its instance or list is null.
        /// </summary>
        private static IEnumerable<GameObject> EnumeratePrefabs()
        {
            var seen = new HashSet<GameObject>();
            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
            {
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab != null && seen.Add(prefab))
                    {
                        yield return prefab;
                    }
                }
            }

            if (ObjectDB.instance != null && ObjectDB.instance.m_items != null)
            {
                foreach (var prefab in ObjectDB.instance.m_items)
                {
                    if (prefab != null && seen.Add(prefab))
                    {
                        yield return prefab;
                    }
                }
            }
        }

        /// <summary>
        /// Guesses the owner from the prefab name alone, using case-insensitive prefix checks
        /// except for the exact DS_MagicBroom test. For example, "pr_parrot1" gives
        /// RenlaFen.Parrots, but "ds_magicbroom" gives unknown because that comparison is exact.
        /// </summary>
        private static string GuessRegistrant(string prefabName)
        {
            if (prefabName.StartsWith("PR_", StringComparison.OrdinalIgnoreCase)) return "RenlaFen.Parrots";
            if (prefabName.StartsWith("Calsafen_", StringComparison.OrdinalIgnoreCase) || prefabName.StartsWith("Floating", StringComparison.OrdinalIgnoreCase) || prefabName.StartsWith("DS_AirShip", StringComparison.OrdinalIgnoreCase) || prefabName == "DS_MagicBroom") return "RenlaFen";
            return "unknown";
        }
    }
}

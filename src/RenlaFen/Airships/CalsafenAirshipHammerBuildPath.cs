/*
 * Puts registered vehicle prefabs into the Hammer's build-piece table. Register sets up the
 * prefab's Piece and queues an Entry, replacing an earlier one with the same name. It applies at
 * once if ObjectDB already exists. A Harmony postfix on ObjectDB.Awake reapplies the whole queue
 * each time the item database wakes. Apply prefers the prefab registered in ZNetScene and resolves
 * requirement items through ObjectDB. It gives each prefab a persistent ZNetView and swaps it into
 * the table, so repeated runs keep one copy per name.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace RenlaFen.Airships
{
    internal static class CalsafenAirshipHammerBuildPath
    {
        /// <summary>
        /// Shared by Register and Apply for the life of the process; entries are never removed
        /// except when the same name is registered again.
        /// </summary>
        private static readonly List<Entry> Entries = new();

        public static void Register(GameObject prefab, string prefabName, string displayName, RequirementConfig[] requirements, ManualLogSource log)
        {
            if (prefab == null)
                return;

            // The Piece is set up here and again in Apply, because Apply may work on a different
            // object taken from ZNetScene.
            var piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            piece.m_name = displayName;
            piece.m_description = displayName;
            piece.m_enabled = true;
            piece.m_craftingStation = null;
            if (piece.m_icon == null)
                log.LogWarning($"[CalsafenAirships] Direct Hammer piece '{prefabName}' has no icon; existing fallback should have been assigned.");

            Entries.RemoveAll(entry => string.Equals(entry.PrefabName, prefabName, StringComparison.Ordinal));
            // A null requirements array is stored as empty, so Apply can loop over it without a
            // check.
            Entries.Add(new Entry(prefab, prefabName, displayName, requirements ?? Array.Empty<RequirementConfig>(), log));

            CalsafenAirshipDebug.LogInfo(log, $"[CalsafenAirships] Direct Hammer build path queued prefab='{prefabName}' znet={prefab.GetComponent<ZNetView>() != null} piece={piece != null} requirements={requirements?.Length ?? 0}");
            // If ObjectDB woke before this registration, its Awake postfix has already run, so the
            // entry is applied now instead of waiting for the next Awake.
            if (ObjectDB.instance != null)
                Apply(ObjectDB.instance);
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDBAwakePatch
        {
            private static void Postfix(ObjectDB __instance)
            {
                Apply(__instance);
            }
        }

        private static void Apply(ObjectDB objectDb)
        {
            // The empty check also guards the Entries[0] log lookup below.
            if (objectDb == null || Entries.Count == 0)
                return;

            var hammer = objectDb.GetItemPrefab("Hammer");
            var hammerItem = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            var table = hammerItem?.m_itemData?.m_shared?.m_buildPieces;
            // Without the Hammer's piece table nothing is added; the queued entries are applied on
            // a later ObjectDB.Awake.
            if (table == null)
            {
                CalsafenAirshipDebug.LogInfo(Entries[0].Log, "[CalsafenAirships] Direct Hammer build path waiting: Hammer PieceTable not ready.");
                return;
            }

            foreach (var entry in Entries)
            {
                var prefab = ResolveRegisteredPrefab(entry);
                if (prefab == null)
                    continue;

                var piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
                piece.m_name = entry.DisplayName;
                piece.m_description = entry.DisplayName;
                piece.m_enabled = true;
                piece.m_craftingStation = null;
                // Requirements are rebuilt on each apply from ObjectDB's current item prefabs.
                piece.m_resources = ResolveRequirements(objectDb, entry);
                var nview = EnsureNetworkRoot(prefab);

                // Null slots and any piece whose name matches once "(Clone)" is stripped are
                // removed before adding, so "Calsafen_AirShipOne(Clone)" and "Calsafen_AirShipOne"
                // count as the same piece and repeated applies don't duplicate it.
                table.m_pieces.RemoveAll(existing => existing == null || string.Equals(NormalizeCloneName(existing.name), entry.PrefabName, StringComparison.Ordinal));
                table.m_pieces.Add(prefab);
                CalsafenAirshipDebug.LogInfo(entry.Log, $"[CalsafenAirships] Direct Hammer build path applied prefab='{entry.PrefabName}' znet={nview != null} persistent={nview != null && nview.m_persistent} registeredSource={(ReferenceEquals(prefab, entry.Prefab) ? "queued" : "ZNetScene")} tablePieces={table.m_pieces.Count}");
            }
        }

        private static GameObject ResolveRegisteredPrefab(Entry entry)
        {
            var scenePrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(entry.PrefabName) : null;
            return scenePrefab != null ? scenePrefab : entry.Prefab;
        }

        private static ZNetView EnsureNetworkRoot(GameObject prefab)
        {
            var nview = prefab.GetComponent<ZNetView>();
            if (nview == null)
                nview = prefab.AddComponent<ZNetView>();
            nview.m_persistent = true;
            nview.m_type = ZDO.ObjectType.Default;
            return nview;
        }

        /// <summary>
        /// Blank item names and amounts of zero or less are skipped silently, and unknown items are
        /// skipped with a warning, so the result can hold fewer requirements than configured,
        /// possibly none.
        /// </summary>
        private static Piece.Requirement[] ResolveRequirements(ObjectDB objectDb, Entry entry)
        {
            var requirements = new List<Piece.Requirement>();
            foreach (var requirement in entry.Requirements)
            {
                if (string.IsNullOrWhiteSpace(requirement.Item) || requirement.Amount <= 0)
                    continue;

                var itemPrefab = objectDb.GetItemPrefab(requirement.Item);
                var itemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                if (itemDrop == null)
                {
                    entry.Log.LogWarning($"[CalsafenAirships] Direct Hammer requirement missing prefab='{entry.PrefabName}' item='{requirement.Item}'.");
                    continue;
                }

                // Each cost is marked recoverable, with the per-level amount copied as given.
                requirements.Add(new Piece.Requirement
                {
                    m_resItem = itemDrop,
                    m_amount = requirement.Amount,
                    m_amountPerLevel = requirement.AmountPerLevel,
                    m_recover = true
                });
            }

            return requirements.ToArray();
        }

        private static string NormalizeCloneName(string name)
        {
            // Ordinal check of the exact "(Clone)" suffix; other names pass through unchanged.
            return name.EndsWith("(Clone)", StringComparison.Ordinal) ? name.Substring(0, name.Length - "(Clone)".Length) : name;
        }

        /// <summary>
        /// Immutable record of one Register call, kept so Apply can be rerun later.
        /// </summary>
        private sealed class Entry
        {
            public Entry(GameObject prefab, string prefabName, string displayName, RequirementConfig[] requirements, ManualLogSource log)
            {
                Prefab = prefab;
                PrefabName = prefabName;
                DisplayName = displayName;
                Requirements = requirements;
                Log = log;
            }

            public GameObject Prefab { get; }
            public string PrefabName { get; }
            public string DisplayName { get; }
            public RequirementConfig[] Requirements { get; }
            public ManualLogSource Log { get; }
        }
    }
}

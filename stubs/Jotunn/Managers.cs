// Replacement for Jotunn's managers (PrefabManager, ItemManager, PieceManager, CreatureManager,
// LocalizationManager), written from its callers (see README).
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>
    /// Keeps every prefab the plug-ins add (directly, or as items, creatures and pieces) by name and
    /// puts them into ZNetScene when it wakes (or at once while a world runs).
    /// </summary>
    public class PrefabManager
    {
        private static PrefabManager _instance;
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        private static GameObject _container;

        public static PrefabManager Instance => _instance ?? (_instance = new PrefabManager());

        private static Transform Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("_JotunnPrefabs");
                    _container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_container);
                }
                return _container.transform;
            }
        }

        /// <summary>Raised after the added prefabs went into a waking ZNetScene.</summary>
        public static event Action OnPrefabsRegistered;

        public void AddPrefab(GameObject prefab)
        {
            Register(prefab);
        }

        /// <summary>An added prefab of that name, else ZNetScene's (when a world runs), else null.</summary>
        public GameObject GetPrefab(string name)
        {
            if (name != null && _prefabs.TryGetValue(name, out GameObject prefab) && prefab != null)
            {
                return prefab;
            }
            // After the added prefabs and ZNetScene, this stub gives up and returns null. Jotunn's
            // PrefabManager also searches its cache of loaded prefabs before returning null.
            return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        }

        /// <summary>False for a missing prefab or a name already taken by another live prefab.</summary>
        internal bool Register(GameObject prefab)
        {
            if (prefab == null)
            {
                Main.Log.LogWarning("PrefabManager: cannot add a missing prefab.");
                return false;
            }
            if (_prefabs.TryGetValue(prefab.name, out GameObject existing) && existing != null && existing != prefab)
            {
                Main.Log.LogWarning($"PrefabManager: a prefab named '{prefab.name}' was already added.");
                return false;
            }
            _prefabs[prefab.name] = prefab;
            // A scene object handed over is parked under an inactive parent, so it gets no lifecycle of its own.
            if (prefab.scene.IsValid() && prefab.transform.parent == null)
            {
                prefab.transform.SetParent(Container, true);
            }
            if (ZNetScene.instance != null)
            {
                AddToScene(ZNetScene.instance, prefab);
            }
            return true;
        }

        internal void RegisterAll(ZNetScene scene)
        {
            foreach (GameObject prefab in _prefabs.Values.ToList())
            {
                if (prefab != null)
                {
                    AddToScene(scene, prefab);
                }
            }
        }

        internal static void RaisePrefabsRegistered()
        {
            Events.Raise(OnPrefabsRegistered, nameof(OnPrefabsRegistered));
        }

        /// <summary>Takes the added prefabs back out of the running ZNetScene and forgets them and the listeners.</summary>
        internal static void Reset()
        {
            ZNetScene scene = ZNetScene.instance;
            if (_instance != null && scene != null)
            {
                foreach (GameObject prefab in _instance._prefabs.Values.Where(p => p != null))
                {
                    int hash = prefab.name.GetStableHashCode();
                    if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject named) && named == prefab)
                    {
                        scene.m_namedPrefabs.Remove(hash);
                    }
                    scene.m_prefabs.Remove(prefab);
                }
            }
            _instance = null;
            OnPrefabsRegistered = null;
        }

        private static void AddToScene(ZNetScene scene, GameObject prefab)
        {
            int hash = prefab.name.GetStableHashCode();
            if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject named) && named != null)
            {
                if (named != prefab)
                {
                    Main.Log.LogWarning($"PrefabManager: ZNetScene already has a prefab named '{prefab.name}'; keeping it.");
                }
                return;
            }
            scene.m_prefabs.RemoveAll(p => p == null);
            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }
            scene.m_namedPrefabs[hash] = prefab;
        }
    }

    /// <summary>
    /// Keeps the added items and their recipes and puts them into ObjectDB when it wakes with the
    /// game's items, and into the main menu's ObjectDB after it copied the game's.
    /// </summary>
    public class ItemManager
    {
        private static ItemManager _instance;
        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomRecipe> _recipes = new List<CustomRecipe>();

        public static ItemManager Instance => _instance ?? (_instance = new ItemManager());

        /// <summary>Raised after the items went into the main menu's ObjectDB (once per menu ObjectDB).</summary>
        public static event Action OnItemsRegisteredFejd;

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || customItem.ItemPrefab == null || customItem.ItemDrop == null)
            {
                Main.Log.LogWarning("ItemManager: cannot add an item without a prefab with an ItemDrop.");
                return false;
            }
            _items.RemoveAll(i => i.ItemPrefab == null);
            if (_items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Main.Log.LogWarning($"ItemManager: an item named '{customItem.ItemPrefab.name}' was already added.");
                return false;
            }
            if (!PrefabManager.Instance.Register(customItem.ItemPrefab))
            {
                return false;
            }
            _items.Add(customItem);
            if (customItem.Recipe != null)
            {
                _recipes.Add(customItem.Recipe);
            }
            if (GameData.IsReady(ObjectDB.instance))
            {
                ApplyTo(ObjectDB.instance);
            }
            return true;
        }

        /// <summary>Forgets the recipe and takes it out of the running ObjectDB.</summary>
        public bool RemoveRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe == null)
            {
                return false;
            }
            bool removed = _recipes.Remove(customRecipe);
            if (ObjectDB.instance != null && customRecipe.Recipe != null)
            {
                removed |= ObjectDB.instance.m_recipes.Remove(customRecipe.Recipe);
            }
            return removed;
        }

        /// <summary>Items first (so recipes can cost them), then recipes; nothing is added twice.</summary>
        internal void ApplyTo(ObjectDB db)
        {
            bool itemsAdded = false;
            foreach (CustomItem item in _items)
            {
                if (item.ItemPrefab == null)
                {
                    continue;
                }
                GameObject known = db.GetItemPrefab(item.ItemPrefab.name);
                if (known == item.ItemPrefab)
                {
                    continue;
                }
                if (known != null)
                {
                    GameData.WarnOnce($"ObjectDB already has an item named '{item.ItemPrefab.name}'; keeping it.");
                    continue;
                }
                db.m_items.Add(item.ItemPrefab);
                itemsAdded = true;
            }
            if (itemsAdded)
            {
                db.UpdateRegisters();
            }
            foreach (CustomRecipe custom in _recipes)
            {
                Recipe recipe = custom.Recipe;
                if (custom.Requirements != null)
                {
                    recipe.m_resources = GameData.ResolveRequirements(db, custom.Requirements, recipe.name);
                    recipe.m_craftingStation = GameData.ResolveStation(custom.CraftingStation, recipe.name);
                }
                if (!db.m_recipes.Contains(recipe))
                {
                    db.m_recipes.Add(recipe);
                }
            }
        }

        internal static void RaiseItemsRegisteredFejd()
        {
            Events.Raise(OnItemsRegisteredFejd, nameof(OnItemsRegisteredFejd));
        }

        /// <summary>Takes the items and recipes back out of the running ObjectDB and forgets them and the listeners.</summary>
        internal static void Reset()
        {
            ObjectDB db = ObjectDB.instance;
            if (_instance != null && db != null)
            {
                foreach (CustomRecipe custom in _instance._recipes)
                {
                    db.m_recipes.Remove(custom.Recipe);
                }
                foreach (CustomItem item in _instance._items)
                {
                    db.m_items.Remove(item.ItemPrefab);
                }
                db.UpdateRegisters();
            }
            _instance = null;
            OnItemsRegisteredFejd = null;
        }
    }

    /// <summary>
    /// Keeps the added build pieces and puts them into their piece tables under their categories
    /// when ObjectDB wakes with the game's items (or at once while a world runs). Custom category
    /// names get Piece.PieceCategory values above the game's and are recorded on the table.
    /// </summary>
    public class PieceManager
    {
        private static PieceManager _instance;
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();
        private readonly Dictionary<string, Piece.PieceCategory> _customCategories = new Dictionary<string, Piece.PieceCategory>(StringComparer.OrdinalIgnoreCase);
        private readonly List<KeyValuePair<string, string>> _tableCategories = new List<KeyValuePair<string, string>>();
        private readonly List<KeyValuePair<PieceTable, GameObject>> _placed = new List<KeyValuePair<PieceTable, GameObject>>();
        private readonly List<KeyValuePair<PieceTable, Piece.PieceCategory>> _recorded = new List<KeyValuePair<PieceTable, Piece.PieceCategory>>();

        public static PieceManager Instance => _instance ?? (_instance = new PieceManager());

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null || customPiece.Piece == null)
            {
                Main.Log.LogWarning("PieceManager: cannot add a piece without a prefab with a Piece.");
                return false;
            }
            _pieces.RemoveAll(p => p.PiecePrefab == null);
            if (_pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                Main.Log.LogWarning($"PieceManager: a piece named '{customPiece.PiecePrefab.name}' was already added.");
                return false;
            }
            if (!PrefabManager.Instance.Register(customPiece.PiecePrefab))
            {
                return false;
            }
            _pieces.Add(customPiece);
            if (GameData.IsReady(ObjectDB.instance))
            {
                ApplyTo(ObjectDB.instance);
            }
            return true;
        }

        /// <summary>
        /// The category value for a name: a vanilla one by its enum name, else a custom one (made on
        /// first use, above the game's values) that is recorded on the table (now, if it can be
        /// found, and at every apply).
        /// </summary>
        public Piece.PieceCategory AddPieceCategory(string table, string name)
        {
            Piece.PieceCategory category = GetCategory(name);
            if (!_customCategories.ContainsKey(name ?? string.Empty))
            {
                return category;
            }
            if (!_tableCategories.Any(tc => string.Equals(tc.Key, table, StringComparison.OrdinalIgnoreCase) && string.Equals(tc.Value, name, StringComparison.OrdinalIgnoreCase)))
            {
                _tableCategories.Add(new KeyValuePair<string, string>(table, name));
            }
            PieceTable pieceTable = GameData.ResolveTable(table);
            if (pieceTable != null)
            {
                RecordCategory(pieceTable, category, name);
            }
            return category;
        }

        internal void ApplyTo(ObjectDB db)
        {
            foreach (KeyValuePair<string, string> tc in _tableCategories)
            {
                PieceTable table = GameData.ResolveTable(tc.Key);
                if (table != null)
                {
                    RecordCategory(table, _customCategories[tc.Value], tc.Value);
                }
            }
            foreach (CustomPiece custom in _pieces)
            {
                GameObject prefab = custom.PiecePrefab;
                Piece piece = custom.Piece;
                if (prefab == null || piece == null)
                {
                    continue;
                }
                string tableName = string.IsNullOrWhiteSpace(custom.PieceTable) ? "Hammer" : custom.PieceTable;
                PieceTable table = GameData.ResolveTable(tableName);
                if (table == null)
                {
                    GameData.WarnOnce($"PieceManager: no piece table '{tableName}' for piece '{prefab.name}'.");
                    continue;
                }
                PieceConfig config = custom.Config;
                if (config.Name != null)
                {
                    piece.m_name = config.Name;
                }
                if (config.Description != null)
                {
                    piece.m_description = config.Description;
                }
                if (config.Icon != null)
                {
                    piece.m_icon = config.Icon;
                }
                piece.m_enabled = config.Enabled;
                if (!string.IsNullOrWhiteSpace(custom.Category))
                {
                    piece.m_category = AddPieceCategory(tableName, custom.Category);
                }
                piece.m_resources = GameData.ResolveRequirements(db, config.Requirements, prefab.name);
                piece.m_craftingStation = GameData.ResolveStation(config.CraftingStation, prefab.name);
                table.m_pieces.RemoveAll(p => p == null);
                if (!table.m_pieces.Contains(prefab))
                {
                    table.m_pieces.Add(prefab);
                    _placed.Add(new KeyValuePair<PieceTable, GameObject>(table, prefab));
                }
            }
        }

        /// <summary>Takes the pieces and recorded categories back out of their tables and forgets them.</summary>
        internal static void Reset()
        {
            if (_instance != null)
            {
                foreach (KeyValuePair<PieceTable, GameObject> placed in _instance._placed)
                {
                    if (placed.Key != null)
                    {
                        placed.Key.m_pieces.Remove(placed.Value);
                    }
                }
                foreach (KeyValuePair<PieceTable, Piece.PieceCategory> recorded in _instance._recorded)
                {
                    int index = recorded.Key != null ? recorded.Key.m_categories.IndexOf(recorded.Value) : -1;
                    if (index >= 0)
                    {
                        recorded.Key.m_categories.RemoveAt(index);
                        recorded.Key.m_categoryLabels.RemoveAt(index);
                    }
                }
            }
            _instance = null;
        }

        private Piece.PieceCategory GetCategory(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return Piece.PieceCategory.Misc;
            }
            if (_customCategories.TryGetValue(name, out Piece.PieceCategory custom))
            {
                return custom;
            }
            foreach (Piece.PieceCategory value in Enum.GetValues(typeof(Piece.PieceCategory)))
            {
                if (string.Equals(value.ToString(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }
            int next = Enum.GetValues(typeof(Piece.PieceCategory)).Cast<Piece.PieceCategory>()
                .Select(v => (int)v)
                .Concat(_customCategories.Values.Select(v => (int)v))
                .Where(v => v < GameData.CategorySentinel)
                .DefaultIfEmpty(-1)
                .Max() + 1;
            Piece.PieceCategory created = (Piece.PieceCategory)next;
            _customCategories.Add(name, created);
            return created;
        }

        private void RecordCategory(PieceTable table, Piece.PieceCategory category, string label)
        {
            if (table.m_categories.Contains(category))
            {
                return;
            }
            table.m_categories.Add(category);
            table.m_categoryLabels.Add(label);
            _recorded.Add(new KeyValuePair<PieceTable, Piece.PieceCategory>(table, category));
        }
    }

    /// <summary>Keeps the added creatures; their prefabs go into ZNetScene through PrefabManager.</summary>
    public class CreatureManager
    {
        private static CreatureManager _instance;
        private readonly List<CustomCreature> _creatures = new List<CustomCreature>();

        public static CreatureManager Instance => _instance ?? (_instance = new CreatureManager());

        public bool AddCreature(CustomCreature customCreature)
        {
            if (customCreature == null || customCreature.Prefab == null || customCreature.Prefab.GetComponent<Character>() == null)
            {
                Main.Log.LogWarning("CreatureManager: cannot add a creature without a prefab with a Character.");
                return false;
            }
            _creatures.RemoveAll(c => c.Prefab == null);
            if (_creatures.Any(c => c.Prefab.name == customCreature.Prefab.name))
            {
                Main.Log.LogWarning($"CreatureManager: a creature named '{customCreature.Prefab.name}' was already added.");
                return false;
            }
            if (!PrefabManager.Instance.Register(customCreature.Prefab))
            {
                return false;
            }
            // Only the prefab is registered in this stub. Jotunn's CreatureManager also adds the
            // creature's spawn settings to the game's spawn system.
            _creatures.Add(customCreature);
            return true;
        }

        internal static void Reset()
        {
            _instance = null;
        }
    }

    /// <summary>
    /// Keeps translations per language and passes them on to the game's Localization (keys without
    /// a leading "$"): at once when it exists, and again whenever the game sets up a language.
    /// English words are passed first as the fallback, then the set-up language's own.
    /// </summary>
    public class LocalizationManager
    {
        private static LocalizationManager _instance;
        private readonly Dictionary<string, Dictionary<string, string>> _translations = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public static LocalizationManager Instance => _instance ?? (_instance = new LocalizationManager());

        public void AddTranslation(string language, Dictionary<string, string> words)
        {
            if (string.IsNullOrEmpty(language) || words == null)
            {
                return;
            }
            if (!_translations.TryGetValue(language, out Dictionary<string, string> known))
            {
                known = new Dictionary<string, string>(StringComparer.Ordinal);
                _translations.Add(language, known);
            }
            foreach (KeyValuePair<string, string> word in words)
            {
                known[StripToken(word.Key)] = word.Value;
            }
            PassOn(Localization.instance, Localization.instance.GetSelectedLanguage());
        }

        internal void PassOn(Localization localization, string language)
        {
            if (_translations.TryGetValue("English", out Dictionary<string, string> english))
            {
                AddWords(localization, english);
            }
            if (!string.IsNullOrEmpty(language) && !string.Equals(language, "English", StringComparison.OrdinalIgnoreCase)
                && _translations.TryGetValue(language, out Dictionary<string, string> words))
            {
                AddWords(localization, words);
            }
        }

        internal static void Reset()
        {
            _instance = null;
        }

        private static void AddWords(Localization localization, Dictionary<string, string> words)
        {
            foreach (KeyValuePair<string, string> word in words)
            {
                localization.AddWord(word.Key, word.Value);
            }
        }

        private static string StripToken(string key)
        {
            return key != null && key.StartsWith("$", StringComparison.Ordinal) ? key.Substring(1) : key ?? string.Empty;
        }
    }

    /// <summary>Looks the plug-ins' names up in the game's data: items, tables, stations.</summary>
    internal static class GameData
    {
        /// <summary>Piece.PieceCategory values from here up are markers (All), not tabs.</summary>
        internal const int CategorySentinel = 100;

        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>An ObjectDB holding the game's items (the main menu's is empty until it copies them).</summary>
        internal static bool IsReady(ObjectDB db)
        {
            return db != null && db.m_items.Count > 0;
        }

        internal static Piece.Requirement[] ResolveRequirements(ObjectDB db, RequirementConfig[] requirements, string owner)
        {
            List<Piece.Requirement> resolved = new List<Piece.Requirement>();
            foreach (RequirementConfig requirement in requirements ?? Array.Empty<RequirementConfig>())
            {
                if (requirement == null || string.IsNullOrWhiteSpace(requirement.Item))
                {
                    continue;
                }
                ItemDrop itemDrop = db.GetItemPrefab(requirement.Item).OrNull()?.GetComponent<ItemDrop>();
                if (itemDrop == null)
                {
                    WarnOnce($"'{owner}': unknown requirement item '{requirement.Item}' skipped.");
                    continue;
                }
                resolved.Add(new Piece.Requirement
                {
                    m_resItem = itemDrop,
                    m_amount = requirement.Amount,
                    m_amountPerLevel = requirement.AmountPerLevel,
                    m_recover = requirement.Recover
                });
            }
            return resolved.ToArray();
        }

        /// <summary>
        /// A station by prefab name (piece_workbench) or plain name (Workbench: m_name
        /// "$piece_workbench" or prefab "piece_workbench"). Stations live in ZNetScene, so before it
        /// wakes this gives null quietly; the ZNetScene.Awake postfix applies again.
        /// </summary>
        internal static CraftingStation ResolveStation(string name, string owner)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            CraftingStation station = PrefabManager.Instance.GetPrefab(name).OrNull()?.GetComponent<CraftingStation>();
            if (station != null || ZNetScene.instance == null)
            {
                return station;
            }
            string plain = "piece_" + name.ToLowerInvariant();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                CraftingStation candidate = prefab.OrNull()?.GetComponent<CraftingStation>();
                if (candidate != null && (candidate.m_name == "$" + plain || prefab.name == plain))
                {
                    return candidate;
                }
            }
            WarnOnce($"'{owner}': unknown crafting station '{name}'; none required.");
            return null;
        }

        /// <summary>
        /// The build pieces of an item ("Hammer"), or a piece table by its prefab name, also as
        /// "_&lt;name&gt;PieceTable": among the items' tables, then the added and ZNetScene prefabs.
        /// </summary>
        internal static PieceTable ResolveTable(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            ObjectDB db = ObjectDB.instance.OrNull();
            ItemDrop item = db?.GetItemPrefab(name).OrNull()?.GetComponent<ItemDrop>();
            if (item != null && item.m_itemData.m_shared.m_buildPieces != null)
            {
                return item.m_itemData.m_shared.m_buildPieces;
            }
            string tableName = "_" + name + "PieceTable";
            foreach (GameObject prefab in db != null ? db.m_items : new List<GameObject>())
            {
                PieceTable table = prefab.OrNull()?.GetComponent<ItemDrop>().OrNull()?.m_itemData.m_shared.m_buildPieces.OrNull();
                if (table != null && (table.name == name || table.name == tableName))
                {
                    return table;
                }
            }
            return PrefabManager.Instance.GetPrefab(name).OrNull()?.GetComponent<PieceTable>().OrNull()
                ?? PrefabManager.Instance.GetPrefab(tableName).OrNull()?.GetComponent<PieceTable>().OrNull();
        }

        internal static void WarnOnce(string message)
        {
            if (Warned.Add(message))
            {
                Main.Log.LogWarning(message);
            }
        }

        internal static void Reset()
        {
            Warned.Clear();
        }
    }
}

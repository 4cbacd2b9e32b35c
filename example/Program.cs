// The host example: plays BepInEx's and the game's part and no more. It loads Jotunn's replacement and RenlaFen
// through the BepInEx stand-in's loader, opens the main menu, starts a world with a local player, runs some seconds
// of frames and prints what RenlaFen registered and its log. With standard input redirected, each line read there
// is typed into the game's console once the world is up.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

// Both log handlers are attached before anything loads, so lines written while the plug-ins start
// up are caught too. Control then runs strictly in order: plug-ins load, the menu gets ten frames,
// the world starts with a player, optional console input runs, and the reports come last. The
// reports read ObjectDB.instance and ZNetScene.instance, so they belong after the world has
// started. Both handlers append to the shared log list, which is printed at the very end.
string configDirectory = Path.Combine(AppContext.BaseDirectory, "config");
List<string> log = new();
// Only messages whose source is exactly "RenlaFen" are kept; BepInEx log lines from every other
// source are dropped.
BepInEx.Logging.Logger.LogEvent += (level, source, message) =>
{
    if (source == "RenlaFen")
    {
        log.Add($"[{level}] {message}");
    }
};
// Lines sent through Unity's log rather than BepInEx's are kept only when they begin with
// "[Calsafen". The comparison is ordinal, so the casing must match exactly.
Application.logMessageReceived += (message, _, type) =>
{
    if (message.StartsWith("[Calsafen", StringComparison.Ordinal))
    {
        log.Add($"[{type}] {message}");
    }
};

Chainloader.LoadPlugins(configDirectory, typeof(Jotunn.Main).Assembly, typeof(RenlaFen.RenlaFenPlugin).Assembly);
ValheimHost.StartMainMenu();
EngineHost.RunFrames(10);
ValheimHost.StartWorld();
ValheimHost.SpawnPlayer(Vector3.zero);
EngineHost.RunSeconds(3f);

// This runs only when input is piped or redirected; an interactive run goes straight to the
// report. The loop ends when ReadLine returns null at end of input.
if (System.Console.IsInputRedirected)
{
    string line;
    while ((line = System.Console.In.ReadLine()) != null)
    {
        // global:: selects the game's Console class in the global namespace. This file writes
        // System.Console out in full everywhere else. One frame runs after each command before the
        // next line is read.
        global::Console.instance.TryRunCommand(line);
        EngineHost.Frame();
    }
}

System.Console.WriteLine();
System.Console.WriteLine($"Config: {Path.Combine(configDirectory, RenlaFen.RenlaFenPlugin.ModGuid + ".cfg")}");
// Every item in ObjectDB is checked, but only those whose shared data carries a piece table are
// listed; for all others the table is null and the item is skipped.
foreach (GameObject tool in ObjectDB.instance.m_items)
{
    PieceTable table = tool.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
    if (table == null)
    {
        continue;
    }

    System.Console.WriteLine($"Piece table of {tool.name}:");
    // Pieces are filtered by their prefab-name prefix. They are then grouped under the label their
    // table shows for their category, so custom categories appear under their own names.
    foreach (IGrouping<string, Piece> category in table.m_pieces.Select(prefab => prefab.GetComponent<Piece>())
        .Where(piece => piece != null && (piece.name.StartsWith("Calsafen_", StringComparison.Ordinal) || piece.name.StartsWith("piece_calsafen_", StringComparison.Ordinal)))
        .GroupBy(piece => CategoryName(table, piece.m_category)))
    {
        System.Console.WriteLine($"  [{category.Key}]");
        foreach (Piece piece in category)
        {
            string cost = string.Join(", ", piece.m_resources.Select(requirement => $"{requirement.m_resItem.name} x{requirement.m_amount}"));
            // A piece with an empty requirement list prints "free" instead of an empty cost.
            System.Console.WriteLine($"    {piece.name,-28} {piece.m_name,-22} {(cost.Length == 0 ? "free" : cost)}");
        }
    }
}

System.Console.WriteLine("Items and recipes:");
foreach (GameObject item in ObjectDB.instance.m_items.Where(item => item.name.StartsWith("Floating", StringComparison.Ordinal) || item.name.StartsWith("PR_", StringComparison.Ordinal)))
{
    // The recipe is matched by the crafted item's GameObject, and only the first match is shown. A
    // recipe whose m_item is null is never matched.
    Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(candidate => candidate.m_item != null && candidate.m_item.gameObject == item);
    // A disabled recipe is still listed, prefixed with "disabled". A recipe without a crafting
    // station reads "no station".
    string cost = recipe == null ? "no recipe" : $"{(recipe.m_enabled ? "" : "disabled ")}recipe at {(recipe.m_craftingStation != null ? recipe.m_craftingStation.m_name : "no station")}: "
        + string.Join(", ", recipe.m_resources.Select(requirement => $"{requirement.m_resItem.name} x{requirement.m_amount}"));
    System.Console.WriteLine($"  {item.name,-20} {Localization.instance.Localize(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name),-16} {cost}");
}

System.Console.WriteLine("Creatures and prefabs:");
foreach (GameObject prefab in ZNetScene.instance.m_prefabs.Where(prefab => prefab.name.StartsWith("PR_", StringComparison.Ordinal) || prefab.name.StartsWith("Calsafen_", StringComparison.Ordinal) || prefab.name.StartsWith("DS_", StringComparison.Ordinal)))
{
    Character character = prefab.GetComponent<Character>();
    System.Console.WriteLine(character != null ? $"  {prefab.name} (creature {character.m_name}, {character.m_faction})" : $"  {prefab.name}");
}

System.Console.WriteLine($"RenlaFen log ({log.Count} lines):");
foreach (string line in log)
{
    System.Console.WriteLine("  " + line);
}

// A table's categories and their labels are kept as two parallel lists, so the label at the same
// index names the category. For example, with m_categories [Misc, 9] and m_categoryLabels ["Misc",
// "Calsafen"], category 9 gives "Calsafen". A category missing from the table, or one past the end
// of the label list, falls back to the enum's own name.
static string CategoryName(PieceTable table, Piece.PieceCategory category)
{
    int index = table.m_categories.IndexOf(category);
    return index >= 0 && index < table.m_categoryLabels.Count ? table.m_categoryLabels[index] : category.ToString();
}

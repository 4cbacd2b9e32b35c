/*
 * Checks, against a running engine and world, how the plug-in's Calsafen build pieces reach the
 * Hammer's piece table. It covers their tab, names, icons and costs, the components stripped from
 * dancer and structure prefabs, and how placed pieces behave when removed. The helpers read the
 * Hammer's table by prefab name and turn a piece's requirements into one string, so each cost
 * check compares a single line. Tests that reload the plug-in with other settings, or unload the
 * world, call the fixture's Restore in finally, so later tests in the shared World collection
 * start from the default load. Removal goes through the player's own RemovePiece with the hovered
 * piece set by reflection, followed by one engine frame.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace RenlaFen.Tests;

/// <summary>Issue 3: dancer and structure pieces, Hammer removal, bulk removal. Objects go around x = 200.</summary>
[Collection("World")]
public sealed class BuildPieceTests
{
    /// <summary>
    /// Owner and creator id for a peer other than the local one, used to make a ZDO or a ward
    /// belong to someone else.
    /// </summary>
    private const long OtherSession = 4242L;
    private readonly WorldFixture _world;

    public BuildPieceTests(WorldFixture world)
    {
        _world = world;
    }

    /// <summary>
    /// The Hammer's build table is read again on every call, so it always shows the table as the
    /// latest plug-in reload left it.
    /// </summary>
    private static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

    /// <summary>
    /// Finds a table entry by prefab name and gives null instead of throwing when the piece was
    /// never registered; the skip and disable tests rely on that null.
    /// </summary>
    private static Piece TablePiece(string name) => Hammer.m_pieces.FirstOrDefault(p => p != null && p.name == name)?.GetComponent<Piece>();

    /// <summary>
    /// Maps the piece's category to the label the table shows at the same index, such as Calsafen
    /// or Sanctum; a category the table does not list (IndexOf gives -1) falls back to the enum
    /// name.
    /// </summary>
    private static string Tab(Piece piece) => Hammer.m_categories.IndexOf(piece.m_category) is int i and >= 0 ? Hammer.m_categoryLabels[i] : piece.m_category.ToString();

    /// <summary>
    /// Formats the requirements in table order as 'Name xAmount' and adds ' kept' when m_recover is
    /// false, so 10 recovered FineWood reads 'FineWood x10'; a piece with no requirements gives an
    /// empty string.
    /// </summary>
    private static string Cost(Piece piece) => string.Join(", ", piece.m_resources.Select(r => $"{r.m_resItem.name} x{r.m_amount}{(r.m_recover ? "" : " kept")}"));

    /// <summary>
    /// Vectors count as equal within a millimetre, so float rounding in collider sizes and
    /// positions does not fail the checks.
    /// </summary>
    private static bool Near(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-3f;

    /// <summary>
    /// Removes a piece as the hammer does: the private hover field is set first because RemovePiece
    /// acts on the hovered piece, then one frame lets the destruction and item drops happen.
    /// </summary>
    private void Remove(Piece piece)
    {
        WorldFixture.SetField(_world.Player, "m_hoveringPiece", piece);
        _world.Player.RemovePiece();
        EngineHost.Frame();
    }

    [Fact]
    public void DancerPiecesAreInTheCalsafenTabSanitisedAndPlaceAsLivePieces()
    {
        // Collects every Hammer piece whose tab label is Calsafen; comparing labels lets the check
        // hold however the category value is stored.
        List<Piece> tab = Hammer.m_pieces.Where(p => p != null).Select(p => p.GetComponent<Piece>()).Where(p => Tab(p) == "Calsafen").ToList();
        Assert.Equal(11, tab.Count(p => p.name.StartsWith("Calsafen_")));
        Piece diane = TablePiece("Calsafen_DianeDancer");
        Assert.Equal("Astrid Firebraid", diane.m_name);
        Assert.StartsWith("Ognistowłosa tancerka", diane.m_description);
        // Dancer and structure icons are both expected to be 128 pixels wide.
        Assert.Equal(128, diane.m_icon.texture.width);
        Assert.Equal("FineWood x10, LinenThread x4, Coins x25, SurtlingCore x3", Cost(diane));
        Assert.Equal("FineWood x8, DeerHide x6, Coins x20, SurtlingCore x3", Cost(TablePiece("Calsafen_FreyaLaying")));
        // With default settings a dancer needs no crafting station.
        Assert.Null(diane.m_craftingStation);

        // The source carries Humanoid, MonsterAI, Tameable, ZNetView, Rigidbody, colliders, Piece and WearNTear.
        GameObject prefab = diane.gameObject;
        // Each check below passes true, so components on inactive children are searched too.
        Assert.Empty(prefab.GetComponentsInChildren<Character>(true));
        Assert.Empty(prefab.GetComponentsInChildren<BaseAI>(true));
        Assert.Empty(prefab.GetComponentsInChildren<Tameable>(true));
        Assert.Empty(prefab.GetComponentsInChildren<Rigidbody>(true));
        Assert.Empty(prefab.GetComponentsInChildren<WearNTear>(true));
        // Exactly one ZNetView is left, and it sits on the root, so the placed piece is networked
        // as one object.
        Assert.Same(prefab, prefab.GetComponentsInChildren<ZNetView>(true).Single().gameObject);
        Assert.Same(diane, prefab.GetComponentsInChildren<Piece>(true).Single());
        Assert.True(prefab.GetComponent<ZNetView>().m_persistent);
        Assert.True(diane.m_allowedInDungeons && diane.m_canBeRemoved && !diane.m_groundOnly);
        // The only collider left is a solid box on the root, 1.25 on each side with its centre
        // raised 0.5; with the collider multiplier at 2 the settings test expects 2.5.
        BoxCollider box = Assert.IsType<BoxCollider>(prefab.GetComponentsInChildren<Collider>(true).Single());
        Assert.Same(prefab, box.gameObject);
        Assert.True(Near(new Vector3(1.25f, 1.25f, 1.25f), box.size) && Near(new Vector3(0f, 0.5f, 0f), box.center) && !box.isTrigger);
        // The visual is shifted so the root sits at the renderer bounds' bottom centre: the root
        // position must equal (centre x, min y, centre z) to within a millimetre.
        Bounds body = prefab.GetComponentInChildren<Renderer>(true).bounds;
        Assert.True(Near(prefab.transform.position, new Vector3(body.center.x, body.min.y, body.center.z)), "visual not grounded at the root");

        // Placed at x = 200, apart from other tests' objects; the instance must get a valid ZDO
        // whose prefab is the name's stable hash, and the scene must map that ZDO back to this
        // instance.
        GameObject placed = _world.Place("Calsafen_DianeDancer", new Vector3(200f, 0f, 0f));
        ZNetView view = placed.GetComponent<ZNetView>();
        Assert.True(view.IsValid() && placed.activeInHierarchy);
        Assert.Equal("Calsafen_DianeDancer".GetStableHashCode(), view.GetZDO().GetPrefab());
        Assert.Same(placed, ZNetScene.instance.FindInstance(view.GetZDO().m_uid));
        // Destroyed at the end so later tests in the shared world never see it.
        ZNetScene.instance.Destroy(placed);
    }

    [Fact]
    public void StructuresAreBuiltFromVanillaPiecesWithGoldRunesAndTheirOwnCosts()
    {
        Piece sigil = TablePiece("piece_calsafen_sigil");
        Piece monument = TablePiece("piece_calsafen_monument");
        Piece totem = TablePiece("piece_calsafen_totem");
        Assert.Equal("Stone x60, FineWood x25, SurtlingCore x5, Bronze x5", Cost(sigil));
        Assert.Equal("Stone x100, BlackMarble x30, SurtlingCore x8, Bronze x10", Cost(monument));
        Assert.Equal("Wood x30, RoundLog x10, BoneFragments x10, SurtlingCore x1", Cost(totem));
        // The sigil's eight children in order: plain frame parts, three rune parts whose names
        // contain _calsafen_, and a lantern.
        Assert.Equal(new[] { "stone_plinth", "left_post", "right_post", "dark_stone_face", "sigil_calsafen_stave", "sigil_calsafen_top_branch", "sigil_calsafen_mid_branch", "low_lantern" },
            sigil.transform.Cast<Transform>().Select(t => t.name));
        // Each tuple gives a structure, its display name and its expected number of direct
        // children.
        foreach ((Piece piece, string name, int children) in new[] { (sigil, "Calsafen Sigil", 8), (monument, "Calsafen Monument", 15), (totem, "Calsafen Totem", 9) })
        {
            // Tab, name, icon width and child count are compared as one tuple, so a failure shows
            // all four at once.
            Assert.Equal(("Calsafen", name, 128, children), (Tab(piece), piece.m_name, piece.m_icon.texture.width, piece.transform.childCount));
            // Children are stripped of their own network, piece, wear and collider components; no view woke on the template.
            Assert.False(piece.GetComponent<ZNetView>().IsValid());
            Assert.Single(piece.GetComponentsInChildren<ZNetView>(true));
            Assert.Single(piece.GetComponentsInChildren<Piece>(true));
            Assert.Empty(piece.GetComponentsInChildren<WearNTear>(true));
            Assert.Single(piece.GetComponentsInChildren<Collider>(true));
            foreach (Transform child in piece.transform)
            {
                // A null material slot is named none, so it fails the gold check instead of
                // throwing.
                string[] materials = child.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).Select(m => m != null ? m.name : "none").ToArray();
                Assert.NotEmpty(materials);
                // The equality ties both ways: a child whose name contains _calsafen_ must use
                // only RenlaFen_RuneGold, and every other child must have at least one other
                // material.
                Assert.Equal(child.name.Contains("_calsafen_"), materials.All(m => m == "RenlaFen_RuneGold"));
            }
        }
    }

    [Fact]
    public void WithoutAWorldStructuresTimeOutAfter300Frames()
    {
        // Starts from no world: the fixture and the world are unloaded and the log cleared before
        // Jotunn and RenlaFen load again, so only messages from this load are checked.
        try
        {
            _world.Unload();
            ValheimHost.StopWorld();
            _world.Log.Clear();
            Chainloader.LoadPlugins(_world.ConfigDirectory, typeof(Jotunn.Main).Assembly, typeof(RenlaFenPlugin).Assembly);
            // 290 frames must pass with no timeout message and 15 more must bring it, bracketing
            // the 300-frame wait on both sides.
            EngineHost.RunFrames(290);
            Assert.DoesNotContain(_world.Log, line => line.Contains("Timed out"));
            EngineHost.RunFrames(15);

            Assert.Contains("Error|RenlaFen|Timed out waiting for vanilla Valheim prefabs. Calsafen Sigil/Monument/Totem were not registered.", _world.Log);
            // Only the structures, which are built from vanilla prefabs, are dropped; the dancers
            // still register.
            Assert.Null(PrefabManager.Instance.GetPrefab("piece_calsafen_sigil"));
            Assert.NotNull(PrefabManager.Instance.GetPrefab("Calsafen_DianeDancer"));
        }
        finally
        {
            // Restore brings back the world and the default plug-in load even if an assertion
            // failed.
            _world.Restore();
        }
    }

    [Fact]
    public void HammerRemovalClaimsACalsafenPieceAndLeavesOthersToTheGame()
    {
        // A Calsafen dancer and a vanilla pole both get another session as owner, so the local
        // player owns neither ZDO when removing them.
        Piece dancer = _world.Place("Calsafen_FreyaLaying", new Vector3(200f, 0f, 5f)).GetComponent<Piece>();
        Piece pole = _world.Place("piece_woodpole", new Vector3(200f, 0f, 8f)).GetComponent<Piece>();
        ZDO dancerZdo = dancer.GetComponent<ZNetView>().GetZDO();
        ZDO poleZdo = pole.GetComponent<ZNetView>().GetZDO();
        dancerZdo.SetOwner(OtherSession);
        poleZdo.SetOwner(OtherSession);

        Remove(dancer);
        Remove(pole);

        // Unity's overloaded == reports destroyed objects as null, so both game objects are gone.
        Assert.True(dancer == null && pole == null);
        // The game's removal leaves another peer's ZDO; the plug-in claims it first, so it goes too.
        Assert.Null(ZDOMan.instance.GetZDO(dancerZdo.m_uid));
        Assert.Same(poleZdo, ZDOMan.instance.GetZDO(poleZdo.m_uid));
        // The test destroys the leftover pole ZDO itself so it does not stay in the shared world.
        ZDOMan.instance.DestroyZDO(poleZdo);

        // The dancer's costs come back on the ground where it stood.
        List<ItemDrop> drops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(drop => Near(new Vector3(drop.transform.position.x, 0f, drop.transform.position.z), new Vector3(200f, 0f, 5f))).ToList();
        // Stacks are grouped by prefab and summed, so split stacks still add up to the recipe: 20
        // coins, 6 hides, 8 fine wood and 3 cores, sorted by name.
        Assert.Equal("Coins x20, DeerHide x6, FineWood x8, SurtlingCore x3",
            string.Join(", ", drops.GroupBy(drop => drop.m_itemData.m_dropPrefab.name).OrderBy(group => group.Key).Select(group => $"{group.Key} x{group.Sum(drop => drop.m_itemData.m_stack)}")));
        drops.ForEach(drop => ZNetScene.instance.Destroy(drop.gameObject));
    }

    [Fact]
    public void CalsafenPieceInAWardThePlayerCannotAccessIsNotRemoved()
    {
        // A ward at x = 220 whose creator is first set to another player, so the local player has
        // no access inside its area.
        GameObject ward = _world.Place("guard_stone", new Vector3(220f, 0f, 0f));
        try
        {
            ward.GetComponent<Piece>().SetCreator(OtherSession);
            Piece dancer = _world.Place("Calsafen_FreyaLaying", new Vector3(222f, 0f, 0f)).GetComponent<Piece>();

            Remove(dancer);
            // Removal was refused, so the dancer still exists.
            Assert.True(dancer != null);

            // Making the local player the ward's creator grants access, and the same removal now
            // succeeds.
            ward.GetComponent<Piece>().SetCreator(_world.Player.GetPlayerID());
            Remove(dancer);
            Assert.True(dancer == null);
        }
        finally
        {
            ZNetScene.instance.Destroy(ward);
        }
    }

    [Fact]
    public void RemoveCommandRemovesCalsafenPiecesWithinTheRadiusOrAllAndRefusesANonNumber()
    {
        Player player = _world.Player;
        Vector3 home = player.transform.position;
        // From the point the player is moved to, the near dancer is 3 m away, the far one 20 m,
        // and the vanilla pole 1 m but it is not a Calsafen piece.
        GameObject near = _world.Place("Calsafen_DianeDancer", new Vector3(200f, 0f, -23f));
        GameObject far = _world.Place("Calsafen_DianeDancer", new Vector3(200f, 0f, -40f));
        GameObject pole = _world.Place("piece_woodpole", new Vector3(201f, 0f, -20f));
        List<string> output = global::Console.instance.m_output;
        // Console lines printed before this test are skipped by count, so only this test's output
        // is compared.
        int before = output.Count;
        try
        {
            player.transform.position = new Vector3(200f, 0f, -20f);
            global::Console.instance.TryRunCommand("calsafen_remove 10");
            // A radius that is not a number prints the usage text instead of removing anything.
            global::Console.instance.TryRunCommand("calsafen_remove ten");
            EngineHost.Frame();

            // Radius 10 removes only the near dancer, so the output is one removal report followed
            // by the usage line from the non-number.
            Assert.Equal(new[] { "Removed 1 Calsafen pieces.", "calsafen_remove [radius]: Removes placed Calsafen pieces, or only those within [radius] metres of the player." },
                output.Skip(before));
            Assert.True(near == null && far != null && pole != null);

            // Without a radius every placed Calsafen piece goes, wherever it stands.
            global::Console.instance.TryRunCommand("calsafen_remove");
            EngineHost.Frame();
            // The pattern accepts any positive count, so pieces left elsewhere in the shared world
            // do not change the outcome.
            Assert.Matches(@"^Removed [1-9]\d* Calsafen pieces\.$", output.Last());
            Assert.True(far == null && pole != null);
        }
        finally
        {
            // Moves the player back and removes whatever survived, even after a failed assertion.
            player.transform.position = home;
            foreach (GameObject left in new[] { far, pole }.Where(go => go != null))
            {
                ZNetScene.instance.Destroy(left);
            }
        }
    }

    [Fact]
    public void CostCategoryStationColliderAndGroupSettingsShapeThePieces()
    {
        try
        {
            _world.Log.Clear();
            // Each triple is the section, key and value of a setting used for this reload.
            _world.Reload(
                ("General", "Enable sitting dancers", "false"),
                ("Build", "Piece category", "Sanctum"),
                ("Build", "Required crafting station", "piece_workbench"),
                ("Build", "Collider size multiplier", "2"),
                ("Recipes", "Recipe cost multiplier", "0.5"),
                ("Recipes", "Recover resources", "false"),
                ("Recipes - Standing dancers", "Item 2", ""),
                ("Recipes - Standing dancers", "Item 3 amount", "0"),
                ("Recipes - Laying dancers", "Item 2 amount", "5"));

            Piece diane = TablePiece("Calsafen_DianeDancer");
            // Multiplier 0.5 with Item 2 cleared and Item 3 set to amount 0 leaves two entries;
            // halves round up here, as 3 × 0.5 = 1.5 gives 2, and Recover false marks each entry
            // kept.
            Assert.Equal("FineWood x5 kept, SurtlingCore x2 kept", Cost(diane));
            // The laying dancers' Item 2 amount of 5 becomes 2.5 and then 3, while 8, 20 and 3
            // become 4, 10 and 2.
            Assert.Equal("FineWood x4 kept, DeerHide x3 kept, Coins x10 kept, SurtlingCore x2 kept", Cost(TablePiece("Calsafen_FreyaLaying")));
            // The required station is the CraftingStation component of the named vanilla prefab.
            Assert.Same(ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>(), diane.m_craftingStation);
            Assert.Equal(("Sanctum", "Sanctum"), (Tab(diane), Tab(TablePiece("piece_calsafen_sigil"))));
            // Collider multiplier 2 doubles the default 1.25 box to 2.5.
            Assert.True(Near(new Vector3(2.5f, 2.5f, 2.5f), diane.GetComponent<BoxCollider>().size));
            // Sitting dancers are switched off, so neither a prefab nor a table entry exists for
            // them.
            Assert.Null(PrefabManager.Instance.GetPrefab("Calsafen_FreyaSitting01"));
            Assert.Null(TablePiece("Calsafen_FreyaSitting02"));
            Assert.DoesNotContain(_world.Log, line => line.Contains("AddPieceCategory") || line.Contains("Calsafen category"));
            // Registered in the running world, the structures' vanilla parts left no ZDO in it.
            var zdos = (List<ZDO>)typeof(ZDOMan).GetMethod("GetAllZDOs", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ZDOMan.instance, null);
            Assert.DoesNotContain(zdos, zdo => zdo.GetPrefab() == "piece_darkwoodbeam".GetStableHashCode());

            // A whole product stays whole: 100 * 1.2 = 120.
            _world.Reload(("Recipes", "Recipe cost multiplier", "1.2"));
            // Recover false from the earlier reload still applies, so every entry stays kept; 30,
            // 8 and 10 become 36, 9.6 rounded to 10, and 12.
            Assert.Equal("Stone x120 kept, BlackMarble x36 kept, SurtlingCore x10 kept, Bronze x12 kept", Cost(TablePiece("piece_calsafen_monument")));
        }
        finally
        {
            _world.Restore();
        }
    }

    [Fact]
    public void CostMultiplierZeroMakesEveryDancerFree()
    {
        try
        {
            _world.Reload(("Recipes", "Recipe cost multiplier", "0"));

            // Multiplier 0 leaves no requirement, so Cost is an empty string for all 11 dancers,
            // and they must still be in the Calsafen tab.
            Assert.Equal(11, Hammer.m_pieces.Count(p => p != null && p.name.StartsWith("Calsafen_") && Tab(p.GetComponent<Piece>()) == "Calsafen" && Cost(p.GetComponent<Piece>()) == ""));
        }
        finally
        {
            _world.Restore();
        }
    }

    /// <summary>
    /// Harmony postfix on the plug-in's prefab loader that renames one dancer object in the
    /// returned prefab, so looking it up by its path fails; __result is Harmony's name for the
    /// return value.
    /// </summary>
    private static void HideEmily(GameObject __result)
    {
        __result.transform.Find("Interior/Mulheres/Emily_Dancing").gameObject.name = "Emily_Gone";
    }

    [Fact]
    public void DancerMissingFromTheBundleIsLoggedAndSkipped()
    {
        // A separate Harmony id, so UnpatchAll in finally removes only this test's patch.
        Harmony harmony = new("renlafen.tests.buildpieces");
        try
        {
            harmony.Patch(AccessTools.Method(typeof(RenlaFenPlugin), "LoadWhoreHousePrefab"), postfix: new HarmonyMethod(typeof(BuildPieceTests), nameof(HideEmily)));
            _world.Log.Clear();
            // The reload runs the patched loader, so the renamed dancer is missing while pieces
            // are registered.
            _world.Reload();

            Assert.Contains("Error|RenlaFen|Missing dancer GameObject 'Emily_Dancing' at 'Interior/Mulheres/Emily_Dancing'.", _world.Log);
            Assert.Null(TablePiece("Calsafen_EmilyDancer"));
            // Only the missing dancer is skipped: 10 of the 11 still register.
            Assert.Equal(10, Hammer.m_pieces.Count(p => p != null && p.name.StartsWith("Calsafen_") && Tab(p.GetComponent<Piece>()) == "Calsafen"));
        }
        finally
        {
            harmony.UnpatchAll(harmony.Id);
            _world.Restore();
        }
    }
}

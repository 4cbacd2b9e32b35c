/*
 * Tests the parrot content inside the shared world: prefabs and the egg item reaching ZNetScene
 * and ObjectDB, a load with parrots off, migration of old setting defaults, English words for
 * Jotunn and the game, and egg hatching. Parrot types that are not public, and their static
 * fields, are reached by name through reflection, and tests that change those fields put the saved
 * values back in finally. Hatching tests go through WithShortHatchTime, so the hatch time is short
 * and anything spawned near x = -200 is removed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using RenlaFen.Parrots;
using UnityEngine;
using Xunit;

namespace RenlaFen.Tests;

/// <summary>Parrot content (prefabs, egg item, creature, animator), its English words and egg hatching, around x = -200.</summary>
[Collection("World")]
public sealed class ParrotContentTests
{
    /// <summary>
    /// Resolved by name with throwOnError true, so a missing type fails when the class is first
    /// used.
    /// </summary>
    private static readonly Type ParrotsPlugin = typeof(ParrotRegistry).Assembly.GetType("RenlaFen.Parrots.ParrotsPlugin", true);
    private static readonly Type ParrotStrings = typeof(ParrotRegistry).Assembly.GetType("RenlaFen.Parrots.ParrotOriginalLocalization", true);
    /// <summary>
    /// Names of the static fields holding the bound parrot settings, read and cleared through
    /// reflection.
    /// </summary>
    private static readonly string[] ParrotSettings = { "ShoulderKey", "ShoulderHoldTime", "TamingTime", "HatchTime", "BreedingEnabled", "MaxParrotsNearby", "PregnancyDuration" };
    private const string HatchError = "Error|RenlaFen|PR_Parrot1 prefab not found in ZNetScene!";
    private readonly WorldFixture _world;

    public ParrotContentTests(WorldFixture world)
    {
        _world = world;
    }

    [Fact]
    public void ParrotPrefabsEggItemAndMacawReachTheGameWithTheAnimatorFromTheBundle()
    {
        foreach (string name in ParrotAssets.BackendPrefabs)
        {
            // Each backend prefab must be in ZNetScene and must be the very object Jotunn
            // registered.
            Assert.True(ZNetScene.instance.GetPrefab(name) != null, name + " is not in ZNetScene");
            Assert.Same(PrefabManager.Instance.GetPrefab(name), ZNetScene.instance.GetPrefab(name));
        }

        GameObject egg = ObjectDB.instance.GetItemPrefab("PR_ParrotEgg");
        Assert.Equal("$item_parrotegg", egg.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        // The egg's recipe exists but is disabled, so the egg cannot be crafted.
        Assert.False(ObjectDB.instance.m_recipes.Single(recipe => recipe.m_item != null && recipe.m_item.gameObject == egg).m_enabled);
        Character macaw = ZNetScene.instance.GetPrefab("PR_Parrot1").GetComponent<Character>();
        Assert.Equal("Macaw", macaw.m_name);
        Assert.Equal(Character.Faction.ForestMonsters, macaw.m_faction);
        Assert.Equal("PR_ParrotAnimator", ParrotRegistry.CachedAnimatorController?.name);
        // The registry's cached controller and the plugin's static field must be the same object.
        Assert.Same(ParrotRegistry.CachedAnimatorController, WorldFixture.GetField<RuntimeAnimatorController>(ParrotsPlugin, "CachedAnimatorController"));
    }

    [Fact]
    public void ParrotsOffRegistersNoParrotContentAndBindsNoParrotSetting()
    {
        // The settings are bound once per process: unbind them for this load and put them back after.
        object[] bound = ParrotSettings.Select(name => WorldFixture.GetField<object>(ParrotsPlugin, name)).ToArray();
        try
        {
            foreach (string name in ParrotSettings)
            {
                // Clearing the fields shows whether the reload binds them again.
                WorldFixture.SetField(ParrotsPlugin, name, null);
            }

            _world.Reload(("Parrots", "EnableParrots", "false"));
            _world.StartWorld();

            Assert.All(ParrotSettings, name => Assert.Null(WorldFixture.GetField<object>(ParrotsPlugin, name)));
            foreach (string name in ParrotAssets.BackendPrefabs.Concat(new[] { "PR_Parrot1", "PR_ParrotEgg" }))
            {
                Assert.True(PrefabManager.Instance.GetPrefab(name) == null, name + " was registered");
            }

            Assert.True(ObjectDB.instance.GetItemPrefab("PR_ParrotEgg") == null);
        }
        finally
        {
            for (int i = 0; i < ParrotSettings.Length; i++)
            {
                // Puts the original bound entries back field by field, in the same order.
                WorldFixture.SetField(ParrotsPlugin, ParrotSettings[i], bound[i]);
            }

            _world.Restore();
        }
    }

    [Fact]
    public void OldHatchAndTamingDefaultsMigrateTo120AndOtherValuesStay()
    {
        try
        {
            // With OldDefaultsMigrated false, the saved 300 and 600 are treated as old defaults
            // and both become 120.
            _world.Reload(("Parrots", "EggHatchSeconds", "300"), ("Parrots", "ParrotTamingTime", "600"), ("Parrots", "OldDefaultsMigrated", "false"));
            Assert.Equal((120f, 120f), (Saved("EggHatchSeconds"), Saved("ParrotTamingTime")));

            // Once migrated, values set later stay, old defaults too.
            _world.Reload(("Parrots", "EggHatchSeconds", "200"), ("Parrots", "ParrotTamingTime", "300"));
            Assert.Equal((200f, 300f), (Saved("EggHatchSeconds"), Saved("ParrotTamingTime")));
        }
        finally
        {
            _world.Restore();
        }
    }

    [Fact]
    public void EnglishWordsReachJotunnAndTheGameWhenALanguageIsSetUpAndAtTheMainMenu()
    {
        try
        {
            // A fresh Jotunn knows no parrot words, so only the plug-in's SetupLanguage postfix can bring them back.
            _world.Unload();
            // Clearing both registered flags makes the plug-in register its words again instead of
            // treating them as done.
            ResetStringFlags();
            _world.Reload();
            Localization.instance.SetupLanguage("English");
            AssertParrotWords();

            // The language set up while the plug-in was not loaded: the main menu registers the words.
            _world.Unload();
            ResetStringFlags();
            Localization.instance.SetupLanguage("English");
            _world.Reload();
            // After the reload but before the main menu, the token is still shown raw.
            Assert.Equal("$item_parrotegg", Localization.instance.Localize("$item_parrotegg"));
            // A FejdStartup object is created, as at the main menu, and the words must then be
            // present.
            new GameObject("_FejdStartup").AddComponent<FejdStartup>();
            AssertParrotWords();
            Assert.True(WorldFixture.GetField<bool>(ParrotsPlugin, "s_localizationsRegistered"));
        }
        finally
        {
            _world.Restore();
        }
    }

    [Fact]
    public void RestingEggHatchesATamedMacawThatFollowsTheClosePlayerAndOneFarFromPlayersStaysUncommanded()
    {
        WithShortHatchTime(() =>
        {
            // The player stands 10 m from the near egg and 50 m from the far one.
            _world.Player.transform.position = new Vector3(-200f, 0f, 10f);
            GameObject near = _world.Place("PR_ParrotEgg", new Vector3(-200f, 0f, 0f));
            GameObject far = _world.Place("PR_ParrotEgg", new Vector3(-200f, 0f, 60f));
            Assert.NotNull(near.GetComponent<ParrotEggHatch>());
            ZDO zdo = near.GetComponent<ZNetView>().GetZDO();

            // 5.5 s of play stores a timer of 5, which is 50% of the 10 s hatch time.
            EngineHost.RunSeconds(5.5f);
            Assert.Equal(5f, zdo.GetFloat("PR_HatchTimer"));
            Assert.Matches(@"^Parrot Egg\n.*Hatching: 50%", near.GetComponent<ItemDrop>().GetHoverText());

            // A world save keeps both eggs and the timer; the reload spawns the player where it stood.
            ZDOID farId = far.GetComponent<ZNetView>().GetZDO().m_uid;
            ValheimHost.SaveWorld();
            ValheimHost.ReloadWorld();
            (near, far) = (ZNetScene.instance.FindInstance(zdo.m_uid), ZNetScene.instance.FindInstance(farId));
            zdo = near.GetComponent<ZNetView>().GetZDO();
            Assert.True(far != null && zdo.GetFloat("PR_HatchTimer") == 5f);

            // Up to 400 frames of 0.02 s, which is 8 s of game time, stopping early once both eggs
            // are gone.
            for (int i = 0; i < 400 && (near != null || far != null); i++)
            {
                EngineHost.Frame(0.02f);
            }

            Assert.True(near == null && far == null, "the eggs did not hatch");
            // The egg's ZDO has left the world too, not just its object.
            Assert.Null(ZDOMan.instance.GetZDO(zdo.m_uid));
            Assert.Contains(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "vfx_spawn(Clone)" && Vector3.Distance(t.position, new Vector3(-200f, 0f, 0f)) < 0.01f);
            // Each macaw is looked for half a unit above its egg.
            GameObject nearParrot = ParrotNear(new Vector3(-200f, 0.5f, 0f));
            GameObject farParrot = ParrotNear(new Vector3(-200f, 0.5f, 60f));
            Assert.True(nearParrot != null && farParrot != null, "no macaw half a unit above each egg");
            Assert.True(nearParrot.GetComponent<Character>().IsTamed() && farParrot.GetComponent<Character>().IsTamed());
            Assert.Same(Player.m_localPlayer.gameObject, nearParrot.GetComponent<MonsterAI>().GetFollowTarget());
            Assert.Null(farParrot.GetComponent<MonsterAI>().GetFollowTarget());

            // A second save and reload checks that the tamed state is stored with the macaw.
            ZDOID macaw = nearParrot.GetComponent<ZNetView>().GetZDO().m_uid;
            ValheimHost.SaveWorld();
            ValheimHost.ReloadWorld();
            Assert.True(ZNetScene.instance.FindInstance(macaw).GetComponent<Character>().IsTamed());
        }, _world.StartWorld);
    }

    [Fact]
    public void FallingEggAndEggOwnedByAnotherPeerDoNotCount()
    {
        WithShortHatchTime(() =>
        {
            // One egg starts 1000 m up and the other gets an owner from another session, so
            // neither timer may advance on this client.
            GameObject falling = _world.Place("PR_ParrotEgg", new Vector3(-200f, 1000f, 80f));
            GameObject foreign = _world.Place("PR_ParrotEgg", new Vector3(-200f, 0f, 90f));
            foreign.GetComponent<ZNetView>().GetZDO().SetOwner(ValheimHost.SessionID + 1);

            // 12 s is past the 10 s hatch time, yet neither egg may hatch and both timers must
            // stay at 0.
            EngineHost.RunSeconds(12f);

            Assert.True(falling != null && foreign != null, "an egg hatched");
            // Still above 100 m after 12 s, so the egg never came to rest.
            Assert.True(falling.transform.position.y > 100f, "the falling egg landed");
            Assert.Equal(0f, falling.GetComponent<ZNetView>().GetZDO().GetFloat("PR_HatchTimer"));
            Assert.Equal(0f, foreign.GetComponent<ZNetView>().GetZDO().GetFloat("PR_HatchTimer"));
        });
    }

    [Fact]
    public void WithoutTheMacawPrefabHatchingLogsTheErrorAndStillConsumesTheEgg()
    {
        // The macaw prefab is removed from the name table by its stable hash, and the cleanup
        // action puts it back.
        int hash = "PR_Parrot1".GetStableHashCode();
        GameObject macaw = ZNetScene.instance.m_namedPrefabs[hash];
        WithShortHatchTime(() =>
        {
            ZNetScene.instance.m_namedPrefabs.Remove(hash);
            GameObject egg = _world.Place("PR_ParrotEgg", new Vector3(-200f, 0f, 100f));
            _world.Log.Clear();

            // 11 s is enough to pass the 10 s hatch time.
            EngineHost.RunSeconds(11f);

            Assert.True(egg == null, "the egg was not consumed");
            Assert.Contains(HatchError, _world.Log);
        }, () => ZNetScene.instance.m_namedPrefabs[hash] = macaw);
    }

    /// <summary>Runs the body with 4 - Egg / Hatch Time at its least (10 s), then removes what it left around x = -200.</summary>
    private static void WithShortHatchTime(Action body, Action cleanup = null)
    {
        // Reads the bound entry from the plugin's static HatchTime field so its value can be set
        // directly.
        ConfigEntry<float> hatchTime = WorldFixture.GetField<ConfigEntry<float>>(ParrotsPlugin, "HatchTime");
        float old = hatchTime.Value;
        try
        {
            hatchTime.Value = 10f;
            body();
        }
        finally
        {
            // Cleanup runs even when the body failed, before the area is cleared.
            cleanup?.Invoke();
            // Destroys every root object within 5 units of x = -200, measured on x alone, whatever
            // its z.
            foreach (Transform root in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.parent == null && Mathf.Abs(t.position.x + 200f) < 5f))
            {
                UnityEngine.Object.DestroyImmediate(root.gameObject);
            }

            hatchTime.Value = old;
        }
    }

    private static GameObject ParrotNear(Vector3 position)
    {
        // Spawned instances carry the prefab name plus a clone suffix, hence StartsWith, and must
        // lie within 0.1 of the expected spot.
        return UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None)
            .FirstOrDefault(c => c.name.StartsWith("PR_Parrot1", StringComparison.Ordinal) && Vector3.Distance(c.transform.position, position) < 0.1f)?.gameObject;
    }

    private float Saved(string key)
    {
        // Binding with a default of 0 gives back the saved value when one exists.
        return _world.Plugin.Config.Bind("Parrots", key, 0f).Value;
    }

    private static void ResetStringFlags()
    {
        WorldFixture.SetField(ParrotStrings, "s_registered", false);
        WorldFixture.SetField(ParrotsPlugin, "s_localizationsRegistered", false);
    }

    private static void AssertParrotWords()
    {
        // Reads Jotunn's private English translation table, keyed without the $ that the game's
        // Localize takes.
        var english = WorldFixture.GetField<Dictionary<string, Dictionary<string, string>>>(LocalizationManager.Instance, "_translations")["English"];
        Assert.Equal("Parrot Egg", english["item_parrotegg"]);
        Assert.Equal("Parrot Egg", Localization.instance.Localize("$item_parrotegg"));
        Assert.Equal("Blue-and-Yellow Macaw", Localization.instance.Localize("$enemy_parrot1"));
        Assert.Equal("Hatching", Localization.instance.Localize("$parrot_hatching"));
    }
}

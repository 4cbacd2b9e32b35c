/*
 * Tests two diagnostics and the debug-log settings. First, the plug-in keeps Jotunn's asset index
 * from warning about an ambiguous name only when a DeepNorth HotSpring prefab repeats a vanilla
 * path exactly. Second, a Harmony patch on ServerDevcommands' ComponentInfo.SearchComponents logs
 * prefabs with missing scripts once per process and then lets the original run. The asset tests
 * swap Jotunn's AssetManager singleton for a new one through reflection and always put the loaded
 * one back. The checks read the fixture's captured log lines, which have the form
 * level|source|message.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace ServerDevcommands
{
    /// <summary>Stands in for ServerDevcommands' ComponentInfo, another mod's class the parrot diagnostic patches.</summary>
    public static class ComponentInfo
    {
        /// <summary>
        /// Counts calls, so tests can see that the original body still ran under the patch.
        /// </summary>
        public static int Calls;

        /// <summary>
        /// NoInlining keeps this a real call that Harmony can patch and intercept.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SearchComponents()
        {
            Calls++;
        }
    }
}

namespace RenlaFen.Tests
{
    [Collection("World")]
    public sealed class DiagnosticsTests
    {
        /// <summary>
        /// Vanilla paths whose file names the HotSpring folder repeats; each name is indexed once
        /// as vanilla and once under HotSpring.
        /// </summary>
        private const string Stone = "Assets/world/Props/stone/Stone1_huge.prefab";
        private const string Pillar = "Assets/world/Props/Caverocks/caverock_pillar.prefab";
        private const string Highstone = "Assets/world/Props/Rocks/highstone.prefab";
        private const string HotSpring = "Assets/world/Props/DeepNorth/HotSpring/";

        /// <summary>
        /// Found by name with throwOnError true, so a missing type fails loudly when the class is
        /// first used.
        /// </summary>
        private static readonly Type Diagnostic = typeof(RenlaFenPlugin).Assembly.GetType("RenlaFen.Parrots.ParrotServerDevcommandsComponentInfoInstrumentation", true);

        private readonly WorldFixture _world;

        public DiagnosticsTests(WorldFixture world)
        {
            _world = world;
        }

        /// <summary>
        /// True once any captured line is Jotunn's ambiguous asset name warning; callers clear the
        /// log first so earlier warnings do not count.
        /// </summary>
        private bool Ambiguous() => _world.Log.Any(line => line.StartsWith("Warning|Jotunn|Ambiguous asset name", StringComparison.Ordinal));

        /// <summary>Runs the action on a fresh AssetManager index (the first path indexed keeps its name), then puts the loaded one back.</summary>
        private void WithFreshIndex(Action action)
        {
            AssetManager loaded = WorldFixture.GetField<AssetManager>(typeof(AssetManager), "_instance");
            // With _instance null, the next use of AssetManager.Instance works on a new, empty
            // index.
            WorldFixture.SetField(typeof(AssetManager), "_instance", null);
            try
            {
                action();
            }
            finally
            {
                WorldFixture.SetField(typeof(AssetManager), "_instance", loaded);
            }
        }

        [Fact]
        public void DeepNorthHotSpringPrefabsClashingWithTheirVanillaPathsAreSkippedSilently()
        {
            WithFreshIndex(() =>
            {
                // The vanilla paths are indexed before the log is cleared, so only warnings from
                // the HotSpring step are checked.
                foreach (string path in new[] { Stone, Pillar, Highstone })
                {
                    AssetManager.Instance.IndexAssetPath(path);
                }

                _world.Log.Clear();
                foreach (string name in new[] { "Stone1_huge", "caverock_pillar", "highstone" })
                {
                    AssetManager.Instance.IndexAssetPath(HotSpring + name + ".prefab");
                }

                Assert.False(Ambiguous());
            });
        }

        [Fact]
        public void OtherClashesGetJotunnsOwnAnswerIncludingDifferentlyCasedPaths()
        {
            WithFreshIndex(() =>
            {
                // A bundle's asset names are lowercase, so the HotSpring path no longer matches exactly.
                AssetBundle bundle = AssetBundle.LoadFromMemory(Encoding.UTF8.GetBytes($"UnityFS-placeholder\n{Stone}\n{HotSpring}Stone1_huge.prefab\n"));
                _world.Log.Clear();
                // Indexing the whole bundle must still warn, because its lowercase paths no longer
                // equal the vanilla path exactly.
                AssetManager.Instance.IndexBundle(bundle);
                Assert.True(Ambiguous());

                // The vanilla path in another case, and another mod's path.
                foreach ((string oldPath, string name) in new[] { (Pillar.ToLowerInvariant(), "caverock_pillar"), ("Assets/OtherMod/highstone.prefab", "highstone") })
                {
                    AssetManager.Instance.IndexAssetPath(oldPath);
                    _world.Log.Clear();
                    AssetManager.Instance.IndexAssetPath(HotSpring + name + ".prefab");
                    Assert.True(Ambiguous(), oldPath);
                }

                // Jotunn's own answer lets paths that differ only in case pass.
                AssetManager.Instance.IndexAssetPath("Assets/OtherMod/Diag_Rock.prefab");
                _world.Log.Clear();
                AssetManager.Instance.IndexAssetPath("assets/othermod/diag_rock.prefab");
                Assert.False(Ambiguous());
            });
        }

        [Fact]
        public void WithParrotDebugLogsTheFirstSearchComponentsLogsBrokenPrefabsOnceAndTheOriginalRuns()
        {
            // The bundle holds a scene prefab whose root lists a component type that does not
            // exist, and an item whose Visual child does the same.
            AssetBundle bundle = AssetBundle.LoadFromMemory(Encoding.UTF8.GetBytes(
                "UnityFS-placeholder\nAssets/Diag/PR_DiagProbe.prefab\n  . : ZNetView, DiagNoSuchScript\nAssets/Diag/DiagProbeItem.prefab\n  . : ItemDrop\n  Visual : DiagNoSuchScript\n"));
            GameObject scenePrefab = bundle.LoadAsset<GameObject>("PR_DiagProbe");
            GameObject itemPrefab = bundle.LoadAsset<GameObject>("DiagProbeItem");
            try
            {
                // Parrot debug logs are on, so the plug-in patches SearchComponents during this
                // reload.
                _world.Reload(("Parrots", "EnableParrotDebugLogs", "true"));
                // The probe prefabs are added to the scene and item lists so the diagnostic walks
                // them.
                ZNetScene.instance.m_prefabs.Add(scenePrefab);
                ObjectDB.instance.m_items.Add(itemPrefab);
                // _logged is the diagnostic's once-per-process flag; clearing it lets this test
                // see a first run.
                WorldFixture.SetField(Diagnostic, "_logged", false);
                ServerDevcommands.ComponentInfo.Calls = 0;
                _world.Log.Clear();

                ServerDevcommands.ComponentInfo.SearchComponents();

                // One call means the patch let the original body run as well.
                Assert.Equal(1, ServerDevcommands.ComponentInfo.Calls);
                // The expected indices count components across the hierarchy: the probe's
                // Transform and ZNetView come before the missing script at 2, and the item's
                // Transform, ItemDrop and the child's Transform come before it at 3.
                Assert.Contains("Warning|Unity|[CalsafenParrots] ComponentInfo diagnostic prefab='PR_DiagProbe' componentIndex=2 component=NULL missingMonoBehaviour=True registeredBy='RenlaFen.Parrots'", _world.Log);
                Assert.Contains("Warning|Unity|[CalsafenParrots] ComponentInfo diagnostic prefab='DiagProbeItem' componentIndex=3 component=NULL missingMonoBehaviour=True registeredBy='unknown'", _world.Log);
                Assert.Contains(_world.Log, line => line.StartsWith("Log|Unity|[CalsafenParrots] ComponentInfo diagnostic completed suspiciousComponents=", StringComparison.Ordinal));

                // Once per process: later calls go straight to the original.
                _world.Log.Clear();
                ServerDevcommands.ComponentInfo.SearchComponents();
                Assert.Equal(2, ServerDevcommands.ComponentInfo.Calls);
                Assert.DoesNotContain(_world.Log, line => line.Contains("ComponentInfo diagnostic"));
            }
            finally
            {
                // The probes leave the game lists and the flag is cleared again, so no other test
                // meets them.
                ZNetScene.instance.m_prefabs.Remove(scenePrefab);
                ObjectDB.instance.m_items.Remove(itemPrefab);
                WorldFixture.SetField(Diagnostic, "_logged", false);
                _world.Restore();
            }
        }

        [Fact]
        public void WithParrotDebugLogsOffSearchComponentsIsNotPatched()
        {
            WorldFixture.SetField(Diagnostic, "_logged", false);
            _world.Log.Clear();

            ServerDevcommands.ComponentInfo.SearchComponents();

            // GetPatchInfo gives null for a method nobody patched, so comparing with != true
            // passes both when there is no patch info and when no owner has the plug-in's id.
            Assert.True(Harmony.GetPatchInfo(AccessTools.Method(typeof(ServerDevcommands.ComponentInfo), "SearchComponents"))?.Owners.Contains(RenlaFenPlugin.ModGuid) != true);
            Assert.DoesNotContain(_world.Log, line => line.Contains("ComponentInfo diagnostic"));
        }

        /// <summary>The module a verbose (Info or Unity Log) line of RenlaFen belongs to, or null.</summary>
        private static string VerboseModule(string line)
        {
            // Only info lines from RenlaFen and Unity log lines tagged [Calsafen count as verbose;
            // warnings and errors give null.
            if (!line.StartsWith("Info|RenlaFen|", StringComparison.Ordinal) && !line.StartsWith("Log|Unity|[Calsafen", StringComparison.Ordinal))
            {
                return null;
            }

            // Airship and parrot lines carry their own tags; any other verbose line is taken as
            // the dancer module's.
            return line.Contains("[CalsafenAirships]") ? "Airship" : line.Contains("[CalsafenParrots]") ? "Parrot" : "Dancer";
        }

        [Fact]
        public void EachDebugSettingSwitchesOnlyItsOwnVerboseLinesWhileErrorsAlwaysShow()
        {
            try
            {
                // One setting at a time: switch it on, start a world, require that every verbose
                // line comes from that module, then unload.
                foreach ((string section, string key, string module) in new[] { ("Debug", "EnableDancerDebugLogs", "Dancer"), ("Debug", "EnableAirshipDebugLogs", "Airship"), ("Parrots", "EnableParrotDebugLogs", "Parrot") })
                {
                    _world.Log.Clear();
                    _world.Reload((section, key, "true"));
                    _world.StartWorld();
                    Assert.Equal(new[] { module }, _world.Log.Select(VerboseModule).Where(m => m != null).Distinct());
                    _world.Unload();
                    // Set back to false so the next pass has only its own setting on.
                    _world.SetConfigValue(section, key, "false");
                }
            }
            finally
            {
                _world.Log.Clear();
                _world.Restore();
            }

            // All off: a vehicle without its network root is still reported.
            GameObject broken = new GameObject("Calsafen_AirShipOne");
            broken.transform.position = new Vector3(800f, 0f, 0f);
            broken.AddComponent<Piece>();
            UnityEngine.Object.DestroyImmediate(broken);

            Assert.DoesNotContain(_world.Log, line => VerboseModule(line) != null);
            Assert.Contains(_world.Log, line => line.StartsWith("Error|Unity|[CalsafenAirships] INVALID VEHICLE BUILD PATH - missing root ZNetView", StringComparison.Ordinal));
        }
    }
}

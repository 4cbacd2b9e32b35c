/*
 * Harmony prefix on Jotunn's AssetManager.SkipAmbiguousPath. For three DeepNorth hot-spring prefab
 * paths, when the other path is exactly the paired prop path, it sets the result to true and skips
 * the original method. Every other input runs the original unchanged.
 */
using HarmonyLib;
using Jotunn.Managers;

namespace RenlaFen
{
    [HarmonyPatch(typeof(AssetManager), "SkipAmbiguousPath")]
    internal static class JotunnDeepNorthCompatibility
    {
        static bool Prefix(string oldPath, string newPath, string extension, ref bool __result)
        {
            if (extension != "prefab")
            {
                return true;
            }

            var replacementPath = newPath switch
            {
                "Assets/world/Props/DeepNorth/HotSpring/Stone1_huge.prefab" => "Assets/world/Props/stone/Stone1_huge.prefab",
                "Assets/world/Props/DeepNorth/HotSpring/caverock_pillar.prefab" => "Assets/world/Props/Caverocks/caverock_pillar.prefab",
                "Assets/world/Props/DeepNorth/HotSpring/highstone.prefab" => "Assets/world/Props/Rocks/highstone.prefab",
                _ => null
            };

            // The match is ordinal, so case must agree. An unlisted newPath yields null from the
            // switch and also falls through to the original.
            if (replacementPath == null || !string.Equals(oldPath, replacementPath, System.StringComparison.Ordinal))
            {
                return true;
            }

            __result = true;
            return false;
        }
    }
}

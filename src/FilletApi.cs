/*
 * Builds fillet prefab names by putting PrefabPrefix before a fish prefab name. It also rewrites
 * names that start with LegacyPrefabPrefix to use PrefabPrefix, so both spellings reduce to one
 * name.
 */
using System;

namespace FishGrazingAsImGoing
{
    public static class FilletApi
    {
        public const string PrefabPrefix = "dbff_RawFish_";
        internal const string LegacyPrefabPrefix = "FGAGI_RawFish_";

        public static string GetPrefabName(string fishPrefabName)
        {
            if (string.IsNullOrEmpty(fishPrefabName))
                throw new ArgumentException("A fish prefab name is required.", nameof(fishPrefabName));
            return PrefabPrefix + fishPrefabName;
        }

        internal static string CanonicalPrefabName(string prefabName)
        {
            if (prefabName == null || !prefabName.StartsWith(LegacyPrefabPrefix, StringComparison.Ordinal))
                return prefabName;
            // Only the leading prefix is swapped: LegacyPrefabPrefix + "Pike" becomes PrefabPrefix
            // + "Pike". Null input and names without that prefix come back unchanged.
            return PrefabPrefix + prefabName.Substring(LegacyPrefabPrefix.Length);
        }
    }
}

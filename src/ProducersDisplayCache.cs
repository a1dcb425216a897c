/*
 * Caches display strings for item prefabs: localized item names looked up by prefab name, and
 * comma-joined name lists or other built strings keyed by a caller's string.
 * GetConfiguredItemNames builds its lists through GetLocalizedName. GetOrAdd writes into the same
 * dictionary as GetConfiguredItemNames, so both draw their keys from one shared space. Three
 * Harmony postfixes empty both caches when the language is set up, when a localization CSV is
 * loaded, or when ObjectDB wakes, so stale names are rebuilt on the next lookup.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace Producers
{
    internal static class ProducersDisplayCache
    {
        private static readonly Dictionary<string, string> LocalizedNames =
            new Dictionary<string, string>(StringComparer.Ordinal);

        private static readonly Dictionary<string, string> ConfiguredItemNames =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// When the prefab or its shared item data can't be found, the prefab name itself is cached
        /// and returned, and it stays in the cache until Clear runs.
        /// </summary>
        internal static string GetLocalizedName(string prefabName)
        {
            if (LocalizedNames.TryGetValue(prefabName, out string cached))
                return cached;

            ItemDrop component = ObjectDB.instance
                ?.GetItemPrefab(prefabName)
                ?.GetComponent<ItemDrop>();

            string rawName = component?.m_itemData?.m_shared?.m_name;
            string value = !string.IsNullOrEmpty(rawName)
                ? Localization.instance.Localize(rawName)
                : prefabName;

            LocalizedNames[prefabName] = value;
            return value;
        }

        /// <summary>
        /// The cache is keyed only by raw, so once a value is stored, later calls with the same raw
        /// return it whatever prefabs holds. An empty sequence yields "-".
        /// </summary>
        internal static string GetConfiguredItemNames(string raw, IEnumerable<string> prefabs)
        {
            if (ConfiguredItemNames.TryGetValue(raw, out string cached))
                return cached;

            List<string> names = new List<string>();

            foreach (string prefab in prefabs)
            {
                names.Add(GetLocalizedName(prefab));
            }

            string value = names.Count > 0
                ? string.Join(", ", names)
                : "-";

            ConfiguredItemNames[raw] = value;
            return value;
        }

        internal static string GetOrAdd(string cacheKey, Func<string> build)
        {
            if (ConfiguredItemNames.TryGetValue(cacheKey, out string cached))
                return cached;

            string value = build();
            ConfiguredItemNames[cacheKey] = value;
            return value;
        }

        internal static void Clear()
        {
            LocalizedNames.Clear();
            ConfiguredItemNames.Clear();
        }

        [HarmonyPatch(typeof(Localization), "SetupLanguage")]
        private static class Localization_SetupLanguage_ClearCache
        {
            private static void Postfix() => Clear();
        }

        [HarmonyPatch(typeof(Localization), "LoadCSV")]
        private static class Localization_LoadCSV_ClearCache
        {
            private static void Postfix() => Clear();
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake_ClearCache
        {
            private static void Postfix() => Clear();
        }
    }
}

// Stand-in for the ItemManager library's PrefabManager: not ItemManager. A bundle is the calling
// plugin's embedded resource <folder>.<file>, loaded once; a registered prefab is added to
// ZNetScene's prefabs when ZNetScene wakes, through a Harmony prefix as the library does it.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ItemManager
{
    public static class PrefabManager
    {
        private static readonly Dictionary<string, AssetBundle> Bundles = new();
        internal static readonly List<GameObject> Prefabs = new();

        static PrefabManager() =>
            new Harmony("stubs.ItemManager").Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                prefix: new HarmonyMethod(typeof(PrefabManager), nameof(AddPrefabsToScene)));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle RegisterAssetBundle(string assetBundleFileName, string folderName = "assets") =>
            LoadBundle(Assembly.GetCallingAssembly(), assetBundleFileName, folderName);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject RegisterPrefab(string assetBundleFileName, string prefabName, string folderName = "assets")
        {
            GameObject prefab = LoadBundle(Assembly.GetCallingAssembly(), assetBundleFileName, folderName).LoadAsset<GameObject>(prefabName);
            if (prefab) Prefabs.Add(prefab);
            return prefab;
        }

        internal static AssetBundle LoadBundle(Assembly plugin, string assetBundleFileName, string folderName)
        {
            string resource = plugin.GetManifestResourceNames().Single(n => n.EndsWith($"{folderName}.{assetBundleFileName}"));
            if (!Bundles.TryGetValue(resource, out AssetBundle bundle))
                Bundles[resource] = bundle = AssetBundle.LoadFromStream(plugin.GetManifestResourceStream(resource));
            return bundle;
        }

        private static void AddPrefabsToScene(ZNetScene __instance) =>
            __instance.m_prefabs.AddRange(Prefabs.Where(p => !__instance.m_prefabs.Contains(p)));
    }
}

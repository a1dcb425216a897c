// Stand-in for the PieceManager library (BuildPiece, MaterialReplacer): not PieceManager. A
// BuildPiece's prefab joins ZNetScene's prefabs when ZNetScene wakes, as PrefabManager's do, and
// when ObjectDB wakes (a Harmony postfix, as the library does it) it stands on the hammer's piece
// table with its category, its crafting station and its requirements. MaterialReplacer only
// records: there is no renderer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PieceManager
{
    /// <summary>
    /// Only Workbench exists in this stub, while the library also offers the game's other stations
    /// and custom ones.
    /// </summary>
    public enum CraftingTable
    {
        Workbench,
    }

    public enum BuildPieceCategory
    {
        Crafting,
    }

    public struct SpecialProperties
    {
        public bool AdminOnly;
    }

    public sealed class CraftingStationList
    {
        internal CraftingTable Table { get; private set; }

        public void Set(CraftingTable table) => Table = table;
    }

    public sealed class BuildingPieceCategory
    {
        internal BuildPieceCategory Category { get; private set; }

        public void Set(BuildPieceCategory category) => Category = category;
    }

    public sealed class RequiredItemList
    {
        internal readonly List<(string Item, int Amount, bool Recover)> Requirements = new();

        public void Add(string itemName, int amount, bool recover) => Requirements.Add((itemName, amount, recover));
    }

    public sealed class BuildPiece
    {
        private static readonly List<BuildPiece> RegisteredPieces = new();

        public readonly GameObject Prefab;
        public readonly CraftingStationList Crafting = new();
        public readonly BuildingPieceCategory Category = new();
        public readonly RequiredItemList RequiredItems = new();
        /// <summary>
        /// AdminOnly is never read here, while the library keeps such pieces from players who are
        /// not admins.
        /// </summary>
        public SpecialProperties SpecialProperties;

        static BuildPiece() =>
            new Harmony("stubs.PieceManager").Patch(AccessTools.Method(typeof(ObjectDB), "Awake"),
                postfix: new HarmonyMethod(typeof(BuildPiece), nameof(AddToHammer)));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public BuildPiece(string assetBundleFileName, string prefabName, string folderName = "assets")
        {
            Prefab = ItemManager.PrefabManager.LoadBundle(Assembly.GetCallingAssembly(), assetBundleFileName, folderName).LoadAsset<GameObject>(prefabName);
            ItemManager.PrefabManager.Prefabs.Add(Prefab);
            RegisteredPieces.Add(this);
        }

        private static void AddToHammer(ObjectDB __instance)
        {
            PieceTable table = __instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (table == null) return;

            foreach (BuildPiece buildPiece in RegisteredPieces)
            {
                Piece piece = buildPiece.Prefab.GetComponent<Piece>();
                string stationPrefab = "piece_" + buildPiece.Crafting.Table.ToString().ToLowerInvariant();
                piece.m_category = Enum.Parse<Piece.PieceCategory>(buildPiece.Category.Category.ToString());
                piece.m_craftingStation = table.m_pieces.Where(p => p.name == stationPrefab)
                    .Select(p => p.GetComponent<CraftingStation>()).FirstOrDefault();
                piece.m_resources = buildPiece.RequiredItems.Requirements.Select(r => new Piece.Requirement
                {
                    m_resItem = __instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(),
                    m_amount = r.Amount,
                    m_recover = r.Recover,
                }).ToArray();
                if (!table.m_pieces.Contains(buildPiece.Prefab)) table.m_pieces.Add(buildPiece.Prefab);
            }
        }
    }

    public static class MaterialReplacer
    {
        public enum ShaderType
        {
            UseUnityShader,
        }

        internal static readonly Dictionary<GameObject, ShaderType> ObjectsForShaderReplace = new();

        public static void RegisterGameObjectForShaderSwap(GameObject go, ShaderType type) => ObjectsForShaderReplace[go] = type;
    }
}

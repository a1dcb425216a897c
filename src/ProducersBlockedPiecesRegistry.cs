/*
 * Hides the vanilla beehive while CE_BlockVanillaBeeHive is on. One patch neuters matching recipes
 * when ObjectDB wakes. Another strips matching pieces from each PieceTable after the table
 * recomputes what is available. Both patches match exact prefab names through IsBlocked against
 * BlockedPrefabs.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Producers
{
    internal static class ProducersBlockedPiecesRegistry
    {
        /// <summary>
        /// Holds exact, case-sensitive prefab names; adding a name here hides that piece as well.
        /// </summary>
        internal static readonly HashSet<string> BlockedPrefabs = new HashSet<string>
        {
            "piece_beehive",
        };

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake_BlockVanillaBeeHive
        {
            private static void Postfix(ObjectDB __instance)
            {
                if (!ProducersPlugin.CE_BlockVanillaBeeHive.Value)
                {
                    return;
                }
                if (__instance == null || __instance.m_recipes == null)
                {
                    return;
                }

                foreach (Recipe recipe in __instance.m_recipes)
                {
                    if (recipe?.m_item == null)
                    {
                        continue;
                    }

                    if (IsBlocked(recipe.m_item.gameObject.name))
                    {
                        // Besides disabling the recipe, setting a zero amount and an empty
                        // resource list leaves nothing to craft and nothing to pay.
                        recipe.m_enabled = false;
                        recipe.m_amount = 0;
                        recipe.m_resources = new Piece.Requirement[] { };
                    }
                }
            }
        }

        [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
        private static class PieceTable_UpdateAvailable_BlockVanillaBeeHive
        {
            private static bool IsBlockedPiece(Piece piece)
            {
                return piece != null && IsBlocked(piece.gameObject.name);
            }

            private static void Postfix(PieceTable __instance)
            {
                if (__instance == null || !ProducersPlugin.CE_BlockVanillaBeeHive.Value) return;

                // This runs after the game has rebuilt its lists, so the removal holds until the
                // next UpdateAvailable call rebuilds them.
                __instance.m_availablePieces.RemoveWhere(IsBlockedPiece);
                __instance.m_enabledPieces.RemoveWhere(IsBlockedPiece);

                foreach (List<Piece> list in __instance.m_availablePiecesByCategory)
                {
                    // Null category lists are skipped.
                    list?.RemoveAll(IsBlockedPiece);
                }
            }
        }

        /// <summary>
        /// Rechecks the option, so callers get false while it is off; null or empty names are never
        /// blocked.
        /// </summary>
        internal static bool IsBlocked(string prefab)
        {
            if (!ProducersPlugin.CE_BlockVanillaBeeHive.Value)
            {
                return false;
            }
            return !string.IsNullOrEmpty(prefab) && BlockedPrefabs.Contains(prefab);
        }
    }
}

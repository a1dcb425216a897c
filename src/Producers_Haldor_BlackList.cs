/*
 * Filters the trader's stock. When either fishing-item option is on, a Harmony prefix builds the
 * item list itself, drops the blocked rod or bait, and skips the original method. When both
 * options are off, the original runs unchanged.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace Producers
{
    internal static class Producers_Haldor_BlackList
    {
        [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
        private static class Trader_GetAvailableItems_BlockFishingItems
        {
            private static bool Prefix(Trader __instance, ref List<Trader.TradeItem> __result)
            {
                if (!ProducersPlugin.CE_BlockHaldorFishingRod.Value &&
                    !ProducersPlugin.CE_BlockHaldorFishingBait.Value)
                {
                    return true;
                }

                List<Trader.TradeItem> filtered = new List<Trader.TradeItem>();

                foreach (Trader.TradeItem tradeItem in __instance.m_items)
                {
                    if (tradeItem == null)
                    {
                        continue;
                    }

                    if (IsBlockedTraderItem(tradeItem))
                    {
                        continue;
                    }

                    // Keeps the normal gating: items with no required global key are always
                    // listed, and the others only once that key is set in the world.
                    if (string.IsNullOrEmpty(tradeItem.m_requiredGlobalKey) ||
                        ZoneSystem.instance.GetGlobalKey(tradeItem.m_requiredGlobalKey))
                    {
                        filtered.Add(tradeItem);
                    }
                }

                __result = filtered;
                // Returning false skips the original GetAvailableItems, so __result is the final
                // list.
                return false;
            }
        }

        /// <summary>
        /// Matches the prefab's exact name, and each name is blocked only by its own option; items
        /// with a missing prefab are never blocked.
        /// </summary>
        private static bool IsBlockedTraderItem(Trader.TradeItem tradeItem)
        {
            string? prefab = tradeItem?.m_prefab?.name;
            if (prefab is null) return false;
            return prefab switch
            {
                "FishingRod" => ProducersPlugin.CE_BlockHaldorFishingRod.Value,
                "FishingBait" => ProducersPlugin.CE_BlockHaldorFishingBait.Value,
                _ => false
            };
        }
    }
    
}

/*
 * Turns configured consumable items in a hive container into Honey in whole batches, paced by a
 * timer that Producers_PersistentTimer keeps under two ZDO keys on the hive's network object.
 * Harmony postfixes add this component to the hive prefab when ZNetScene wakes, cache the Honey
 * item prefab when ObjectDB wakes, and replace the container's hover name and text with production
 * status. Each instance's Awake sets up the timer and starts a once-per-second ownership check,
 * which runs the production tick only while this client owns the network object. Config values are
 * read through clamped properties on every use, so config edits apply without reloading.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Producers
{

/// <summary>
/// RD_BeeHive
/// Converts a selectable consumable material to Honey over time.
///
/// To work:
/// - the ZNetScene must contain a GameObject named RDP_beehive
/// - the ObjectDB must contain an item named Honey
///
/// </summary>
internal sealed class RD_BeeHive : MonoBehaviour
{
    [HarmonyPatch(typeof(Container), "GetHoverName")]
    private static class Container_GetHoverName_BeeHive
    {
        /// <summary>
        /// Only containers carrying this component are changed; the name is the piece name captured
        /// in Awake, or the default container token.
        /// </summary>
        private static void Postfix(Container __instance, ref string __result)
        {
            if (!__instance.TryGetComponent<RD_BeeHive>(out var hive)) return;
            __result = hive._name;
        }
    }

    [HarmonyPatch(typeof(Container), "GetHoverText")]
    private static class Container_GetHoverText_BeeHive
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            if (!__instance.TryGetComponent<RD_BeeHive>(out var hive)) return;

            // Builds the recipe line from the localized Honey name, the per-batch input count and
            // the configured input names, for example "5x" followed by the list.
            string productionHint =
                "<color=yellow>" + ProducersDisplayCache.GetLocalizedName(RD_BeeHive.HoneyPrefabName) + "</color>: " +
                RD_BeeHive.ConsumablePerBatch.ToString() + "x " + RD_BeeHive.GetValidConsumableDisplayNames();

            string baseName = Localization.instance.Localize(hive._name);
            string openText = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

            // Without ward access the player sees only the name, the recipe and a no-access
            // message; the honey count and open prompt are withheld.
            if (!PrivateArea.CheckAccess(hive.transform.position, 0f, false, false))
            {
                __result = Localization.instance.Localize(baseName + "\n" + productionHint + "\n$piece_noaccess");
            }
            else
            {
                int currentHoney = hive.GetHoneyCount();
                var inventory = hive._container != null ? hive._container.GetInventory() : null;

                // Statuses are tested in order, so a hive that is full reports full even when it
                // also lacks inputs, and a missing inventory reads as no consumable.
                if (inventory == null)
                {
                    __result = string.Format("{0}\n{1}\n({2}/{3})\n{4}\n<color=red>{5}</color>",
                        baseName, productionHint, currentHoney, RD_BeeHive.MaxHoney, openText, Localization.instance.Localize(RD_BeeHive.TokenNoConsumable));
                }
                else if (hive.IsFullForProduction(inventory))
                {
                    __result = string.Format("{0}\n{1}\n({2}/{3})\n{4}\n<color=red>{5}</color>",
                        baseName, productionHint, currentHoney, RD_BeeHive.MaxHoney, openText, Localization.instance.Localize(RD_BeeHive.TokenFull));
                }
                else if (!RD_BeeHive.HasEnoughConsumableForBatch(inventory))
                {
                    __result = string.Format("{0}\n{1}\n({2}/{3})\n{4}\n<color=red>{5}</color>",
                        baseName, productionHint, currentHoney, RD_BeeHive.MaxHoney, openText, Localization.instance.Localize(RD_BeeHive.TokenNoConsumable));
                }
                else
                {
                    __result = string.Format("{0}\n{1}\n({2}/{3})\n{4}\n<color=orange>{5}</color>",
                        baseName, productionHint, currentHoney, RD_BeeHive.MaxHoney, openText, Localization.instance.Localize(RD_BeeHive.TokenWorking));
                }
            }
        }
    }

    /// <summary>
    /// This component is added on any ZNetScene Prefab of type RDP_beehive.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class ZNetScene_Awake_AddBeeHive
    {
        private static void Postfix(ZNetScene __instance)
        {
            if (__instance == null) return;

            // Adding the component to the prefab, not to live objects, means every hive
            // instantiated from it afterwards gets one.
            GameObject hive = __instance.GetPrefab(RD_BeeHive.BeeHivePrefabName);
            if (!hive) return;

            var piece = hive.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_waterPiece = false;
                piece.m_noInWater = false;
                piece.m_groundPiece = true;
            }

            // The check prevents a second component if this postfix runs again on a later scene
            // wake.
            if (!hive.GetComponent<RD_BeeHive>()) hive.AddComponent<RD_BeeHive>();
        }
    }

    /// <summary>
    /// Cache a reference to the Honey prefab, used to spawn items in hives.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class ObjectDB_Awake_CacheHoney
    {
        private static void Postfix(ObjectDB __instance)
        {
            if (__instance == null) return;

            // When Honey is missing the cached prefab is cleared, and both CanProduceOneBatchNow
            // and TryAddHoney then refuse, so production stays paused.
            GameObject honey = __instance.GetItemPrefab(RD_BeeHive.HoneyPrefabName);
            if (!honey)
            {
                RD_BeeHive._honeyItemPrefab = null;
                return;
            }

            RD_BeeHive._honeyItemPrefab = honey.GetComponent<ItemDrop>();
        }
    }

    private const string BeeHivePrefabName = "RDP_beehive";
    private const string HoneyPrefabName = "Honey";
    private const string TokenWorking = "$ve_beehive_working";
    private const string TokenNoConsumable = "$ve_beehive_no_consumable";
    private const string TokenFull = "$ve_beehive_full";

    /// <summary>
    /// Each config value is clamped: a batch time of 0 becomes 0.1 seconds and any count below 1
    /// becomes 1, which keeps the divisions in UpdateBeeHivePersistent away from zero.
    /// </summary>
    private static float SecPerBatch => Mathf.Max(0.1f, ProducersPlugin.CE_BeeHive_SecPerBatch.Value);
    private static int ConsumablePerBatch => Mathf.Max(1, ProducersPlugin.CE_BeeHive_ConsumablePerBatch.Value);
    private static int HoneyPerBatch => Mathf.Max(1, ProducersPlugin.CE_BeeHive_HoneyPerBatch.Value);
    private static int MaxHoney => Mathf.Max(1, ProducersPlugin.CE_BeeHive_MaxHoney.Value);

    /// <summary>
    /// Stable hashes give the same ZDO keys on every peer, so the stored timer survives ownership
    /// changes.
    /// </summary>
    private static readonly int ZdoStartTimeHash = "ve_beehive_starttime".GetStableHashCode();
    private static readonly int ZdoAccTimeHash = "ve_beehive_acctime".GetStableHashCode();
    /// <summary>
    /// The parsed set is cached against the raw config text and rebuilt only when that text
    /// changes.
    /// </summary>
    private static string _cachedConsumablesRaw = null;
    private static HashSet<string> _cachedConsumablePrefabNames = new HashSet<string>(StringComparer.Ordinal);

    private ZNetView _nview = null;
    private Piece _piece = null;
    private Container _container = null;
    /// <summary>
    /// Kept when the piece is missing or has an empty name.
    /// </summary>
    private string _name = "$piece_container";
    /// <summary>
    /// Records whether the production InvokeRepeating is scheduled, so it is neither started twice
    /// nor cancelled when it is not running.
    /// </summary>
    private bool _productionTickRunning;

    private static ItemDrop _honeyItemPrefab;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _piece = GetComponent<Piece>();
        _container = GetComponent<Container>();

        if (_piece != null && !string.IsNullOrEmpty(_piece.m_name))
        {
            _name = _piece.m_name;
        }

        // Without a valid network view, a container and an inventory the timer is never
        // initialized and no tick is scheduled, so the instance stays inert.
        if (_nview == null || !_nview.IsValid()) return;
        if (_container == null) return;

        var inventory = _container.GetInventory();
        if (inventory == null) return;

        InitializePlacementData();

        InvokeRepeating(nameof(UpdateOwnershipTick), 1f, 1f);
    }


    /// <summary>
    /// Ownership can move between clients, so this once-per-second check starts the production tick
    /// on gaining ownership and cancels it on losing ownership or when the view becomes invalid.
    /// </summary>
    private void UpdateOwnershipTick()
    {
        if (_nview == null || !_nview.IsValid())
        {
            if (_productionTickRunning)
            {
                CancelInvoke(nameof(UpdateBeeHivePersistent));
                _productionTickRunning = false;
            }
            return;
        }

        bool isOwner = _nview.IsOwner();
        if (isOwner)
        {
            if (!_productionTickRunning)
            {
                InvokeRepeating(nameof(UpdateBeeHivePersistent), 1f, 1f);
                _productionTickRunning = true;
            }
        }
        else
        {
            if (_productionTickRunning)
            {
                CancelInvoke(nameof(UpdateBeeHivePersistent));
                _productionTickRunning = false;
            }
        }
    }

    /// <summary>
    /// These four wrappers bind the shared timer helper to this hive's two keys: a start time and
    /// an accumulator that holds seconds not yet spent on a batch.
    /// </summary>
    private void ResetProductionClock()
    {
        Producers_PersistentTimer.ResetProductionClock(_nview, ZdoStartTimeHash, ZdoAccTimeHash);
    }

    private double GetDeltaTime()
    {
        return Producers_PersistentTimer.GetDeltaTime(_nview, ZdoStartTimeHash);
    }

    private float GetAccumulator()
    {
        return Producers_PersistentTimer.GetAccumulator(_nview, ZdoAccTimeHash);
    }

    private void SetAccumulator(float t)
    {
        Producers_PersistentTimer.SetAccumulator(_nview, ZdoAccTimeHash, t);
    }

    /// <summary>
    /// Re-applies on the instance the same placement flags the prefab patch sets, then creates the
    /// timer entries.
    /// </summary>
    private void InitializePlacementData()
    {
        if (_piece != null)
        {
            _piece.m_waterPiece = false;
            _piece.m_noInWater = false;
            _piece.m_groundPiece = true;
        }

        Producers_PersistentTimer.InitializePersistentTimer(_nview, ZdoStartTimeHash, ZdoAccTimeHash);
    }

    private static HashSet<string> GetValidConsumablePrefabNames()
    {
        string raw = ProducersPlugin.CE_BeeHive_ConsumablePrefab?.Value ?? string.Empty;
        if (string.Equals(_cachedConsumablesRaw, raw, StringComparison.Ordinal))
        {
            return _cachedConsumablePrefabNames;
        }

        _cachedConsumablesRaw = raw;
        _cachedConsumablePrefabNames = ParseConsumablePrefabNames(raw);
        return _cachedConsumablePrefabNames;
    }

    private static HashSet<string> ParseConsumablePrefabNames(string raw)
    {
        HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);

        if (!string.IsNullOrWhiteSpace(raw))
        {
            // Names are split on commas, trimmed and stripped of blanks, with duplicates collapsed
            // by the set and at most 10 names kept; " Dandelion, ,Thistle,Dandelion" yields
            // Dandelion and Thistle, and a blank config falls back to Dandelion alone. Matching is
            // case-sensitive.
            string[] parts = raw.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string prefab = parts[i].Trim();
                if (string.IsNullOrWhiteSpace(prefab)) continue;
                result.Add(prefab);
                if (result.Count >= 10) break;
            }
        }

        if (result.Count == 0)
        {
            result.Add("Dandelion");
        }

        return result;
    }

    private static bool IsValidConsumablePrefab(string prefabName)
    {
        return !string.IsNullOrWhiteSpace(prefabName) && GetValidConsumablePrefabNames().Contains(prefabName);
    }

    private static string GetValidConsumableDisplayNames()
    {
        string raw = ProducersPlugin.CE_BeeHive_ConsumablePrefab?.Value ?? string.Empty;
        // The display cache key includes the raw config text, so the shown names change when the
        // config does.
        return ProducersDisplayCache.GetConfiguredItemNames("beehive:" + raw, GetValidConsumablePrefabNames());
    }

    private bool TryConsumeConsumable(Inventory inventory, int amountNeeded)
    {
        if (amountNeeded <= 0) return true;
        int remaining = amountNeeded;

        // Iterates over a copy because RemoveItem changes the inventory; the amount may be taken
        // from several stacks.
        foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
        {
            if (item.m_dropPrefab == null) continue;
            if (!IsValidConsumablePrefab(item.m_dropPrefab.name)) continue;

            int take = Math.Min(item.m_stack, remaining);
            if (take > 0 && inventory.RemoveItem(item, take)) remaining -= take;
            if (remaining <= 0) return true;
        }

        // Reached when the valid stacks ran out; anything already removed stays removed.
        return false;
    }

    /// <summary>
    /// Stops counting as soon as one batch's worth is found.
    /// </summary>
    private static bool HasEnoughConsumableForBatch(Inventory inventory)
    {
        int count = 0;
        foreach (var item in inventory.GetAllItems())
        {
            if (item.m_dropPrefab == null) continue;
            if (!IsValidConsumablePrefab(item.m_dropPrefab.name)) continue;

            count += item.m_stack;
            if (count >= ConsumablePerBatch) return true;
        }
        return false;
    }

    private static int GetConsumableCount(Inventory inventory)
    {
        // Sums in a long and saturates at int.MaxValue so many large stacks cannot overflow the
        // result.
        long count = 0L;
        foreach (var item in inventory.GetAllItems())
        {
            if (item.m_dropPrefab == null) continue;
            if (!IsValidConsumablePrefab(item.m_dropPrefab.name)) continue;
            count += item.m_stack;
            if (count >= int.MaxValue) return int.MaxValue;
        }
        return (int)count;
    }

    /// <summary>
    /// Runs once per second, only on the owner while owned.
    /// </summary>
    private void UpdateBeeHivePersistent()
    {
        if (!_nview.IsValid()) return;
        if (!_nview.IsOwner()) return;

        var inventory = _container.GetInventory();
        if (inventory == null) return;

        // When a batch is impossible the clock is reset, so idle time is not banked towards later
        // output.
        if (!CanProduceOneBatchNow(inventory))
        {
            ResetProductionClock();
            return;
        }

        // Elapsed time plus carried seconds gives the spendable time; with 60 seconds per batch,
        // 30 carried and 100 elapsed, total is 130 and the time allows 2 batches.
        double delta = GetDeltaTime();
        float total = GetAccumulator() + (float)delta;

        float rawBatches = total / SecPerBatch;
        int theoreticalBatches = rawBatches >= int.MaxValue ? int.MaxValue : Mathf.FloorToInt(rawBatches);
        // Batches are also capped by inputs and honey room: 7 inputs at 5 per batch allow 1, and
        // MaxHoney 10 with 6 held and 3 per batch allows 4 / 3 = 1, so the example yields 1.
        int maxFromConsumable = GetConsumableCount(inventory) / ConsumablePerBatch;
        int spaceForHoney = Mathf.Max(0, MaxHoney - GetHoneyCount()) / HoneyPerBatch;
        int batches = Mathf.Min(theoreticalBatches, Mathf.Min(maxFromConsumable, spaceForHoney));

        // Too little time for even one batch: the total is stored and spent on a later tick.
        if (batches <= 0)
        {
            SetAccumulator(total);
            return;
        }

        int produced = 0;

        // Each batch re-checks feasibility because consuming inputs and adding honey change slots
        // and stacks.
        for (int i = 0; i < batches; i++)
        {
            if (!CanProduceOneBatchNow(inventory)) break;
            if (!TryConsumeConsumable(inventory, ConsumablePerBatch)) break;
            if (!TryAddHoney(inventory, HoneyPerBatch)) break;

            produced += 1;
        }

        // If the first batch failed nothing changed in time terms, so the clock restarts.
        if (produced <= 0)
        {
            ResetProductionClock();
            return;
        }

        // Only the produced batches' time is spent; in the example 130 - 60 leaves 70 seconds
        // carried, clamped at zero.
        total -= produced * SecPerBatch;
        if (total < 0f) total = 0f;

        // When no further batch is possible the leftover is discarded by a reset, so it cannot
        // trigger a burst once inputs return.
        if (!CanProduceOneBatchNow(inventory))
        {
            ResetProductionClock();
        }
        else
        {
            SetAccumulator(total);
        }
    }

    private bool TryAddHoney(Inventory inventory, int amount)
    {
        if (_honeyItemPrefab == null) return false;

        // Builds a fresh item from a clone of the prefab's data at quality 1 with the batch amount
        // as its stack; a false from AddItem ends the batch loop.
        var itemData = _honeyItemPrefab.m_itemData.Clone();
        itemData.m_dropPrefab = _honeyItemPrefab.gameObject;
        itemData.m_stack = amount;
        itemData.m_quality = 1;

        return inventory.AddItem(itemData);
    }

    /// <summary>
    /// True when the existing Honey stacks have room for a whole batch below their max stack
    /// size, so added honey could merge into them without a free slot.
    /// </summary>
    private static bool CanStackHoney(Inventory inventory)
    {
        // Sums free room across all Honey stacks; two stacks of 45 with a max of 50 give 10 room,
        // though that room may be split between stacks.
        int room = 0;
        foreach (var item in inventory.GetAllItems())
        {
            if (item.m_dropPrefab == null) continue;
            if (item.m_dropPrefab.name != HoneyPrefabName) continue;
            room += Mathf.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        }
        return room >= HoneyPerBatch;
    }

    /// <summary>
    /// Returns true only when one full production batch can be completed now.
    /// Pauses production when space is too small for one honey batch.
    /// </summary>
    private bool CanProduceOneBatchNow(Inventory inventory)
    {
        // Checks are ordered from inputs to honey room to slot or stack room, with the prefab
        // check last; any failure pauses production.
        if (!HasEnoughConsumableForBatch(inventory)) return false;

        int current = GetHoneyCount();
        int spaceLeft = Mathf.Max(0, MaxHoney - current);
        if (spaceLeft < HoneyPerBatch) return false;

        // The MaxHoney limit alone is not enough. The container also needs a free slot or Honey
        // stacks with room for the batch.
        bool targetStackCanHaveSpace = inventory.HaveEmptySlot() || CanStackHoney(inventory);
        if (!targetStackCanHaveSpace) return false;

        if (_honeyItemPrefab == null) return false;

        return true;
    }

    /// <summary>
    /// True when no more honey batches can be safely produced, regardless of fuel left.
    /// </summary>
    private bool IsFullForProduction(Inventory inventory)
    {
        // Same room checks as CanProduceOneBatchNow without the input and prefab tests, so hover
        // text can tell full apart from out of inputs.
        int current = GetHoneyCount();
        int spaceLeft = Mathf.Max(0, MaxHoney - current);
        if (spaceLeft < HoneyPerBatch) return true;

        bool targetStackCanHaveSpace = inventory.HaveEmptySlot() || CanStackHoney(inventory);
        if (!targetStackCanHaveSpace) return true;

        return false;
    }

    private int GetHoneyCount()
    {
        // Returns 0 without a container or inventory; Honey is recognized by its drop prefab name,
        // and stacks are summed.
        var inventory = _container != null ? _container.GetInventory() : null;
        if (inventory == null) return 0;

        int count = 0;
        foreach (var item in inventory.GetAllItems())
        {
            if (item.m_dropPrefab == null) continue;
            if (item.m_dropPrefab.name != HoneyPrefabName) continue;
            count += item.m_stack;
        }

        return count;
    }
}
}

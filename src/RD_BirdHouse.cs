/*
 * Turns a container piece into a feather producer: while this client owns the networked object, a
 * once-per-second tick turns configured consumable items in the container into feathers, paced by
 * a time accumulator stored on the ZDO. Awake gathers the ZNetView, Piece and Container, sets up
 * the persistent timer, then polls ownership every second so only the current owner runs the
 * production tick. The clock is reset whenever no batch can be made, so idle time is not banked.
 * Harmony patches add the component to the prefab when ZNetScene starts, cache the feather
 * ItemDrop from ObjectDB, and rewrite the container's hover name and text to show the recipe, fill
 * level and status.
 */
#pragma warning disable IDE0005
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Producers;

internal sealed class RD_BirdHouse : MonoBehaviour {
  private ZNetView _nview = null;
  private Piece _piece = null;
  private Container _container = null;
  /// <summary>
  /// Default hover name, replaced in Awake when the Piece has a non-empty name.
  /// </summary>
  private string _name = "$piece_container";

  private const string BirdHousePrefabName = "RDP_birdhouse";
  private const string FeatherPrefabName = "Feathers";
  private const string TokenWorking = "$ve_birdhouse_working";
  private const string TokenNoConsumable = "$ve_birdhouse_no_consumable";
  private const string TokenFull = "$ve_birdhouse_full";

  /// <summary>
  /// Config values are clamped on every read: seconds to at least 0.1 so the time division in the
  /// tick stays finite.
  /// </summary>
  private static float SecPerBatch => Mathf.Max(0.1f, ProducersPlugin.CE_BirdHouse_SecPerBatch.Value);
  /// <summary>
  /// Counts are clamped to at least 1 so the integer divisions in the tick never divide by zero.
  /// </summary>
  private static int ConsumablePerBatch => Mathf.Max(1, ProducersPlugin.CE_BirdHouse_ConsumablePerBatch.Value);
  private static int FeathersPerBatch => Mathf.Max(1, ProducersPlugin.CE_BirdHouse_FeathersPerBatch.Value);
  private static int MaxFeathers => Mathf.Max(1, ProducersPlugin.CE_BirdHouse_MaxFeathers.Value);
  /// <summary>
  /// Records whether the production InvokeRepeating is scheduled, so ownership polling neither
  /// schedules a second copy nor cancels one that isn't running.
  /// </summary>
  private bool _productionTickRunning;

  /// <summary>
  /// Stable hashes, so every client computes the same ZDO keys for the start time and the
  /// accumulated time.
  /// </summary>
  private static readonly int ZdoStartTimeHash = "ve_birdhouse_starttime".GetStableHashCode();
  private static readonly int ZdoAccTimeHash = "ve_birdhouse_acctime".GetStableHashCode();

  private void Awake() {
    _nview = GetComponent<ZNetView>();
    _piece = GetComponent<Piece>();
    _container = GetComponent<Container>();

    if (_piece != null && !string.IsNullOrEmpty(_piece.m_name)) {
      _name = _piece.m_name;
    }

    // Without a valid view, a container or an inventory, neither the timer setup nor ownership
    // polling starts, and the component stays inert.
    if (_nview == null || !_nview.IsValid()) {
      return;
    }

    if (_container == null) {
      return;
    }

    var inventory = _container.GetInventory();
    if (inventory == null) {
      return;
    }

    InitializePlacementData();

    // Ownership does not exist immediately on all clients; handle it over time
    InvokeRepeating(nameof(UpdateOwnershipTick), 1f, 1f);
  }


  /// <summary>
  /// Polled every second. It starts the production tick when ownership is gained and cancels it
  /// when ownership is lost or the view becomes invalid. A newly scheduled production tick first
  /// fires one second later.
  /// </summary>
  private void UpdateOwnershipTick() {
    if (_nview == null || !_nview.IsValid()) {
      if (_productionTickRunning) {
        CancelInvoke(nameof(UpdateBirdHousePersistent));
        _productionTickRunning = false;
      }
      return;
    }

    var isOwner = _nview.IsOwner();

    if (isOwner) {
      // Only owner will run the production
      if (!_productionTickRunning) {
        InvokeRepeating(nameof(UpdateBirdHousePersistent), 1f, 1f);
        _productionTickRunning = true;
      }
    } else {
      // Non-owners stop the production tick if it was running
      if (_productionTickRunning) {
        CancelInvoke(nameof(UpdateBirdHousePersistent));
        _productionTickRunning = false;
      }
    }
  }

  /// <summary>
  /// These four wrappers bind the shared timer helper to this piece's two ZDO keys.
  /// </summary>
  private void ResetProductionClock() {
    Producers_PersistentTimer.ResetProductionClock(_nview, ZdoStartTimeHash, ZdoAccTimeHash);
  }

  private double GetDeltaTime() {
    return Producers_PersistentTimer.GetDeltaTime(_nview, ZdoStartTimeHash);
  }

  private float GetAccumulator() {
    return Producers_PersistentTimer.GetAccumulator(_nview, ZdoAccTimeHash);
  }

  private void SetAccumulator(float t) {
    Producers_PersistentTimer.SetAccumulator(_nview, ZdoAccTimeHash, t);
  }

  /// <summary>
  /// Clears the same water and ground placement flags as the ZNetScene prefab patch, but on this
  /// instance, then creates the ZDO timer entries.
  /// </summary>
  private void InitializePlacementData() {
    if (_piece != null) {
      _piece.m_waterPiece = false;
      _piece.m_noInWater = false;
      _piece.m_groundPiece = false;
    }

    Producers_PersistentTimer.InitializePersistentTimer(_nview, ZdoStartTimeHash, ZdoAccTimeHash);
  }

  // ---------------------------------------------------------------------
  // Consumables from a comma-separated list, up to 10 distinct
  // ---------------------------------------------------------------------
  private static HashSet<string>
    GetValidConsumablePrefabNames() {
    // Parses again only when the config string changes under ordinal comparison. Raw is never null
    // here, so the first call, where the cached raw is still null, always parses.
    var raw = ProducersPlugin.CE_BirdHouse_ConsumablePrefabs?.Value ?? string.Empty;
    if (string.Equals(_cachedConsumablesRaw, raw, StringComparison.Ordinal)) {
      return _cachedConsumablePrefabNames;
    }

    _cachedConsumablesRaw = raw;
    _cachedConsumablePrefabNames = ParseConsumablePrefabNames(raw);
    return _cachedConsumablePrefabNames;
  }

  private static string _cachedConsumablesRaw = null;
  private static HashSet<string> _cachedConsumablePrefabNames = new(StringComparer.Ordinal);

  /// <summary>
  /// Example: "Seeds, ,Corn,Seeds" gives {"Seeds","Corn"}. Blank entries are skipped, duplicates
  /// don't raise the count, parsing stops at 10 names, and an empty result falls back to
  /// "TurnipSeeds".
  /// </summary>
  private static HashSet<string> ParseConsumablePrefabNames(string raw) {
    var set = new HashSet<string>(StringComparer.Ordinal);

    if (string.IsNullOrWhiteSpace(raw)) {
      set.Add("TurnipSeeds");
      return set;
    }

    var parts = raw.Split(',');
    foreach (var part in parts) {
      var name = part.Trim();
      if (string.IsNullOrWhiteSpace(name)) {
        continue;
      }

      set.Add(name);

      if (set.Count >= 10) {
        break;
      }
    }

    if (set.Count == 0) {
      set.Add("TurnipSeeds");
    }

    return set;
  }

  private static bool IsValidConsumablePrefab(string prefabName) {
    if (string.IsNullOrWhiteSpace(prefabName)) {
      return false;
    }

    return GetValidConsumablePrefabNames().Contains(prefabName);
  }

  /// <summary>
  /// The display cache key is "birdhouse:" plus the raw config string, so a changed list gets its
  /// own entry.
  /// </summary>
  private static string GetValidConsumableDisplayNames() {
    var raw = ProducersPlugin.CE_BirdHouse_ConsumablePrefabs?.Value ?? string.Empty;
    return ProducersDisplayCache.GetConfiguredItemNames("birdhouse:" + raw, GetValidConsumablePrefabNames());
  }

  /// <summary>
  /// Matches items by their drop prefab name, so items without a drop prefab never count. It sums
  /// stacks across any number of slots and returns as soon as the total reaches the amount.
  /// </summary>
  private static bool HasEnoughConsumableDistributed(Inventory inventory, int amountNeeded) {
    if (amountNeeded <= 0) {
      return true;
    }

    var total = 0;

    foreach (var item in inventory.GetAllItems()) {
      if (item.m_dropPrefab == null) {
        continue;
      }

      if (!IsValidConsumablePrefab(item.m_dropPrefab.name)) {
        continue;
      }

      total += item.m_stack;
      if (total >= amountNeeded) {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Walks a copy of the item list so removals made during the loop don't change the list being
  /// enumerated. Example: need 3 with stacks 2 and 5 takes 2, then 1. Items already removed stay
  /// removed if it returns false, so callers first check stock with CanProduceOneBatchNow.
  /// </summary>
  private static bool TryConsumeConsumableDistributed(Inventory inventory, int amountNeeded) {
    if (amountNeeded <= 0) {
      return true;
    }

    var remaining = amountNeeded;
    var items = new List<ItemDrop.ItemData>(inventory.GetAllItems());

    foreach (var item in items) {
      if (item.m_dropPrefab == null) {
        continue;
      }

      if (!IsValidConsumablePrefab(item.m_dropPrefab.name)) {
        continue;
      }

      var take = Math.Min(item.m_stack, remaining);
      if (take <= 0) {
        continue;
      }

      if (inventory.RemoveItem(item, take)) {
        remaining -= take;
      }

      if (remaining <= 0) {
        return true;
      }
    }

    return false;
  }

  private static bool HasEnoughConsumableForBatch(Inventory inventory) =>
    HasEnoughConsumableDistributed(inventory, ConsumablePerBatch);


  /// <summary>
  /// Sums in a long and caps at int.MaxValue so very large totals cannot overflow the int result.
  /// </summary>
  private static int GetConsumableCount(Inventory inventory) {
    long total = 0;

    foreach (var item in inventory.GetAllItems()) {
      if (item.m_dropPrefab == null) {
        continue;
      }

      if (!IsValidConsumablePrefab(item.m_dropPrefab.name)) {
        continue;
      }

      total += item.m_stack;
      if (total >= int.MaxValue) return int.MaxValue;
    }

    return (int)total;
  }

  /// <summary>
  /// Main production logic:
  /// - Requires a Container/Inventory
  /// - Resets the clock whenever no batch can be produced instead of accumulating idle time
  /// - Consumes only when the output can be fully stored
  /// - Produces CE_BirdHouse_FeathersPerBatch Feathers for every CE_BirdHouse_SecPerBatch seconds
  /// - Can store up to CE_BirdHouse_MaxFeathers Feathers
  /// - Accumulates time and keeps it on the ZDO
  /// </summary>
  private void UpdateBirdHousePersistent() {
    // Runs every second on the owner only. It rechecks validity and ownership because the
    // ownership poll can lag by up to a second.
    if (!_nview.IsValid()) {
      return;
    }

    if (!_nview.IsOwner()) {
      return;
    }

    var inventory = _container.GetInventory();
    if (inventory == null) {
      return;
    }

    // When no batch is possible right now, the start time and accumulator are reset so time spent
    // empty or full is not turned into output later.
    if (!CanProduceOneBatchNow(inventory)) {
      ResetProductionClock();
      return;
    }

    var delta = GetDeltaTime();
    var time = GetAccumulator() + (float)delta;

    var timePerBatch = SecPerBatch;
    // Guards the float-to-int conversion against huge quotients. Example: 30 s per batch,
    // accumulator 10, delta 55 gives time 65, so 2 batches are allowed by time.
    var timeAllowedBatches = time / timePerBatch >= int.MaxValue
      ? int.MaxValue
      : Mathf.FloorToInt(time / timePerBatch);

    // Continuing the example: 7 consumables at 3 per batch allow 2 batches. A cap of 50 with 46
    // feathers at 2 per batch leaves room for 2. The result is min(2,2,2) = 2.
    var consumablesCount = GetConsumableCount(inventory);
    var consumableAllowedBatches = consumablesCount / ConsumablePerBatch;

    var maxFeathers = MaxFeathers;
    var currentFeathers = GetFeatherCount();
    var freeSpace = Mathf.Max(0, maxFeathers - currentFeathers);
    var spaceAllowedBatches = freeSpace / FeathersPerBatch;

    var batchesToProduce = Mathf.Min(timeAllowedBatches,
      Mathf.Min(consumableAllowedBatches, spaceAllowedBatches));

    // Reached when the elapsed time is still under one batch period. The sum is saved so that
    // partial progress carries over to the next tick.
    if (batchesToProduce <= 0) {
      // Not enough time, consumables or space yet; keep the accumulated time.

      SetAccumulator(time);
      return;
    }

    // Produce in batches; each batch adds FeathersPerBatch feathers.

    var producedBatches = 0;

    for (var i = 0; i < batchesToProduce; i++) {
      // Checked again on each pass because earlier batches use up consumables, slots and capacity.
      if (!CanProduceOneBatchNow(inventory)) {
        break;
      }

      if (!TryConsumeConsumableDistributed(inventory, ConsumablePerBatch)) {
        break;
      }

      if (!TryAddFeathers(inventory, FeathersPerBatch)) {
        // This should not happen if the pre-check is correct

        break;
      }

      producedBatches++;
    }

    if (producedBatches <= 0) {
      ResetProductionClock();
      return;
    }

    // Only the time of the batches actually made is spent. In the example, 65 - 2×30 leaves 5 s
    // carried to the next tick.
    time -= producedBatches * timePerBatch;
    if (time < 0f) time = 0f;

    // If another batch cannot be produced, the clock is reset.

    if (!CanProduceOneBatchNow(inventory)) {
      ResetProductionClock();
    } else {
      SetAccumulator(time);
    }
  }

  /// <summary>
  /// Clones the cached prefab's item data with the requested stack and quality 1. Success is
  /// whatever Inventory.AddItem reports.
  /// </summary>
  private bool TryAddFeathers(Inventory inventory, int amount) {
    if (_featherItemPrefab == null) {
      return false;
    }

    var feathersItem = _featherItemPrefab.m_itemData.Clone();
    feathersItem.m_dropPrefab = _featherItemPrefab.gameObject;
    feathersItem.m_stack = amount;
    feathersItem.m_quality = 1;

    return inventory.AddItem(feathersItem);
  }

  /// <summary>
  /// Set by the ObjectDB patch. While it is null, CanProduceOneBatchNow and TryAddFeathers return
  /// false, so nothing is produced or consumed.
  /// </summary>
  private static ItemDrop _featherItemPrefab = null;

  /// <summary>
  /// Adds up the free space left in existing feather stacks. Example: max stack 50 with stacks of
  /// 48 and 50 gives room 2, enough only if a batch is at most 2.
  /// </summary>
  private static bool CanStackFeathers(Inventory inventory) {
    var room = 0;
    foreach (var item in inventory.GetAllItems()) {
      if (item.m_dropPrefab == null) {
        continue;
      }

      if (item.m_dropPrefab.name != FeatherPrefabName) {
        continue;
      }

      // Feather stacks below their maximum size can take more, which counts as room when no empty
      // slot exists and they can take a whole batch.
      room += Mathf.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
    }

    return room >= FeathersPerBatch;
  }

  /// <summary>
  /// Gate used before production, on each loop pass and after production. Checks run in order:
  /// consumable stock, feather cap, inventory slot or stack room, then the cached feather prefab.
  /// </summary>
  private bool CanProduceOneBatchNow(Inventory inventory) {
    if (!HasEnoughConsumableForBatch(inventory)) {
      return false;
    }

    var currentFeathers = GetFeatherCount();
    var freeSpace = Mathf.Max(0, MaxFeathers - currentFeathers);
    if (freeSpace < FeathersPerBatch) {
      return false;
    }

    // Needs either an empty slot or feather stacks with room for the batch, otherwise the add
    // would fail after seeds were consumed.
    if (!inventory.HaveEmptySlot() && !CanStackFeathers(inventory)) {
      return false;
    }

    if (_featherItemPrefab == null) {
      return false;
    }

    return true;
  }

  /// <summary>
  /// Used only by the hover text. Unlike CanProduceOneBatchNow, it ignores consumables and the
  /// feather prefab, so only a lack of space counts as full.
  /// </summary>
  private bool IsFullForProduction(Inventory inventory) {
    var currentFeathers = GetFeatherCount();
    var freeSpace = Mathf.Max(0, MaxFeathers - currentFeathers);

    if (freeSpace < FeathersPerBatch) {
      return true;
    }

    if (!inventory.HaveEmptySlot() && !CanStackFeathers(inventory)) {
      return true;
    }

    return false;
  }

  /// <summary>
  /// Counts feathers in this container by drop prefab name, across all stacks and qualities. A
  /// missing container or inventory counts as zero.
  /// </summary>
  private int GetFeatherCount() {
    var inventory = (_container != null) ? _container.GetInventory() : null;
    if (inventory == null) {
      return 0;
    }

    var total = 0;

    foreach (var item in inventory.GetAllItems()) {
      if (item.m_dropPrefab == null) {
        continue;
      }

      if (item.m_dropPrefab.name != FeatherPrefabName) {
        continue;
      }

      total += item.m_stack;
    }

    return total;
  }

  /// <summary>
  /// Replaces the container's hover name with this piece's name.
  /// </summary>
  [HarmonyPatch(typeof(Container), nameof(Container.GetHoverName))]
  private static class Container_GetHoverName_BirdHouse {
    private static void Postfix(Container __instance, ref string __result) {
      if (!__instance.TryGetComponent(out RD_BirdHouse birdHouse)) {
        return;
      }

      __result = birdHouse._name;
    }
  }

  [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
  private static class Container_GetHoverText_BirdHouse {
    /// <summary>
    /// Status is chosen in this order: no ward access, no inventory, full, missing consumables,
    /// working. Each case except no access shows the count against MaxFeathers.
    /// </summary>
    private static void Postfix(Container __instance, ref string __result) {
      if (!__instance.TryGetComponent(out RD_BirdHouse birdHouse)) {
        return;
      }

      var productionInfo = "<color=yellow>" + ProducersDisplayCache.GetLocalizedName(FeatherPrefabName) + "</color>: " +
                           RD_BirdHouse.ConsumablePerBatch + "x " + RD_BirdHouse.GetValidConsumableDisplayNames();
      var baseName = Localization.instance.Localize(birdHouse._name);
      var openText = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
      // Without access, only the name, the recipe line and the no-access token are shown, with no
      // count and no open prompt.
      if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) {
        __result = Localization.instance.Localize(baseName + "\n" + productionInfo + "\n$piece_noaccess");
        return;
      }

      var featherCount = birdHouse.GetFeatherCount();
      var inventory = (birdHouse._container != null) ? birdHouse._container.GetInventory() : null;
      if (inventory == null) {
        __result = $"{baseName}\n{productionInfo}\n({featherCount}/{RD_BirdHouse.MaxFeathers})\n{openText}\n" +
                   "<color=red>" + Localization.instance.Localize(TokenNoConsumable) + "</color>";
      } else if (birdHouse.IsFullForProduction(inventory)) {
        __result = $"{baseName}\n{productionInfo}\n({featherCount}/{RD_BirdHouse.MaxFeathers})\n{openText}\n" +
                   "<color=red>" + Localization.instance.Localize(TokenFull) + "</color>";
      } else if (!RD_BirdHouse.HasEnoughConsumableForBatch(inventory)) {
        __result = $"{baseName}\n{productionInfo}\n({featherCount}/{RD_BirdHouse.MaxFeathers})\n{openText}\n" +
                   "<color=red>" + Localization.instance.Localize(TokenNoConsumable) + "</color>";
      } else {
        __result = $"{baseName}\n{productionInfo}\n({featherCount}/{RD_BirdHouse.MaxFeathers})\n{openText}\n" +
                   "<color=orange>" + Localization.instance.Localize(TokenWorking) + "</color>";
      }
    }
  }

  /// <summary>
  /// Adds the component to the bird house prefab so every placed instance gets it. The existence
  /// check keeps the component from being added twice if Awake runs again.
  /// </summary>
  [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
  private static class ZNetScene_Awake_AddBirdHouse {
    private static void Postfix(ZNetScene __instance) {
      if (__instance == null) {
        return;
      }

      var prefab = __instance.GetPrefab(BirdHousePrefabName);
      if (!prefab) {
        return;
      }

      var component = prefab.GetComponent<Piece>();
      if (component != null) {
        component.m_waterPiece = false;
        component.m_noInWater = false;
        component.m_groundPiece = false;
      }

      if (!prefab.GetComponent<RD_BirdHouse>()) {
        prefab.AddComponent<RD_BirdHouse>();
      }
    }
  }

  /// <summary>
  /// Caches the feather ItemDrop once ObjectDB exists. A missing feather prefab stores null, which
  /// stops all production.
  /// </summary>
  [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
  private static class ObjectDB_Awake_CacheFeathers {
    private static void Postfix(ObjectDB __instance) {
      if (__instance == null) {
        return;
      }

      var itemPrefab = __instance.GetItemPrefab(FeatherPrefabName);
      RD_BirdHouse._featherItemPrefab = (!itemPrefab) ? null : itemPrefab.GetComponent<ItemDrop>();
    }
  }
}

/*
 * Turns configured food items placed in a container into fishing bait over time, with one bait
 * kind per food. Bait definitions are matched at runtime to ObjectDB item prefabs, first by exact
 * prefab name and then by keyword, and a recipe for the matched prefab can override its yield.
 * Config strings map food prefab names to bait indices, and that map is rebuilt whenever the
 * config text or the per-cycle cost changes. Only the network owner runs the once-a-second
 * production tick, which turns persisted elapsed time into cycles capped by food, bait cap and
 * inventory space. Harmony patches attach the component to the bin prefab, force bait
 * re-resolution when ObjectDB wakes, and replace the container's hover name and text with status.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace Producers;

[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
internal sealed class RD_CompostBin : MonoBehaviour
{
    private ZNetView _nview = null;
    private Piece _piece = null;
    private Container _container = null;
    /// <summary>
    /// Hover name shown for the bin; Awake replaces it with the piece's name when that is set.
    /// </summary>
    private string _name = "$piece_container";
    /// <summary>
    /// Tracks whether the production InvokeRepeating is active, so the ownership tick starts or
    /// cancels it only once per change of ownership.
    /// </summary>
    private bool _productionTickRunning = false;

    /// <summary>
    /// Array order is the bait index: config entry i, ScratchCounts[i] and _foodToBait values all
    /// refer to Baits[i]. It also sets priority, because earlier definitions claim matching prefabs
    /// first.
    /// </summary>
    internal static readonly BaitDefinition[] Baits = new BaitDefinition[]
    {
        new BaitDefinition("Fishing Bait",          new[] { "FishingBait" },                                       Array.Empty<string>(), "RawMeat",       10),
        new BaitDefinition("Mossy Fishing Bait",    new[] { "FishingBaitForest", "BaitForest" },                  new[] { "forest", "mossy" },  "DeerMeat",     10),
        new BaitDefinition("Sticky Fishing Bait",   new[] { "FishingBaitSwamp", "BaitSwamp" },                   new[] { "swamp", "sticky" },  "Entrails",     10),
        new BaitDefinition("Cold Fishing Bait",     new[] { "FishingBaitCave", "FishingBaitMountain", "BaitCave", "BaitMountain" }, new[] { "cave", "mountain", "cold" },  "WolfMeat",     10),
        new BaitDefinition("Stingy Fishing Bait",   new[] { "FishingBaitPlains", "BaitPlains" },                 new[] { "plain", "stingy" },  "LoxMeat",      10),
        new BaitDefinition("Heavy Fishing Bait",    new[] { "FishingBaitOcean", "BaitOcean" },                   new[] { "ocean", "heavy" },   "SerpentMeat",  10),
        new BaitDefinition("Misty Fishing Bait",    new[] { "FishingBaitMistlands", "BaitMistlands" },           new[] { "mist" },             "HareMeat",     10),
        new BaitDefinition("Hot Fishing Bait",      new[] { "FishingBaitAshlands", "BaitAshlands" },             new[] { "ash", "hot" },      "AsksvinMeat",   10),
        new BaitDefinition("Frosty Fishing Bait",   new[] { "FishingBaitDeepNorth", "BaitDeepNorth" },           new[] { "north", "frost" },  "SealBlubber",  10),
    };

    /// <summary>
    /// Amount is writable because EnsureBaitsResolved overwrites it with a recipe's output amount.
    /// ItemPrefab stays null until resolution finds a match.
    /// </summary>
    internal sealed class BaitDefinition
    {
        public readonly string   ConfigLabel;
        public readonly string[] PrefabCandidates;
        public readonly string[] Keywords;
        public readonly string   DefaultConsumable;
        public int               Amount;
        [CanBeNull] public ItemDrop ItemPrefab;

        public BaitDefinition(string configLabel, string[] prefabCandidates, string[] keywords, string defaultConsumable, int defaultAmount)
        {
            ConfigLabel        = configLabel;
            PrefabCandidates   = prefabCandidates;
            Keywords           = keywords;
            DefaultConsumable  = defaultConsumable;
            Amount             = defaultAmount;
        }
    }

    private const string CompostBinPrefabName = "RDP_compost_bin";
    private const string TokenWorking         = "$ve_compostbin_working";
    private const string TokenNoConsumable    = "$ve_compostbin_no_consumable";
    private const string TokenFull            = "$ve_compostbin_full";

    /// <summary>
    /// Config strings from the last map rebuild. They start empty, so the first refresh always
    /// rebuilds, since ReadRaws returns one entry per bait.
    /// </summary>
    [CanBeNull] private static string[]                     _cachedRaws    = Array.Empty<string>();
    /// <summary>
    /// Maps a food prefab name to the index of the bait it produces.
    /// </summary>
    [CanBeNull] private static Dictionary<string, int>      _foodToBait    = new(StringComparer.Ordinal);
    /// <summary>
    /// ObjectDB instance the current resolution was built from; a different or null instance
    /// triggers a new resolution.
    /// </summary>
    [CanBeNull] [UsedImplicitly] private static ObjectDB    _resolvedDb;

    /// <summary>
    /// Names of all resolved bait prefabs, used to count output of every kind against the MaxBait
    /// cap.
    /// </summary>
    private static readonly HashSet<string> BaitPrefabNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared per-bait food totals, cleared at the start of each TryFindProducibleBait call.
    /// </summary>
    private static readonly int[]           ScratchCounts   = new int[Baits.Length];

    /// <summary>
    /// ZDO keys under which the persistent timer stores the start time and the accumulated time.
    /// </summary>
    private static readonly int ZdoStartTimeHash = "ve_compostbin_starttime".GetStableHashCode();
    private static readonly int ZdoAccTimeHash   = "ve_compostbin_acctime".GetStableHashCode();

    /// <summary>
    /// Any container that sits under a compost bin reports the bin's name instead of its own.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverName))]
    private static class Container_GetHoverName_CompostBin
    {
        [UsedImplicitly]
        private static void Postfix(Container __instance, ref string __result)
        {
            RD_CompostBin composter = __instance.GetComponentInParent<RD_CompostBin>();
            if (!composter) return;
            __result = composter._name;
        }
    }

    /// <summary>
    /// Replaces hover text with accepted foods, bait count and status. The checks run in a fixed
    /// order: no access, no inventory, full, no usable food, cannot fit one cycle, working.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    private static class Container_GetHoverText_CompostBin
    {
        [UsedImplicitly]
        private static void Postfix(Container __instance, ref string __result)
        {
            RD_CompostBin composter = __instance.GetComponentInParent<RD_CompostBin>();
            if (!composter) return;

            // Also refreshes the food map, so the later checks use current config.
            string linesRaw = GetAcceptedLines();
            string name     = Localization.instance.Localize(composter._name);
            string useText  = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

            if (!PrivateArea.CheckAccess(composter.transform.position))
            {
                __result = Localization.instance.Localize(name + "\n" + linesRaw + "\n$piece_noaccess");
                return;
            }

            // Counts bait of every resolved kind, shown against the cap as (count/max).
            int outputCount = composter.GetBaitCount();
            Inventory inv   = composter._container != null ? composter._container.GetInventory() : null;

            if (inv == null)
            {
                __result = $"{name}\n{linesRaw}\n({outputCount}/{MaxBait})\n{useText}\n<color=red>{Localization.instance.Localize(TokenNoConsumable)}</color>";
                return;
            }

            if (composter.IsFullForProduction(inv))
            {
                __result = $"{name}\n{linesRaw}\n({outputCount}/{MaxBait})\n{useText}\n<color=red>{Localization.instance.Localize(TokenFull)}</color>";
                return;
            }

            if (!TryFindProducibleBait(inv, out _))
            {
                __result = $"{name}\n{linesRaw}\n({outputCount}/{MaxBait})\n{useText}\n<color=red>{Localization.instance.Localize(TokenNoConsumable)}</color>";
                return;
            }

            // Reached when food is present but the chosen bait's yield fits neither under the cap
            // nor in the inventory, so it is reported as full.
            if (!composter.CanProduceOneCycleNow(inv))
            {
                __result = $"{name}\n{linesRaw}\n({outputCount}/{MaxBait})\n{useText}\n<color=red>{Localization.instance.Localize(TokenFull)}</color>";
                return;
            }

            __result = $"{name}\n{linesRaw}\n({outputCount}/{MaxBait})\n{useText}\n<color=orange>{Localization.instance.Localize(TokenWorking)}</color>";
        }
    }

    /// <summary>
    /// Runs once per ObjectDB instance. It returns early while the item list is empty, so a later
    /// call retries once items are loaded.
    /// </summary>
    private static void EnsureBaitsResolved()
    {
        ObjectDB db = ObjectDB.instance;
        if (!db || db == _resolvedDb) return;
        if (db.m_items == null || db.m_items.Count == 0) return;

        _resolvedDb = db;
        BaitPrefabNames.Clear();

        // Gather bait ItemDrops by prefab name and from every fish's bait settings
        List<ItemDrop> baits = new();
        // Collects every item whose prefab name contains "bait" in any case.
        foreach (GameObject go in db.m_items)
        {
            if (!go) continue;
            if (go.name.IndexOf("bait", StringComparison.OrdinalIgnoreCase) < 0) continue;
            ItemDrop id = go.GetComponent<ItemDrop>();
            if (id != null && !baits.Contains(id))
                baits.Add(id);
        }
        // Adds baits referenced by fish settings that the name search missed; Contains keeps each
        // ItemDrop listed once.
        foreach (GameObject go in db.m_items)
        {
            if (!go) continue;
            if (!go.TryGetComponent(out Fish fish)) continue;
            foreach (Fish.BaitSetting bait in fish.m_baits)
            {
                if (bait.m_bait == null) continue;
                if (!baits.Contains(bait.m_bait))
                    baits.Add(bait.m_bait);
            }
        }

        // Resolve each Bait definition: try exact prefab name match first, then keyword
        HashSet<ItemDrop> used = new();
        foreach (BaitDefinition def in Baits)
        {
            // Cleared first, so a prefab from a previous ObjectDB is not kept when nothing matches
            // now.
            def.ItemPrefab = null;

            foreach (string candidate in def.PrefabCandidates)
            {
                foreach (ItemDrop bait in baits)
                {
                    if (used.Contains(bait)) continue;
                    if (!string.Equals(bait.name, candidate, StringComparison.OrdinalIgnoreCase)) continue;
                    def.ItemPrefab = bait;
                    break;
                }
                if (def.ItemPrefab != null) break;
            }

            // Keyword fallback is a case-insensitive substring match: keywords are tried in order,
            // each against the collected baits in order, and the first hit wins.
            if (def.ItemPrefab == null)
            {
                foreach (string keyword in def.Keywords)
                {
                    foreach (ItemDrop bait in baits)
                    {
                        if (used.Contains(bait)) continue;
                        if (bait.name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        def.ItemPrefab = bait;
                        break;
                    }
                    if (def.ItemPrefab != null) break;
                }
            }

            // An unresolved definition keeps a null ItemPrefab; TryFindProducibleBait and
            // TryAddBait then skip it.
            if (def.ItemPrefab == null) continue;

            used.Add(def.ItemPrefab);
            BaitPrefabNames.Add(def.ItemPrefab.name);

            if (db.m_recipes == null) continue;
            // The first recipe that makes this prefab sets Amount, but only if its amount is
            // positive; otherwise Amount keeps its current value.
            foreach (Recipe recipe in db.m_recipes)
            {
                if (recipe == null || recipe.m_item == null) continue;
                if (recipe.m_item.name != def.ItemPrefab.name) continue;
                if (recipe.m_amount > 0) def.Amount = recipe.m_amount;
                break;
            }
        }
    }

    /// <summary>
    /// Rebuilds _foodToBait only when some config string differs by ordinal comparison from the
    /// cached one.
    /// </summary>
    private static void RefreshFoodMapIfNeeded()
    {
        EnsureBaitsResolved();
        string[] raws = ReadRaws();
        if (_cachedRaws.Length == raws.Length)
        {
            bool same = true;
            for (int i = 0; i < raws.Length; ++i)
            {
                if (string.Equals(_cachedRaws[i], raws[i], StringComparison.Ordinal)) continue;
                same = false;
                break;
            }
            if (same) return;
        }

        _cachedRaws = raws;

        Dictionary<string, int> dict = new(StringComparer.Ordinal);
        // Here n is the bait index whose config entry is parsed.
        for (int n = 0; n < raws.Length; ++n)
        {
            if (string.IsNullOrWhiteSpace(raws[n])) continue;
            // Only the text before '#' and before the first comma is the key. For example
            // "Entrails,Bloodbag#3" yields "Entrails", and an empty entry "#3" yields "" and is
            // skipped.
            string key = raws[n].Split('#')[0].Split(',')[0].Trim();
            // A food listed for several baits maps to the lowest bait index.
            if (string.IsNullOrWhiteSpace(key) || dict.ContainsKey(key)) continue;
            dict[key] = n;
        }
        _foodToBait = dict;
    }

    /// <summary>
    /// Returns one string per bait; a missing or null config entry becomes an empty string.
    /// </summary>
    private static string[] ReadRaws()
    {
        string[] raws = new string[Baits.Length];
        for (int i = 0; i < raws.Length; ++i)
        {
            raws[i] = ProducersPlugin.CE_CompostBin_Consumables.Length > i && ProducersPlugin.CE_CompostBin_Consumables[i] != null
                ? ProducersPlugin.CE_CompostBin_Consumables[i].Value ?? string.Empty
                : string.Empty;
            // Appending the per-cycle cost makes the cached strings differ when that setting
            // changes, which forces a map rebuild and a new display cache key.
            raws[i] += "#" + ConsumablePerCycle;
        }
        return raws;
    }

    /// <summary>
    /// Looks items up by drop prefab name, so items without a drop prefab never count as food. It
    /// does not refresh the map; callers rely on TryFindProducibleBait having refreshed it.
    /// </summary>
    private static bool TryGetBaitIndex(ItemDrop.ItemData item, out int baitIndex)
    {
        baitIndex = -1;
        if (item.m_dropPrefab == null) return false;
        return _foodToBait.TryGetValue(item.m_dropPrefab.name, out baitIndex);
    }

    /// <summary>
    /// Lists each bait that has a mapped food as "bait: N x food". The cached text is keyed by the
    /// config strings and by whether a database has been resolved.
    /// </summary>
    private static string GetAcceptedLines()
    {
        RefreshFoodMapIfNeeded();
        return ProducersDisplayCache.GetOrAdd(
            "compostbin:lines:" + string.Join("|", _cachedRaws) + ":" + (_resolvedDb != null ? "1" : "0"),
            () =>
            {
                List<string> lines = new();
                for (int b = 0; b < Baits.Length; ++b)
                {
                    string food = null;
                    foreach (KeyValuePair<string, int> kv in _foodToBait) { if (kv.Value != b) continue; food = kv.Key; break; }
                    if (food == null) continue;
                    ItemDrop baitPrefab = Baits[b].ItemPrefab;
                    // Uses the localized item name when a prefab is resolved and has one,
                    // otherwise the definition's label.
                    string baitName = baitPrefab != null && !string.IsNullOrEmpty(baitPrefab.m_itemData.m_shared.m_name)
                        ? Localization.instance.Localize(baitPrefab.m_itemData.m_shared.m_name)
                        : Baits[b].ConfigLabel;
                    lines.Add($"<color=yellow>{baitName}</color>: {ConsumablePerCycle}x {ProducersDisplayCache.GetLocalizedName(food)}");
                }
                // Shows "-" when no food is mapped to any bait.
                return lines.Count > 0 ? string.Join("\n", lines) : "-";
            });
    }

    /// <summary>
    /// The 0.1 floor keeps the cycle division in UpdateCompostBinPersistent from dividing by zero.
    /// </summary>
    private static float SecPerCycle         => Mathf.Max(0.1f, ProducersPlugin.CE_CompostBin_SecPerCycle.Value);
    /// <summary>
    /// The floor of 1 keeps cyclesByCons from dividing by zero.
    /// </summary>
    private static int   ConsumablePerCycle   => Mathf.Max(1,   ProducersPlugin.CE_CompostBin_ConsumablePerCycle.Value);
    private static int   AmountFor(int baitIndex) => Mathf.Max(1, Baits[baitIndex].Amount);
    /// <summary>
    /// Smallest yield over all definitions, resolved or not, used as the divisor for cycles that
    /// fit under the cap.
    /// </summary>
    private static int   MinAmount()
    {
        int min = int.MaxValue;
        for (int i = 0; i < Baits.Length; ++i) min = Mathf.Min(min, AmountFor(i));
        return min;
    }
    private static int   MaxBait              => Mathf.Max(1,   ProducersPlugin.CE_CompostBin_MaxBait.Value);

    /// <summary>
    /// Caches components; the container may sit on a child object. Ticking starts only when the
    /// view is valid and an inventory exists.
    /// </summary>
    private void Awake()
    {
        _nview     = GetComponent<ZNetView>();
        _piece     = GetComponent<Piece>();
        _container = GetComponent<Container>();
        if (_container == null) _container = GetComponentInChildren<Container>(true);
        if (_piece != null && !string.IsNullOrEmpty(_piece.m_name)) _name = _piece.m_name;

        if (_nview == null || !_nview.IsValid())  return;
        if (_container == null)                    return;
        Inventory inv = _container.GetInventory();
        if (inv == null)                          return;

        InitializePlacementData();
        // Checks ownership every second, because ownership can move between peers.
        InvokeRepeating(nameof(UpdateOwnershipTick), 1, 1);
    }

    /// <summary>
    /// Starts the production tick when this peer becomes owner and stops it when ownership is lost
    /// or the view becomes invalid.
    /// </summary>
    private void UpdateOwnershipTick()
    {
        if (_nview == null || !_nview.IsValid())
        {
            if (_productionTickRunning)
            {
                CancelInvoke(nameof(UpdateCompostBinPersistent));
                _productionTickRunning = false;
            }
            return;
        }

        bool owner = _nview.IsOwner();
        if (owner)
        {
            if (!_productionTickRunning)
            {
                InvokeRepeating(nameof(UpdateCompostBinPersistent), 1, 1);
                _productionTickRunning = true;
            }
        }
        else if (_productionTickRunning)
        {
            CancelInvoke(nameof(UpdateCompostBinPersistent));
            _productionTickRunning = false;
        }
    }

    /// <summary>
    /// Thin wrappers that bind the shared timer helpers to this bin's view and ZDO keys.
    /// </summary>
    private void ResetProductionClock() => Producers_PersistentTimer.ResetProductionClock(_nview, ZdoStartTimeHash, ZdoAccTimeHash);
    private double GetDeltaTime() => Producers_PersistentTimer.GetDeltaTime(_nview, ZdoStartTimeHash);
    private float GetAccumulator() => Producers_PersistentTimer.GetAccumulator(_nview, ZdoAccTimeHash);
    private void SetAccumulator(float t) => Producers_PersistentTimer.SetAccumulator(_nview, ZdoAccTimeHash, t);

    /// <summary>
    /// Clears the same placement flags as the prefab patch on this instance, then sets up the
    /// persisted timer.
    /// </summary>
    private void InitializePlacementData()
    {
        if (_piece != null)
        {
            _piece.m_waterPiece  = false;
            _piece.m_noInWater   = false;
            _piece.m_groundPiece = false;
        }
        Producers_PersistentTimer.InitializePersistentTimer(_nview, ZdoStartTimeHash, ZdoAccTimeHash);
    }

    /// <summary>
    /// Counts food for all baits, not just one kind. The long total is clamped so that large stacks
    /// cannot overflow the int result.
    /// </summary>
    private static int CountAllConsumables(Inventory inventory)
    {
        long count = 0;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (!TryGetBaitIndex(item, out _)) continue;
            count += item.m_stack;
            if (count >= int.MaxValue) return int.MaxValue;
        }
        return (int)count;
    }

    /// <summary>
    /// Runs two passes: first it sums stacks per bait, then it picks the bait of the first
    /// inventory item whose total meets the per-cycle cost and whose prefab is resolved. The choice
    /// follows inventory order, not Baits order. For example, with a cost of 3, stacks of 2 and 1
    /// Entrails placed before 5 RawMeat select the Entrails bait.
    /// </summary>
    private static bool TryFindProducibleBait(Inventory inventory, out int baitIndex)
    {
        baitIndex = -1;
        RefreshFoodMapIfNeeded();
        int required = ConsumablePerCycle;
        Array.Clear(ScratchCounts, 0, ScratchCounts.Length);

        List<ItemDrop.ItemData> items = inventory.GetAllItems();
        foreach (ItemDrop.ItemData item in items)
        {
            if (!TryGetBaitIndex(item, out int bi)) continue;
            if (bi < 0 || bi >= ScratchCounts.Length) continue;
            ScratchCounts[bi] += item.m_stack;
        }

        foreach (ItemDrop.ItemData item in items)
        {
            if (!TryGetBaitIndex(item, out int bi)) continue;
            if (bi < 0 || bi >= ScratchCounts.Length) continue;
            if (ScratchCounts[bi] < required) continue;
            if (Baits[bi].ItemPrefab == null) continue;
            baitIndex = bi;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Takes from several stacks until the amount is covered and returns false if the matching
    /// stacks fall short. The list is copied because RemoveItem changes the inventory while it is
    /// iterated.
    /// </summary>
    private static bool TryConsumeFoodForBait(Inventory inventory, int baitIndex, int amountNeeded)
    {
        int remaining = amountNeeded;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
        {
            if (!TryGetBaitIndex(item, out int bi) || bi != baitIndex) continue;
            int take = Math.Min(item.m_stack, remaining);
            if (take > 0 && inventory.RemoveItem(item, take))
                remaining -= take;
            if (remaining <= 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Builds a fresh item from the prefab's data. It sets m_dropPrefab so that name-based counting
    /// and stacking find the new item.
    /// </summary>
    private static bool TryAddBait(Inventory inventory, int baitIndex, int amount)
    {
        ItemDrop prefab = Baits[baitIndex].ItemPrefab;
        if (prefab == null) return false;
        ItemDrop.ItemData data = prefab.m_itemData.Clone();
        data.m_dropPrefab = prefab.gameObject;
        data.m_stack      = amount;
        data.m_quality    = 1;
        return inventory.AddItem(data);
    }

    /// <summary>
    /// Sums free room in existing stacks of this bait. For example, a max stack of 100 with stacks
    /// of 95 and 98 gives room 7, which is not enough for a yield of 10.
    /// </summary>
    private static bool CanStackBait(Inventory inventory, int baitIndex)
    {
        ItemDrop prefab = Baits[baitIndex].ItemPrefab;
        if (prefab == null) return false;
        int room = 0;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item.m_dropPrefab == null) continue;
            if (item.m_dropPrefab.name != prefab.name) continue;
            room += Mathf.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        }
        return room >= AmountFor(baitIndex);
    }

    /// <summary>
    /// Total of all resolved bait kinds in the container, compared against MaxBait.
    /// </summary>
    private int GetBaitCount()
    {
        Inventory inv = _container != null ? _container.GetInventory() : null;
        if (inv == null) return 0;
        int count = 0;
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            if (item.m_dropPrefab == null) continue;
            if (!BaitPrefabNames.Contains(item.m_dropPrefab.name)) continue;
            count += item.m_stack;
        }
        return count;
    }

    /// <summary>
    /// Converts elapsed time into production cycles. When nothing can be produced, the clock is
    /// reset so that idle time is not banked.
    /// </summary>
    private void UpdateCompostBinPersistent()
    {
        if (!_nview.IsValid()) return;
        if (!_nview.IsOwner()) return;

        Inventory inventory = _container.GetInventory();
        if (inventory == null) return;

        if (!CanProduceOneCycleNow(inventory))
        {
            ResetProductionClock();
            return;
        }

        double delta   = GetDeltaTime();
        float total    = GetAccumulator() + (float)delta;

        // The comparison avoids FloorToInt overflow for very large totals.
        int cyclesByTime = total / SecPerCycle >= int.MaxValue
            ? int.MaxValue
            : Mathf.FloorToInt(total / SecPerCycle);
        // Example: SecPerCycle 60, accumulator 50 and delta 130 give total 180 and 3 cycles by
        // time. Seven food at 3 per cycle gives 2. MaxBait 50, 35 bait and a minimum yield of 10
        // give 1, so one cycle runs.
        int cyclesByCons = CountAllConsumables(inventory) / ConsumablePerCycle;
        int cyclesByFree = Mathf.Max(0, MaxBait - GetBaitCount()) / MinAmount();
        int totalByCaps  = Mathf.Min(cyclesByTime, Mathf.Min(cyclesByCons, cyclesByFree));

        // Not enough time for a full cycle yet, so the whole total is banked.
        if (totalByCaps <= 0)
        {
            SetAccumulator(total);
            return;
        }

        int producedCycles = 0;
        // Rechecks before every cycle, because each cycle changes the inventory and may switch
        // bait kind.
        for (int c = 0; c < totalByCaps; ++c)
        {
            if (!CanProduceOneCycleNow(inventory))                   break;
            if (!TryFindProducibleBait(inventory, out int baitIndex)) break;
            if (!TryConsumeFoodForBait(inventory, baitIndex, ConsumablePerCycle)) break;
            if (!TryAddBait(inventory, baitIndex, AmountFor(baitIndex)))         break;
            producedCycles++;
        }

        if (producedCycles <= 0)
        {
            ResetProductionClock();
            return;
        }

        // Only the time used by finished cycles is subtracted; in the example above, 120 seconds
        // carry over.
        total -= producedCycles * SecPerCycle;
        if (total < 0f) total = 0f;

        // If no further cycle fits, the clock resets instead of keeping the leftover time.
        if (!CanProduceOneCycleNow(inventory))
            ResetProductionClock();
        else
            SetAccumulator(total);
    }

    /// <summary>
    /// Needs usable food, room under MaxBait for the chosen bait's yield, and either an empty slot
    /// or stack room for that yield.
    /// </summary>
    private bool CanProduceOneCycleNow(Inventory inventory)
    {
        if (!TryFindProducibleBait(inventory, out int baitIndex)) return false;

        int freeSpace = Mathf.Max(0, MaxBait - GetBaitCount());
        if (freeSpace < AmountFor(baitIndex)) return false;

        // A full inventory still works if the existing stacks of that bait have space for its
        // yield.
        if (!inventory.HaveEmptySlot() && !CanStackBait(inventory, baitIndex)) return false;

        return true;
    }

    private bool IsFullForProduction(Inventory inventory)
    {
        int freeSpace = Mathf.Max(0, MaxBait - GetBaitCount());
        // The bin is full when even the smallest yield no longer fits under the cap, or no slot is
        // free and no bait's stacks have space for its yield.
        if (freeSpace < MinAmount()) return true;
        if (!inventory.HaveEmptySlot())
        {
            for (int i = 0; i < Baits.Length; ++i)
            {
                if (CanStackBait(inventory, i)) return false;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Adds the component to the bin prefab, so every spawned bin gets it, and clears the placement
    /// flags on the prefab.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class ZNetScene_Awake_AddCompostBin
    {
        [UsedImplicitly]
        private static void Postfix(ZNetScene __instance)
        {
            if (__instance == null) return;
            GameObject prefab = __instance.GetPrefab(CompostBinPrefabName);
            if (!prefab) return;
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_waterPiece  = false;
                piece.m_noInWater   = false;
                piece.m_groundPiece = false;
            }
            if (!prefab.GetComponent<RD_CompostBin>()) prefab.AddComponent<RD_CompostBin>();
        }
    }

    /// <summary>
    /// Forgets the resolved database and bait names, so the next refresh resolves against the new
    /// ObjectDB and bait counts start from scratch until then.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class ObjectDB_Awake_ResetBaits
    {
        [UsedImplicitly]
        private static void Postfix()
        {
            _resolvedDb = null;
            BaitPrefabNames.Clear();
        }
    }
}

/*
 * Runs a fish trap placed in shallow water: bait stored in its container is turned into fish over
 * time, but only fish that the biome table allows where the trap was placed. Harmony patches add
 * the component to the trap prefab and force its piece flags. They also reject placement outside a
 * water-depth band, replace the hover name and text, and report the trap as never wet. The
 * bait-to-fish map is rebuilt from the item database each time ObjectDB wakes. On each client, a
 * one-second ownership tick starts the production tick only on the ZDO owner and stops it
 * elsewhere. Production reads elapsed time through the persistent timer helpers, turns whole
 * intervals into fish at one bait each, and keeps the leftover seconds in the ZDO.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Producers
{
    /// <summary>
    /// Lives on the trap prefab. Every instance reads the static bait map and the biome table, and
    /// keeps its own state in its ZDO.
    /// </summary>
    internal sealed class RD_FishTrap : MonoBehaviour
    {
        /// <summary>
        /// Compared against Utils.GetPrefabName in the wet, placement and ghost patches to pick out
        /// the trap from every other piece.
        /// </summary>
        private const string TrapPrefabName = "RDP_fishtrap";

        /// <summary>
        /// Status tokens for the last line of the hover text. The blocking states are drawn in red,
        /// and the working state in orange.
        /// </summary>
        private const string TokenInvalidWater = "$ve_fishtrap_invalid_water";
        private const string TokenWorking = "$ve_fishtrap_working";
        private const string TokenWrongBiome = "$ve_fishtrap_wrong_biome";
        private const string TokenNoBait = "$ve_fishtrap_no_bait";
        private const string TokenFull = "$ve_fishtrap_full";

        /// <summary>
        /// Tracks whether UpdateTrapPersistent is scheduled, so the ownership tick never stacks a
        /// second InvokeRepeating and only cancels when one is running.
        /// </summary>
        private bool _productionTickRunning = false;

        #region stable item key
        /// <summary>
        /// Inventory items are keyed by the name of their drop prefab. An item with no drop prefab
        /// gets an empty key, which every caller skips.
        /// </summary>
        private static string GetItemStableKey(ItemDrop.ItemData item)
        {
            if (item.m_dropPrefab != null && !string.IsNullOrEmpty(item.m_dropPrefab.name))
                return item.m_dropPrefab.name;

            return string.Empty;
        }

        /// <summary>
        /// Used while the bait map is built from Fish.m_baits. It keys by object name, so that bait
        /// keys line up with the drop-prefab names of inventory items.
        /// </summary>
        private static string GetItemStableKey(ItemDrop item)
        {
            if (item != null && !string.IsNullOrEmpty(item.name))
                return item.name;

            return string.Empty;
        }

        /// <summary>
        /// True only when the biome has an entry and its set holds the exact name, compared
        /// ordinally and case-sensitively. An empty name or a biome missing from the table gives
        /// false.
        /// </summary>
        private static bool IsFishConfiguredForBiome(string fishPrefabName, Heightmap.Biome biome)
        {
            if (string.IsNullOrEmpty(fishPrefabName))
                return false;

            return VanillaFishByBiome.TryGetValue(biome, out var configuredFish)
                && configuredFish.Contains(fishPrefabName);
        }
        #endregion

        #region vanilla fish

        /// <summary>
        /// Maps a bait prefab name to every fish that lists that bait. It stays empty until the
        /// ObjectDB patch runs, and until then every bait and biome check fails.
        /// </summary>
        private static readonly Dictionary<string, BaitData> BaitConversions =
            new Dictionary<string, BaitData>(StringComparer.Ordinal);

        /// <summary>
        /// Fixed list of the fish a trap may yield in each biome, whatever the bait map says. For
        /// example, a bait whose only fish is Fish7 works in Plains, but in Meadows its trap shows
        /// the wrong-biome status.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, HashSet<string>> VanillaFishByBiome = new()
        {
            [Heightmap.Biome.Meadows] = new HashSet<string>(StringComparer.Ordinal)
            {
                "Fish1",
                "Fish2",
            },

            [Heightmap.Biome.BlackForest] = new HashSet<string>(StringComparer.Ordinal)
            {
                "Fish1",
                "Fish2",
                "Fish5",
            },

            [Heightmap.Biome.Swamp] = new HashSet<string>(StringComparer.Ordinal)
            {
                "Fish2",
                "Fish6",
                "Fish4_cave",
            },

            [Heightmap.Biome.Mountain] = new HashSet<string>(StringComparer.Ordinal)
            {
                "Fish4_cave",
            },

            [Heightmap.Biome.Plains] = new HashSet<string>(StringComparer.Ordinal)
            {
                "Fish7",
                "Fish8",
            },

            [Heightmap.Biome.DeepNorth] = new HashSet<string>(StringComparer.Ordinal)
            {
                "Fish3",
                "Fish8",
                "Fish12",
            },

            [Heightmap.Biome.Mistlands] = new HashSet<string>(StringComparer.Ordinal)
            {
                "Fish9",
                "Fish12",
            },

            [Heightmap.Biome.AshLands] = new HashSet<string>(StringComparer.Ordinal)
            {
                "Fish11",
                "Fish12",
            },

            [Heightmap.Biome.Ocean] = new HashSet<string>(StringComparer.Ordinal)
            {
                "Fish10",
                "Fish12",
            },
        };
        #endregion

        #region bait data

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake_BuildBaitConversions
        {
            /// <summary>
            /// Clearing first means a second ObjectDB.Awake rebuilds the map from scratch instead
            /// of merging into stale entries.
            /// </summary>
            private static void Postfix(ObjectDB __instance)
            {
                if (__instance == null)
                    return;

                BaitConversions.Clear();

                var fishes = __instance.GetAllItems(ItemDrop.ItemData.ItemType.Fish, "");
                foreach (var fishDrop in fishes)
                {
                    // Fish-type items without a Fish component carry no bait list, so they add
                    // nothing.
                    if (!fishDrop.TryGetComponent<Fish>(out var fish))
                        continue;

                    foreach (var bait in fish.m_baits)
                    {
                        if (bait.m_bait == null)
                            continue;

                        string baitKey = GetItemStableKey(bait.m_bait);
                        if (string.IsNullOrEmpty(baitKey))
                            continue;

                        // One bait can catch several fish. A second fish naming the same bait is
                        // added to the existing entry instead of replacing it.
                        if (BaitConversions.TryGetValue(baitKey, out var existing))
                            existing.AddFish(fishDrop);
                        else
                            BaitConversions[baitKey] = new BaitData(fishDrop);
                    }
                }
            }
        }

        /// <summary>
        /// The fish templates for one bait. GetFish filters them by biome each time it is called.
        /// </summary>
        private sealed class BaitData
        {
            private readonly List<ItemDrop.ItemData> _fishes = new();

            public BaitData(ItemDrop fish)
            {
                AddFish(fish);
            }

            /// <summary>
            /// Skips a fish whose prefab is already present, compared by object reference. The
            /// stored entry is the prefab's item data run through Clone, with m_dropPrefab set so
            /// that its name can be read back later.
            /// </summary>
            public void AddFish(ItemDrop fish)
            {
                foreach (var existing in _fishes)
                {
                    if (existing.m_dropPrefab == fish.gameObject)
                        return;
                }

                var itemData = fish.m_itemData.Clone();
                itemData.m_dropPrefab = fish.gameObject;
                _fishes.Add(itemData);
            }

            /// <summary>
            /// Ordinal name match, used only to build the hover list of baits for each fish.
            /// </summary>
            public bool HasFish(string fishPrefabName)
            {
                foreach (var fishData in _fishes)
                {
                    if (fishData.m_dropPrefab != null && fishData.m_dropPrefab.name == fishPrefabName)
                        return true;
                }

                return false;
            }

            /// <summary>
            /// True when at least one of this bait's fish is allowed in the biome. This decides
            /// whether a bait stack counts at all.
            /// </summary>
            public bool SupportsBiome(Heightmap.Biome biome)
            {
                foreach (var fishData in _fishes)
                {
                    string fishPrefabName = fishData.m_dropPrefab != null ? fishData.m_dropPrefab.name : string.Empty;
                    if (IsFishConfiguredForBiome(fishPrefabName, biome))
                        return true;
                }

                return false;
            }

            /// <summary>
            /// Collects the fish allowed in the biome and returns null if there are none.
            /// Random.Range with int bounds excludes the upper value, so with two eligible fish
            /// each one is picked half the time. The result is a clone with a stack of 1.
            /// </summary>
            public ItemDrop.ItemData GetFish(Heightmap.Biome biome)
            {
                var eligibleFishes = new List<ItemDrop.ItemData>();
                foreach (var fishData in _fishes)
                {
                    string fishPrefabName = fishData.m_dropPrefab != null ? fishData.m_dropPrefab.name : string.Empty;
                    if (!IsFishConfiguredForBiome(fishPrefabName, biome))
                        continue;

                    eligibleFishes.Add(fishData);
                }

                if (eligibleFishes.Count <= 0)
                    return null;

                var item = eligibleFishes[UnityEngine.Random.Range(0, eligibleFishes.Count)].Clone();
                item.m_stack = 1;
                return item;
            }
        }
        #endregion

        #region ZDO hashes
        /// <summary>
        /// ZDO keys. The placed biome is stored as an int, and the start time and accumulator are
        /// read and written only through Producers_PersistentTimer.
        /// </summary>
        private static readonly int ZdoPlacedBiomeHash = "ve_fishtrap_biome".GetStableHashCode();
        private static readonly int ZdoStartTimeHash = "ve_fishtrap_starttime".GetStableHashCode();
        private static readonly int ZdoAccTimeHash = "ve_fishtrap_acctime".GetStableHashCode();
        #endregion ZDO hashes

        #region fields
        /// <summary>
        /// Allowed depth below the world water level, with both ends inclusive.
        /// IsValidWaterPlacement applies it during placement, in the hover text and on every
        /// production check.
        /// </summary>
        private const float MinWaterDepth = 0.5f;
        private const float MaxWaterDepth = 1.5f;

        private ZNetView _nview = null;
        private Piece _piece = null;
        private Container _container = null;

        /// <summary>
        /// Fallback hover name token. Awake replaces it with the piece name when that name is not
        /// empty.
        /// </summary>
        private string _name = "$piece_container";

        #endregion fields

        [HarmonyPatch(typeof(Container), "GetHoverName")]
        private static class Container_GetHoverName_FishTrap
        {
            /// <summary>
            /// Only containers that carry the trap component get the piece name instead of the
            /// default container name.
            /// </summary>
            private static void Postfix(Container __instance, ref string __result)
            {
                if (!__instance.TryGetComponent<RD_FishTrap>(out var trap))
                    return;

                __result = trap._name;
            }
        }

        [HarmonyPatch(typeof(Container), "GetHoverText")]
        private static class Container_GetHoverText_FishTrap
        {
            /// <summary>
            /// The checks run in a fixed order: no access, invalid water, wrong biome, full, no
            /// bait, then working. Only the first one that fails is shown. Every line includes the
            /// per-biome bait list.
            /// </summary>
            private static void Postfix(Container __instance, ref string __result)
            {
                if (!__instance.TryGetComponent<RD_FishTrap>(out var trap))
                    return;

                string name = Localization.instance.Localize(trap._name);
                string openText = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
                int fishCount = trap.GetFishCount();

                Heightmap.Biome placedBiome = trap.GetPlacedBiome();
                string fishBaitLines = GetFishBaitLines(placedBiome);

                // A player without access sees the name, the bait list and the no-access token,
                // with no count and no open prompt.
                if (!PrivateArea.CheckAccess(trap.transform.position))
                {
                    __result = Localization.instance.Localize(name + "\n" + fishBaitLines + "\n$piece_noaccess");
                    return;
                }

                if (!IsValidWaterPlacement(trap.transform.position))
                {
                    __result = $"{name}\n{fishBaitLines}\n({fishCount}/{MaxFish})\n{openText}\n<color=red>{Localization.instance.Localize(TokenInvalidWater)}</color>";
                    return;
                }

                if (!trap.HasConfiguredFishForPlacedBiome())
                {
                    __result = $"{name}\n{fishBaitLines}\n({fishCount}/{MaxFish})\n{openText}\n<color=red>{Localization.instance.Localize(TokenWrongBiome)}</color>";
                    return;
                }

                Inventory inventory = trap._container != null ? trap._container.GetInventory() : null;
                if (inventory != null && trap.IsFullForProduction(inventory))
                {
                    __result = $"{name}\n{fishBaitLines}\n({fishCount}/{MaxFish})\n{openText}\n<color=red>{Localization.instance.Localize(TokenFull)}</color>";
                    return;
                }

                if (!trap.HasValidBaitForPlacedBiome())
                {
                    __result = $"{name}\n{fishBaitLines}\n({fishCount}/{MaxFish})\n{openText}\n<color=red>{Localization.instance.Localize(TokenNoBait)}</color>";
                    return;
                }

                __result = $"{name}\n{fishBaitLines}\n({fishCount}/{MaxFish})\n{openText}\n<color=orange>{Localization.instance.Localize(TokenWorking)}</color>";
            }
        }

        [HarmonyPatch(typeof(WearNTear), "IsWet")]
        private static class WearNTear_IsWet_FishTrap
        {
            /// <summary>
            /// Forces false for the trap prefab, whatever the base method computed. Every other
            /// piece keeps its own result.
            /// </summary>
            private static void Postfix(WearNTear __instance, ref bool __result)
            {
                if (!__instance)
                    return;

                if (Utils.GetPrefabName(__instance.gameObject) != TrapPrefabName)
                    return;

                __result = false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        private static class Player_UpdatePlacementGhost_FishTrap
        {
            /// <summary>
            /// Runs after the game's own ghost checks. It forces ground-piece flags on the ghost
            /// and can only turn a valid status into Invalid when the depth is outside the band. It
            /// never turns an invalid status into a valid one.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                var ghost = __instance.m_placementGhost;
                if (!ghost) return;

                var piece = ghost.GetComponent<Piece>();
                if (piece == null) return;

                if (Utils.GetPrefabName(piece.gameObject) != TrapPrefabName)
                    return;

                if (piece.m_waterPiece)
                    piece.m_waterPiece = false;

                piece.m_noInWater = false;
                piece.m_groundPiece = true;

                bool validWater = IsValidWaterPlacement(ghost.transform.position);

                if (!validWater)
                {
                    __instance.m_placementStatus = Player.PlacementStatus.Invalid;
                    piece.SetInvalidPlacementHeightlight(true);
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static class Player_TryPlacePiece_FishTrap
        {
            /// <summary>
            /// Returning true lets the original placement run. For the trap outside the depth band,
            /// it shows the invalid-water message, sets the result to false and skips the original.
            /// </summary>
            private static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                if (piece == null) return true;
                if (Utils.GetPrefabName(piece.gameObject) != TrapPrefabName)
                    return true;

                var ghost = __instance.m_placementGhost;
                // Uses the ghost position, because that is what the player sees. It falls back to
                // the piece transform when there is no ghost.
                Vector3 pos = ghost ? ghost.transform.position : piece.transform.position;

                if (IsValidWaterPlacement(pos))
                    return true;

                piece.SetInvalidPlacementHeightlight(true);
                __instance.Message(MessageHud.MessageType.Center, Localization.instance.Localize(TokenInvalidWater));
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        private static class ZNetScene_Awake_AddFishTrap
        {
            /// <summary>
            /// Fixes the prefab's piece flags and attaches the component once, so every trap
            /// spawned from the prefab carries it.
            /// </summary>
            private static void Postfix(ZNetScene __instance)
            {
                if (__instance == null) return;

                var prefab = __instance.GetPrefab(TrapPrefabName);
                if (!prefab)
                    return;

                var piece = prefab.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.m_waterPiece = false;
                    piece.m_noInWater = false;
                    piece.m_groundPiece = true;
                }

                if (!prefab.GetComponent<RD_FishTrap>())
                    prefab.AddComponent<RD_FishTrap>();
            }
        }

        #region private methods

        /// <summary>
        /// MaxFish is at least 1, the chance is held to 0..1, and SecPerUnit is at least 0.1, so
        /// the division in UpdateTrapPersistent never uses zero.
        /// </summary>
        private static int MaxFish => Mathf.Max(1, ProducersPlugin.CE_FishTrap_MaxFish.Value);
        private static float ChanceToIncreaseQuality => Mathf.Clamp01(ProducersPlugin.CE_FishTrap_ChanceToIncreaseQuality.Value);
        /// <summary>
        /// Example: a configured value of 0 becomes 0.1 seconds per fish.
        /// </summary>
        private static float SecPerUnit => Mathf.Max(0.1f, ProducersPlugin.CE_FishTrap_SecPerUnit.Value);

        /// <summary>
        /// Caches the components and the display name on every client. Production setup goes ahead
        /// only when the net view is valid and the container has an inventory. Otherwise the trap
        /// still shows hover text but never ticks.
        /// </summary>
        void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            _container = GetComponent<Container>();

            if (_piece != null && !string.IsNullOrEmpty(_piece.m_name))
                _name = _piece.m_name;

            if (_nview == null || !_nview.IsValid())
                return;

            if (_container == null)
                return;

            var inventory = _container.GetInventory();
            if (inventory == null)
                return;

            InitializePlacementData();

            InvokeRepeating(nameof(UpdateOwnershipTick), 1f, 1f);
        }

        /// <summary>
        /// Ownership can move between clients, so this runs every second. It keeps the production
        /// tick running only on the current owner and stops it when the view becomes invalid or
        /// ownership is lost.
        /// </summary>
        private void UpdateOwnershipTick()
        {
            if (_nview == null || !_nview.IsValid())
            {
                if (_productionTickRunning)
                {
                    CancelInvoke(nameof(UpdateTrapPersistent));
                    _productionTickRunning = false;
                }
                return;
            }

            bool isOwner = _nview.IsOwner();
            if (isOwner)
            {
                if (!_productionTickRunning)
                {
                    InvokeRepeating(nameof(UpdateTrapPersistent), 1f, 1f);
                    _productionTickRunning = true;
                }
            }
            else
            {
                if (_productionTickRunning)
                {
                    CancelInvoke(nameof(UpdateTrapPersistent));
                    _productionTickRunning = false;
                }
            }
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
        /// Called by the production tick whenever production cannot go ahead or nothing was
        /// produced.
        /// </summary>
        private void ResetProductionClock()
        {
            Producers_PersistentTimer.ResetProductionClock(_nview, ZdoStartTimeHash, ZdoAccTimeHash);
        }
        #endregion private methods

        /// <summary>
        /// Sets the piece flags on every client. Only the owner writes the biome, and only when the
        /// stored value is still 0, so the biome chosen at first setup is kept afterwards. The
        /// persistent timer is set up last, on every client.
        /// </summary>
        private void InitializePlacementData()
        {
            if (_piece != null)
            {
                _piece.m_waterPiece = false;
                _piece.m_noInWater = false;
                _piece.m_groundPiece = true;
            }

            if (_nview.IsOwner())
            {
                ZDO zdo = _nview.GetZDO();
                int currentBiome = zdo.GetInt(ZdoPlacedBiomeHash, 0);
                if (currentBiome == 0)
                {
                    Heightmap.Biome biome = Heightmap.FindBiome(transform.position);
                    zdo.Set(ZdoPlacedBiomeHash, (int)biome);
                }
            }

            Producers_PersistentTimer.InitializePersistentTimer(_nview, ZdoStartTimeHash, ZdoAccTimeHash);
        }

        private static string GetDisplayName(string prefabName) => ProducersDisplayCache.GetLocalizedName(prefabName);

        /// <summary>
        /// Cached per biome under a key built from the biome. Each fish allowed in the biome
        /// becomes one line of the form "name: bait, bait", with "-" when no bait catches it. A
        /// biome with no entry shows "-".
        /// </summary>
        private static string GetFishBaitLines(Heightmap.Biome biome)
        {
            return ProducersDisplayCache.GetOrAdd($"fishtrap:lines:{biome}", () =>
            {
                if (!VanillaFishByBiome.TryGetValue(biome, out var biomeFish) || biomeFish.Count == 0)
                    return "-";

                var lines = new List<string>();

                foreach (var fish in biomeFish)
                {
                    var baits = new List<string>();

                    foreach (var baitConversion in BaitConversions)
                    {
                        if (!baitConversion.Value.HasFish(fish))
                            continue;

                        baits.Add(GetDisplayName(baitConversion.Key));
                    }

                    lines.Add($"<color=yellow>{GetDisplayName(fish)}</color>: {(baits.Count > 0 ? string.Join(", ", baits) : "-")}");
                }

                return string.Join("\n", lines);
            });
        }

        /// <summary>
        /// The depth is the water level minus the position's height. With a water level of 30, a
        /// height of 29 gives a depth of 1 and passes, while 29.6 gives 0.4 and fails. Without a
        /// ZoneSystem, the placement always fails.
        /// </summary>
        private static bool IsValidWaterPlacement(Vector3 position)
        {
            if (ZoneSystem.instance == null)
                return false;

            float waterLevel = ZoneSystem.instance.m_waterLevel;
            float depth = waterLevel - position.y;

            if (depth < MinWaterDepth)
                return false;

            if (depth > MaxWaterDepth)
                return false;

            return true;
        }

        /// <summary>
        /// Prefers the biome stored in the ZDO. It uses the biome at the current position when the
        /// view is invalid or the key was never written.
        /// </summary>
        private Heightmap.Biome GetPlacedBiome()
        {
            if (_nview == null || !_nview.IsValid())
                return Heightmap.FindBiome(transform.position);

            return (Heightmap.Biome)_nview.GetZDO().GetInt(
                ZdoPlacedBiomeHash,
                (int)Heightmap.FindBiome(transform.position));
        }

        /// <summary>
        /// Owner-only tick. Elapsed time is added to the stored accumulator, and each full
        /// SecPerUnit interval becomes one fish. The batch is limited by matching bait and by free
        /// room under MaxFish.
        /// </summary>
        private void UpdateTrapPersistent()
        {
            if (!_nview.IsValid())
                return;

            if (!_nview.IsOwner())
                return;

            var inventory = _container.GetInventory();
            if (inventory == null)
                return;

            if (!CanProduceOneUnitNow(inventory))
            {
                ResetProductionClock();
                return;
            }

            double deltaTime = GetDeltaTime();
            float accumulatedTime = GetAccumulator() + (float)deltaTime;

            // Guards the float-to-int step when a very long absence builds up huge time. Example:
            // SecPerUnit 30 and 95 accumulated seconds give 3 new fish; the 5 seconds left are
            // kept.
            int maxNewFish = accumulatedTime / SecPerUnit >= int.MaxValue
                ? int.MaxValue
                : Mathf.FloorToInt(accumulatedTime / SecPerUnit);

            // Example: 3 intervals are ready, 2 matching bait are in the container, and there is
            // room for 5 fish, so 2 fish are made.
            int baitCount = GetBaitCount(inventory, GetPlacedBiome());
            int fishRoom = Mathf.Max(0, MaxFish - GetFishCount());
            int itemsToProcess = Mathf.Min(maxNewFish, Mathf.Min(baitCount, fishRoom));

            // Less than one full interval, for example 20 seconds with SecPerUnit 30, keeps the
            // time for the next tick instead of dropping it.
            if (itemsToProcess <= 0)
            {
                SetAccumulator(accumulatedTime);
                return;
            }

            int processedItems = 0;
            
            // Checks again before each fish, because every fish takes a slot and uses up one bait.
            for (int i = 0; i < itemsToProcess; i++)
            {
                if (!CanProduceOneUnitNow(inventory))
                {
                    break;
                }

                if (!TryProduceOneFish())
                {
                    break;
                }

                processedItems++;
            }

            // The checks passed but no fish could be added, so the clock is reset instead of
            // keeping the time.
            if (processedItems <= 0)
            {
                ResetProductionClock();
                return;
            }

            // Only the time for the fish actually made is used up. Example: 95 seconds with 2 fish
            // at 30 each leaves 35, which is kept while production can go on.
            accumulatedTime -= processedItems * SecPerUnit;
            if (accumulatedTime < 0f)
                accumulatedTime = 0f;

            // When the trap is now full or out of bait, the clock is reset instead of keeping the
            // remainder.
            if (!CanProduceOneUnitNow(inventory))
                ResetProductionClock();
            else
                SetAccumulator(accumulatedTime);
        }

        /// <summary>
        /// Uses the first matching bait stack in inventory order. The fish is added before the bait
        /// is removed, so a failed AddItem leaves the bait in place.
        /// </summary>
        private bool TryProduceOneFish()
        {
            Inventory inventory = _container.GetInventory();
            if (inventory == null)
                return false;

            if (ObjectDB.instance == null)
                return false;

            var biome = GetPlacedBiome();
            var items = inventory.GetAllItems();
            if (!TryGetBaitConversion(items, biome, out var baitItem, out var convertedData))
                return false;

            if (baitItem == null || convertedData == null)
                return false;

            var fish = convertedData.GetFish(biome);
            if (fish == null)
                return false;

            fish.m_quality = RollQuality(fish);

            if (!inventory.AddItem(fish))
                return false;

            inventory.RemoveOneItem(baitItem);
            return true;
        }

        /// <summary>
        /// Each step up needs another successful roll, and the first miss stops the rolls. With a
        /// chance of 0.5 and a maximum quality of 3, the results are quality 1 half the time,
        /// quality 2 a quarter, and quality 3 a quarter. A chance of 1 always gives the maximum
        /// quality.
        /// </summary>
        private static int RollQuality(ItemDrop.ItemData item)
        {
            int maxQuality = Mathf.Max(1, item.m_shared.m_maxQuality);
            int quality = 1;

            for (int i = 1; i < maxQuality; i++)
            {
                if (UnityEngine.Random.value <= ChanceToIncreaseQuality)
                {
                    quality = i + 1;
                }
                else
                {
                    break;
                }
            }

            return quality;
        }

        /// <summary>
        /// Returns the first item, in list order, whose key is a known bait with at least one fish
        /// allowed in the biome. Both outputs are null when none is found.
        /// </summary>
        private bool TryGetBaitConversion(List<ItemDrop.ItemData> items, Heightmap.Biome placedBiome, out ItemDrop.ItemData bait, out BaitData data)
        {
            bait = null;
            data = null;

            foreach (var item in items)
            {
                string stableKey = GetItemStableKey(item);
                if (string.IsNullOrEmpty(stableKey))
                    continue;

                if (!BaitConversions.TryGetValue(stableKey, out var convertedToFish))
                    continue;

                if (!convertedToFish.SupportsBiome(placedBiome))
                    continue;

                bait = item;
                data = convertedToFish;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Shared by the hover text and the production checks. A trap with no container or
        /// inventory counts as having no bait.
        /// </summary>
        private bool HasValidBaitForPlacedBiome()
        {
            Inventory inventory = _container != null ? _container.GetInventory() : null;
            if (inventory == null)
                return false;

            return TryGetBaitConversion(inventory.GetAllItems(), GetPlacedBiome(), out _, out _);
        }

        /// <summary>
        /// Sums the stacks of every bait that is usable in the biome. It uses a long and caps the
        /// total at int.MaxValue, so the cast back to int cannot wrap.
        /// </summary>
        private static int GetBaitCount(Inventory inventory, Heightmap.Biome biome)
        {
            long total = 0;

            foreach (var item in inventory.GetAllItems())
            {
                string stableKey = GetItemStableKey(item);
                if (string.IsNullOrEmpty(stableKey))
                    continue;

                if (!BaitConversions.TryGetValue(stableKey, out var convertedToFish))
                    continue;

                if (!convertedToFish.SupportsBiome(biome))
                    continue;

                total += item.m_stack;
                if (total >= int.MaxValue)
                    return int.MaxValue;
            }

            return (int)total;
        }

        /// <summary>
        /// Depends only on the global bait map, not on the container's contents. It is false when
        /// no known bait leads to a fish allowed in the placed biome.
        /// </summary>
        private bool HasConfiguredFishForPlacedBiome()
        {
            Heightmap.Biome biome = GetPlacedBiome();

            foreach (var pair in BaitConversions)
            {
                if (pair.Value.SupportsBiome(biome))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Every condition must hold for one more fish: water depth, a fish allowed in the biome,
        /// usable bait, room under MaxFish, an empty slot, a loaded ObjectDB and a bait match.
        /// </summary>
        private bool CanProduceOneUnitNow(Inventory inventory)
        {
            if (!IsValidWaterPlacement(transform.position))
                return false;

            if (!HasConfiguredFishForPlacedBiome())
                return false;

            if (!HasValidBaitForPlacedBiome())
                return false;

            int stored = GetFishCount();
            int remainingFishCapacity = Mathf.Max(0, MaxFish - stored);
            if (remainingFishCapacity <= 0)
                return false;

            // A free slot is required even when the new fish could join an existing stack.
            if (!inventory.HaveEmptySlot())
                return false;

            if (ObjectDB.instance == null)
                return false;

            Heightmap.Biome biome = GetPlacedBiome();

            if (!TryGetBaitConversion(inventory.GetAllItems(), biome, out var baitItem, out var convertedData))
                return false;

            if (baitItem == null || convertedData == null)
                return false;

            return true;
        }

        /// <summary>
        /// Used only by the hover text. The trap counts as full when the fish count has reached
        /// MaxFish or no slot is free.
        /// </summary>
        private bool IsFullForProduction(Inventory inventory)
        {
            int stored = GetFishCount();
            int remainingFishCapacity = Mathf.Max(0, MaxFish - stored);

            if (remainingFishCapacity <= 0)
                return true;

            if (!inventory.HaveEmptySlot())
                return true;

            return false;
        }

        /// <summary>
        /// Adds up the stacks of every Fish-type item in the container, including fish a player put
        /// in. For example, stacks of 3 and 2 give 5.
        /// </summary>
        private int GetFishCount()
        {
            Inventory inventory = _container != null ? _container.GetInventory() : null;
            if (inventory == null)
                return 0;

            var items = inventory.GetAllItems();
            int total = 0;

            foreach (var it in items)
            {
                if (it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Fish)
                    continue;

                total += it.m_stack;
            }

            return total;
        }
    }
}

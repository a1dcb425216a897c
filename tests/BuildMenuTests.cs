/*
 * Checks what the plugin adds to and removes from the game's menus: the four producer pieces and
 * their effects on the hammer, the stock bee hive hidden while blocked, and Haldor's fishing goods
 * withheld by settings. ObjectDB setup is rerun and the trader re-queried after each change, so
 * results reflect the current settings.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Producers.Tests
{
    [Collection(nameof(World))]
    public sealed class BuildMenuTests
    {
        [Fact]
        public void TheHammerOffersTheFourProducersAndTheEffectsAreKnown()
        {
            PieceTable hammer = Host.Hammer();
            CraftingStation workbench = hammer.m_pieces.Single(p => p.name == "piece_workbench").GetComponent<CraftingStation>();
            var costs = new Dictionary<string, string>
            {
                ["RDP_beehive"] = "3 QueenBee, 25 Wood",
                ["RDP_birdhouse"] = "10 Wood, 5 BronzeNails",
                ["RDP_fishtrap"] = "20 RoundLog, 20 Resin, 10 BronzeNails",
                ["RDP_compost_bin"] = "20 Wood, 5 BronzeNails",
            };

            foreach (var (name, cost) in costs)
            {
                Piece piece = hammer.m_availablePieces.Single(p => p.name == name);
                // Each producer must sit in the Crafting category and need the workbench taken
                // from the same hammer. Its costs must be listed in exactly this order, all with
                // m_recover set.
                Assert.Contains(piece, hammer.m_availablePiecesByCategory[(int)Piece.PieceCategory.Crafting]);
                Assert.Same(workbench, piece.m_craftingStation);
                Assert.Equal(cost, string.Join(", ", piece.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}")));
                Assert.All(piece.m_resources, r => Assert.True(r.m_recover));
            }
            // The placement and destruction effects must be registered with ZNetScene.
            foreach (string effect in new[] { "vfx_Place_beehive_rd_producers", "sfx_build_hammer_wood_rd_producers", "vfx_SawDust_rd_producers", "sfx_wood_destroyed_rd_producers" })
                Assert.NotNull(ZNetScene.instance.GetPrefab(effect));
        }

        [Fact]
        public void TheStockBeeHiveLeavesTheHammerWhileBlocked()
        {
            Recipe recipe = new() { m_item = new GameObject("piece_beehive").AddComponent<ItemDrop>(), m_resources = new[] { new Piece.Requirement() } };
            ObjectDB.instance.m_recipes.Add(recipe);
            try
            {
                // Looks in all three hammer lists, so a piece left in any of them counts as
                // offered.
                bool Offered(PieceTable t) => t.m_availablePieces.Concat(t.m_enabledPieces).Concat(t.m_availablePiecesByCategory.SelectMany(l => l)).Any(p => p.name == "piece_beehive");

                ObjectDB.instance.Awake();
                Assert.False(Offered(Host.Hammer()));
                // Blocking empties the recipe: disabled, amount 0 and no requirements.
                Assert.Equal((false, 0, 0), (recipe.m_enabled, recipe.m_amount, recipe.m_resources.Length));

                // After re-enabling the recipe by hand and lifting the block, the next Awake
                // brings back both the hammer piece and the recipe. The emptied requirements are
                // not checked.
                recipe.m_enabled = true;
                recipe.m_amount = 1;
                using var block = World.Set(ProducersPlugin.CE_BlockVanillaBeeHive, false);
                ObjectDB.instance.Awake();
                Assert.True(Offered(Host.Hammer()));
                Assert.Equal((true, 1), (recipe.m_enabled, recipe.m_amount));
            }
            finally
            {
                // Removes the test recipe so later ObjectDB setups do not see it.
                ObjectDB.instance.m_recipes.Remove(recipe);
            }
        }

        [Fact]
        public void HaldorDropsTheBlockedFishingGoods()
        {
            Trader haldor = Object.Instantiate(ZNetScene.instance.GetPrefab("Haldor"), new Vector3(40f, 31f, 40f), Quaternion.identity).GetComponent<Trader>();
            string Goods() => string.Join(", ", haldor.GetAvailableItems().Select(i => i.m_prefab.name));

            Assert.Equal("FishingRod, FishingBait, HelmetYule", Goods());
            using (World.Set(ProducersPlugin.CE_BlockHaldorFishingRod, true))
                Assert.Equal("FishingBait, HelmetYule", Goods());

            // Defeating Bonemass unlocks the barrel rings, and the bait block still applies once
            // they are on offer.
            ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
            Assert.Equal("FishingRod, FishingBait, HelmetYule, BarrelRings", Goods());
            using (World.Set(ProducersPlugin.CE_BlockHaldorFishingBait, true))
                Assert.Equal("FishingRod, HelmetYule, BarrelRings", Goods());
        }
    }
}

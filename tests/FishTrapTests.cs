/*
 * Places fish traps at different heights and spots to check the water depth band, the biome that
 * decides which bait works, the quality rolls, the stock cap, and the hover text that names what
 * stops a trap.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Producers.Tests
{
    [Collection(nameof(World))]
    public sealed class FishTrapTests
    {
        [Fact]
        public void FishTrapInShallowWaterTurnsBaitIntoFish()
        {
            Container trap = World.Filled("RDP_fishtrap", new Vector3(0f, 29f, 20f), ("FishingBait", 2));

            EngineLoop.Run(1205f);

            // One bait catches one perch (Fish1). WearNTear does not report the trap as wet,
            // though it stands in water.
            Assert.Equal((2, 0), (Host.Count(trap, "Fish1"), Host.Count(trap, "FishingBait")));
            Assert.Equal("Fish Trap\n<color=yellow>Perch</color>: Fishing bait\n<color=yellow>Pike</color>: Mossy fishing bait\n(2/100)\n" +
                         "[<color=yellow><b>E</b></color>] Open\n<color=red>Needs bait</color>", trap.GetHoverText());
            Assert.False(trap.GetComponent<WearNTear>().IsWet());
        }

        /// <summary>
        /// One height lies above and one below the accepted 29, so both ends of the band are
        /// refused.
        /// </summary>
        [Theory]
        [InlineData(29.6f)]
        [InlineData(28.4f)]
        public void PlacementOutOfTheDepthBandIsRefused(float height)
        {
            // Counts only traps with a valid network view, so a refused placement must leave the
            // count unchanged.
            int Placed() => Resources.FindObjectsOfTypeAll<RD_FishTrap>().Count(t => t.GetComponent<ZNetView>().IsValid());
            int traps = Placed();

            Assert.Null(Host.Place("RDP_fishtrap", new Vector3(4f, height, 24f)));

            Assert.Equal(Player.PlacementStatus.Invalid, Host.Player.m_placementStatus);
            Assert.True(Host.Player.m_placementGhost.GetComponent<Piece>().m_invalidPlacementHeightlight);
            Assert.Equal("The trap must stand in water 0.5 to 1.5 deep", Host.Player.m_lastMessage);
            Assert.Equal(traps, Placed());
        }

        [Fact]
        public void OnlyBaitForAFishOfThePlacedBiomeIsUsed()
        {
            Container meadows = Host.Place("RDP_fishtrap", new Vector3(8f, 29f, 24f));
            // Moved after placement to beside the second trap, this trap keeps the biome it was
            // placed in, where swamp bait catches nothing. The second trap, filled at its own
            // spot, does catch the fish.
            meadows.transform.position = new Vector3(64f, 29f, 4f);
            Host.Put(meadows, "FishingBaitSwamp", 1);
            Container forest = World.Filled("RDP_fishtrap", new Vector3(64f, 29f, 8f), ("FishingBaitSwamp", 1));
            World.StartTicks();

            World.JumpAndTick(600.0);

            Assert.Equal((0, 1), (Host.Count(meadows, "Fish5"), Host.Count(meadows, "FishingBaitSwamp")));
            Assert.EndsWith("<color=red>Needs bait</color>", meadows.GetHoverText());
            Assert.Equal(1, Host.Count(forest, "Fish5"));
        }

        [Fact]
        public void HoverNamesWhatStopsTheTrap()
        {
            Container nowhere = World.Filled("RDP_fishtrap", new Vector3(300f, 29f, 300f), ("FishingBait", 1));
            Container trap = World.Filled("RDP_fishtrap", new Vector3(12f, 29f, 24f), ("FishingBait", 1));

            // Where no fish live, the recipe list is a single dash.
            Assert.Equal("Fish Trap\n-\n(0/100)", string.Join("\n", nowhere.GetHoverText().Split('\n').Take(3)));
            Assert.EndsWith("<color=red>No fish here</color>", nowhere.GetHoverText());
            Assert.EndsWith("<color=orange>Catching fish</color>", trap.GetHoverText());
            // Unlike the biome, depth is judged from the current position, so lifting the trap out
            // of the water changes the status.
            trap.transform.position = new Vector3(12f, 31f, 24f);
            Assert.EndsWith("<color=red>The trap must stand in water 0.5 to 1.5 deep</color>", trap.GetHoverText());
        }

        [Fact]
        public void QualityRisesOneLevelPerSuccessfulRoll()
        {
            // The setting is scoped to each call, and each trap gets its own x so the two runs do
            // not mix.
            int Caught(float chance, float x)
            {
                using var setting = World.Set(ProducersPlugin.CE_FishTrap_ChanceToIncreaseQuality, chance);
                Container trap = World.Filled("RDP_fishtrap", new Vector3(x, 29f, 28f), ("FishingBait", 1));
                World.StartTicks();
                World.JumpAndTick(600.0);
                return trap.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "Fish1").m_quality;
            }

            // With no roll succeeding the fish stays at quality 1; with every roll succeeding it
            // rises to 5.
            Assert.Equal(1, Caught(0f, 0f));
            Assert.Equal(5, Caught(1f, 4f));
        }

        [Fact]
        public void MaxFishStopsTheTrap()
        {
            using var max = World.Set(ProducersPlugin.CE_FishTrap_MaxFish, 2);
            Container trap = World.Filled("RDP_fishtrap", new Vector3(8f, 29f, 28f), ("FishingBait", 10));
            World.StartTicks();

            World.JumpAndTick(6000.0);

            Assert.Equal((2, 8), (Host.Count(trap, "Fish1"), Host.Count(trap, "FishingBait")));
            Assert.EndsWith("(2/2)\n[<color=yellow><b>E</b></color>] Open\n<color=red>Full</color>", trap.GetHoverText());
        }
    }
}

/*
 * Runs compost bins that turn meat into fishing baits. The tests check how many baits each food
 * gives, how a bait prefab is found, that a changed food setting reaches a running bin, and that
 * one cap covers all baits together.
 */
using Example;
using UnityEngine;
using Xunit;

namespace Producers.Tests
{
    [Collection(nameof(World))]
    public sealed class CompostBinTests
    {
        [Fact]
        public void CompostBinTurnsMeatIntoBait()
        {
            Container bin = World.Filled("RDP_compost_bin", new Vector3(0f, 31f, 10f), ("RawMeat", 2));

            // Boar meat gives 10 bait each, so two pieces end as 20 within 605 seconds.
            EngineLoop.Run(605f);

            Assert.Equal((20, 0), (Host.Count(bin, "FishingBait"), Host.Count(bin, "RawMeat")));
            string[] hover = bin.GetHoverText().Split('\n');
            Assert.Equal(("Compost Bin", "<color=yellow>Fishing bait</color>: 1x Boar meat"), (hover[0], hover[1]));
            // Hover entries 1 to 9 list one bait recipe each, the ninth being the frosty bait; the
            // stock count follows as entry 10.
            Assert.Equal("<color=yellow>Frosty fishing bait</color>: 1x Seal blubber", hover[9]);
            Assert.Equal(("(20/250)", "<color=red>Needs food</color>"), (hover[10], hover[^1]));
        }

        [Fact]
        public void ABaitIsFoundByKeywordWhenNoCandidateNameMatches()
        {
            GameObject misty = ObjectDB.instance.GetItemPrefab("FishingBaitMistlands");
            // After renaming the prefab and rerunning Awake, no candidate name matches exactly, so
            // the bait must be found by keyword. The finally block restores both.
            misty.name = "MistBait";
            ObjectDB.instance.Awake();
            try
            {
                Container bin = World.Filled("RDP_compost_bin", new Vector3(4f, 31f, 14f), ("HareMeat", 1));
                World.StartTicks();
                World.JumpAndTick(300.0);

                Assert.Equal(20, Host.Count(bin, "MistBait"));
            }
            finally
            {
                misty.name = "FishingBaitMistlands";
                ObjectDB.instance.Awake();
            }
        }

        [Fact]
        public void TheYieldOfTheBaitsRecipeIsUsed()
        {
            Container bin = World.Filled("RDP_compost_bin", new Vector3(8f, 31f, 14f), ("DeerMeat", 1));
            World.StartTicks();

            World.JumpAndTick(300.0);

            // Deer meat gives 20, twice the boar meat yield, because the amount from the bait's
            // recipe is used.
            Assert.Equal(20, Host.Count(bin, "FishingBaitForest"));
        }

        [Fact]
        public void AChangedFoodSettingTakesEffectAtOnce()
        {
            Container bin = World.Filled("RDP_compost_bin", new Vector3(12f, 31f, 14f), ("Dandelion", 1));
            World.StartTicks();
            // The food changes after ticks have started, and the bin picks it up on the next jump.
            using var food = World.Set(ProducersPlugin.CE_CompostBin_Consumables[0], "Dandelion");

            World.JumpAndTick(300.0);

            Assert.Equal(10, Host.Count(bin, "FishingBait"));
            Assert.Equal("<color=yellow>Fishing bait</color>: 1x Dandelion", bin.GetHoverText().Split('\n')[1]);
        }

        [Fact]
        public void MaxBaitCapsAllBaitsTogether()
        {
            using var max = World.Set(ProducersPlugin.CE_CompostBin_MaxBait, 30);
            Container bin = World.Filled("RDP_compost_bin", new Vector3(16f, 31f, 14f), ("RawMeat", 1), ("DeerMeat", 5));
            World.StartTicks();

            // One boar meat gives 10 and one deer meat gives 20, which reaches the cap of 30. Four
            // deer meat stay uneaten, though time remains.
            World.JumpAndTick(1500.0);

            Assert.Equal((10, 20, 4), (Host.Count(bin, "FishingBait"), Host.Count(bin, "FishingBaitForest"), Host.Count(bin, "DeerMeat")));
            Assert.EndsWith("(30/30)\n[<color=yellow><b>E</b></color>] Open\n<color=red>Full</color>", bin.GetHoverText());
        }
    }
}

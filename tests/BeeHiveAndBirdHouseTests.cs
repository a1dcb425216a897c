/*
 * Drives bee hives and bird houses in the shared test world. Each test fills a container with
 * consumables or stock, then moves game time on, either frame by frame with EngineLoop.Run or in
 * one leap with World.JumpAndTick after World.StartTicks. It then checks item counts and the hover
 * text. Tests in the World collection run one at a time against the same world, so each test uses
 * its own coordinates and scopes setting changes with using.
 */
using System;
using System.Diagnostics;
using System.IO;
using Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Producers.Tests
{
    [Collection(nameof(World))]
    public sealed class BeeHiveAndBirdHouseTests
    {
        private const string Open = "[<color=yellow><b>E</b></color>] Open";

        [Fact]
        public void BeeHiveTurnsDandelionsIntoHoney()
        {
            Container hive = World.Filled("RDP_beehive", new Vector3(0f, 31f, -10f), ("Dandelion", 2));

            // The expected counts fit a batch time between 500 and 600 game seconds, with one
            // dandelion per honey: two batches here, two and not three in a 1500-second jump, and
            // one in a 600-second jump.
            EngineLoop.Run(1205f);

            Assert.Equal((2, 0), (Host.Count(hive, "Honey"), Host.Count(hive, "Dandelion")));
            Assert.Equal($"Bee Hive\n<color=yellow>Honey</color>: 1x Dandelion\n(2/250)\n{Open}\n<color=red>Needs flowers</color>", hive.GetHoverText());
        }

        [Fact]
        public void BirdHouseTurnsSeedsIntoFeathers()
        {
            Container birdHouse = World.Filled("RDP_birdhouse", new Vector3(4f, 31f, -10f), ("TurnipSeeds", 2));

            // Each seed gives five feathers, so two seeds end as 10 feathers within 605 seconds.
            EngineLoop.Run(605f);

            Assert.Equal((10, 0), (Host.Count(birdHouse, "Feathers"), Host.Count(birdHouse, "TurnipSeeds")));
            Assert.Equal($"Bird House\n<color=yellow>Feathers</color>: 1x Turnip seeds, Carrot seeds, Onion seeds\n(10/250)\n{Open}\n<color=red>Needs seeds</color>", birdHouse.GetHoverText());
        }

        [Fact]
        public void ATimeJumpPaysTheBatchesThatTimeConsumablesAndRoomAllow()
        {
            using var max = World.Set(ProducersPlugin.CE_BeeHive_MaxHoney, 3);
            Container byTime = World.Filled("RDP_beehive", new Vector3(0f, 31f, -14f), ("Dandelion", 10));
            Container byConsumable = World.Filled("RDP_beehive", new Vector3(4f, 31f, -14f), ("Dandelion", 1));
            Container byRoom = World.Filled("RDP_beehive", new Vector3(8f, 31f, -14f), ("Honey", 2), ("Dandelion", 10));
            World.StartTicks();

            // With a cap of 3 honey, each hive is stopped by something different. byTime has
            // flowers and room but time for only two batches. byConsumable runs out after its
            // single dandelion. byRoom already holds 2, so it has room for only one more.
            World.JumpAndTick(1500.0);

            Assert.Equal((2, 8), (Host.Count(byTime, "Honey"), Host.Count(byTime, "Dandelion")));
            Assert.EndsWith("<color=orange>Making honey</color>", byTime.GetHoverText());
            Assert.Equal((1, 0), (Host.Count(byConsumable, "Honey"), Host.Count(byConsumable, "Dandelion")));
            Assert.Equal((3, 9), (Host.Count(byRoom, "Honey"), Host.Count(byRoom, "Dandelion")));
        }

        [Fact]
        public void AFullHiveKeepsItsFlowersWhenTheHoneyStackHasNoRoomForABatch()
        {
            using var perBatch = World.Set(ProducersPlugin.CE_BeeHive_HoneyPerBatch, 2);
            Container hive = World.Filled("RDP_beehive", new Vector3(12f, 31f, -14f), ("Honey", 49), ("Dandelion", 850));
            World.StartTicks();

            // Nothing is consumed. The test expects no room for a two-honey batch, although 51
            // honey would stay under the default cap of 250 seen in the other hover texts.
            World.JumpAndTick(1500.0);

            Assert.Equal((49, 850), (Host.Count(hive, "Honey"), Host.Count(hive, "Dandelion")));
            Assert.EndsWith("<color=red>Full</color>", hive.GetHoverText());
        }

        [Fact]
        public void BlankConsumableListsAtTheFirstStartFallBackToTheirDefaults()
        {
            string folder = Path.Combine(Path.GetTempPath(), "producers-blank-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            // A separate process loads this config file for the first time with both consumable
            // entries blank. The expected contents show that the defaults still produced honey and
            // feathers.
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "caldebex.Producers.cfg"),
                "[02 - BeeHive]\n02.05 - ConsumablePrefab = \n\n[03 - BirdHouse]\n03.05 - ConsumablePrefabs = \n");

            using Process example = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
                { WorkingDirectory = folder, RedirectStandardOutput = true });
            // Reading the redirected output to its end before WaitForExit keeps the child from
            // blocking on a full pipe.
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();

            Assert.Contains("Contents: 4 Dandelion, 6 Honey\n", output);
            Assert.Contains("Contents: 50 Feathers\n", output);
        }

        [Fact]
        public void HoverSaysFullBeforeNoConsumableAndHidesTheStockInAWard()
        {
            using var maxHoney = World.Set(ProducersPlugin.CE_BeeHive_MaxHoney, 1);
            using var maxFeathers = World.Set(ProducersPlugin.CE_BirdHouse_MaxFeathers, 5);
            Container hive = World.Filled("RDP_beehive", new Vector3(0f, 31f, 90f), ("Honey", 1));
            Container birdHouse = World.Filled("RDP_birdhouse", new Vector3(4f, 31f, 90f), ("Feathers", 5));

            // Full wins over the missing consumable: neither container holds a flower or a seed,
            // yet both say Full at their caps.
            Assert.EndsWith("(1/1)\n" + Open + "\n<color=red>Full</color>", hive.GetHoverText());
            Assert.EndsWith("(5/5)\n" + Open + "\n<color=red>Full</color>", birdHouse.GetHoverText());

            Host.Put(hive, "Dandelion", 1);
            GameObject ward = new("guard_stone");
            ward.transform.position = hive.transform.position;
            ward.AddComponent<PrivateArea>();
            // Inside the ward, the no-access line replaces the stock count, the prompt and the
            // status. The bird house 4 units away is covered too.
            Assert.Equal("Bee Hive\n<color=yellow>Honey</color>: 1x Dandelion\nYou have no access", hive.GetHoverText());
            Assert.Equal("Bird House\n<color=yellow>Feathers</color>: 1x Turnip seeds, Carrot seeds, Onion seeds\nYou have no access", birdHouse.GetHoverText());
            Object.Destroy(ward);
        }

        [Fact]
        public void OnlyTheOwnerProduces()
        {
            Container hive = World.Filled("RDP_beehive", new Vector3(0f, 31f, -22f), ("Dandelion", 5));
            // Hands the ZDO to another peer's id, so this instance is no longer its owner.
            hive.GetComponent<ZNetView>().GetZDO().SetOwner(ZNet.GetUID() + 1);
            World.StartTicks();

            World.JumpAndTick(1200.0);

            Assert.Equal(0, Host.Count(hive, "Honey"));
        }

        [Fact]
        public void TimeSpentBlockedIsNotPaidOutLater()
        {
            Container hive = World.Filled("RDP_beehive", new Vector3(0f, 31f, -26f));
            World.StartTicks();
            World.JumpAndTick(1200.0);

            Host.Put(hive, "Dandelion", 5);
            // A second of frames after the flowers arrive gives no honey, so the idle 1200 seconds
            // earned nothing. A full 600 seconds is then needed for one honey.
            EngineLoop.Run(1f);
            Assert.Equal(0, Host.Count(hive, "Honey"));

            World.JumpAndTick(600.0);
            Assert.Equal(1, Host.Count(hive, "Honey"));
        }
    }
}

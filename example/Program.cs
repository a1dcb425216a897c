/*
 * Runs one pass on one thread. It places four producer containers and loads each with input, then
 * advances the engine loop by 3600 seconds. After that it reads each producer's hover text and
 * contents, the Crafting-category pieces on the hammer, and what a fresh copy of the Haldor prefab
 * offers. The placements and fills come before EngineLoop.Run so the producers hold their input
 * while time passes.
 */
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Starts the plugin and the world, places and fills the four producers, lets an hour of game
    /// time pass and prints what they made, the hammer's producer pieces and Haldor's goods.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Host.Boot();

            Container hive = Host.Place("RDP_beehive", new Vector3(2f, 31f, 2f));
            Host.Put(hive, "Dandelion", 10);
            Container birdHouse = Host.Place("RDP_birdhouse", new Vector3(6f, 31f, 2f));
            Host.Put(birdHouse, "TurnipSeeds", 10);
            Container compostBin = Host.Place("RDP_compost_bin", new Vector3(10f, 31f, 2f));
            Host.Put(compostBin, "RawMeat", 3);
            Host.Put(compostBin, "DeerMeat", 2);

            // Host.Place gives a Container, which is tested here as a bool; Unity's Object
            // conversion makes that false for null or a destroyed object. This spot is refused, so
            // the reason is read from the player's last message.
            Console.WriteLine("Fish trap on dry ground: " + (Host.Place("RDP_fishtrap", new Vector3(14f, 31f, 2f)) ? "placed" : "refused: " + Host.Player.m_lastMessage));
            // This is the second attempt, 2 units lower, and it gives the trap that is kept and
            // baited.
            Container trap = Host.Place("RDP_fishtrap", new Vector3(14f, 29f, 2f));
            Host.Put(trap, "FishingBait", 10);

            // The reports below run only after this call returns, so they show each producer after
            // the full 3600 seconds.
            EngineLoop.Run(3600f);

            foreach (Container producer in new[] { hive, birdHouse, compostBin, trap })
            {
                Console.WriteLine();
                Console.WriteLine(producer.GetHoverText());
                Console.WriteLine("Contents: " + Host.Contents(producer));
            }

            Console.WriteLine();
            Console.WriteLine("Hammer, Crafting:");
            // A piece with no crafting station prints "-", and a requirement whose m_recover is
            // false is marked (lost).
            foreach (Piece piece in Host.Hammer().m_availablePieces.Where(p => p.m_category == Piece.PieceCategory.Crafting))
                Console.WriteLine($"  {piece.name} ({Localization.instance.Localize(piece.m_name)}), at {Localization.instance.Localize(piece.m_craftingStation?.m_name ?? "-")}: " +
                                  string.Join(", ", piece.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}" + (r.m_recover ? "" : " (lost)"))));
            // Vanilla builds the stock beehive with the Misc category, so it never shows in the
            // Crafting list above and is checked here by prefab name.
            Console.WriteLine("Stock beehive on the hammer: " + Host.Hammer().m_availablePieces.Any(p => p.name == "piece_beehive"));

            // Instantiate makes a live copy of the prefab from ZNetScene, so its Trader component
            // wakes, which the prefab itself, an asset, does not.
            Trader haldor = Object.Instantiate(ZNetScene.instance.GetPrefab("Haldor"), new Vector3(40f, 31f, 40f), Quaternion.identity).GetComponent<Trader>();
            Console.WriteLine();
            Console.WriteLine("Haldor sells: " + string.Join(", ", haldor.GetAvailableItems().Select(i => $"{i.m_prefab.name} ({i.m_price})")));
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Plays the hosts: BepInEx loading the plugin, the game waking its world, and a player.
    /// </summary>
    public static class Host
    {
        public static BaseUnityPlugin Plugin { get; private set; }
        public static Player Player { get; private set; }

        public static void Boot()
        {
            if (Plugin) return;

            // BepInEx: each BepInPlugin class of a plugin dll is added to the manager object.
            GameObject manager = new("BepInEx_Manager");
            Assembly dll = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Producers.dll"));
            foreach (Type type in dll.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                Plugin = (BaseUnityPlugin)manager.AddComponent(type);

            // The game: its main scene wakes, then the world's terrain and the local player.
            Object.Instantiate(Vanilla.MainScene());
            Terrain(Heightmap.Biome.Meadows, new Vector3(0f, 0f, 0f));
            Terrain(Heightmap.Biome.BlackForest, new Vector3(64f, 0f, 0f));
            Player = new GameObject("Player").AddComponent<Player>();
        }

        private static void Terrain(Heightmap.Biome biome, Vector3 centre)
        {
            GameObject zone = new("Heightmap_" + biome);
            zone.transform.position = centre;
            zone.AddComponent<Heightmap>().m_biome = biome;
        }

        /// <summary>The hammer's piece table, refreshed as when the player opens the build menu.</summary>
        public static PieceTable Hammer()
        {
            PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            table.UpdateAvailable();
            return table;
        }

        /// <summary>The player picks the piece from the hammer, aims its ghost at the point and
        /// places it: the new piece's container, or null when placing is refused.</summary>
        public static Container Place(string prefab, Vector3 point)
        {
            Piece piece = Hammer().m_availablePieces.First(p => p.name == prefab);
            Player.SetupPlacementGhost(piece);
            Player.m_placementGhost.transform.position = point;
            Player.UpdatePlacementGhost(false);
            if (!Player.TryPlacePiece(piece)) return null;
            return Resources.FindObjectsOfTypeAll<Container>().Last(c => c.GetComponent<ZNetView>().IsValid());
        }

        public static bool Put(Container container, string item, int amount) =>
            container.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);

        public static int Count(Container container, string item) =>
            container.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == item).Sum(i => i.m_stack);

        public static string Contents(Container container) => string.Join(", ", container.GetInventory().GetAllItems()
            .Select(i => $"{i.m_stack} {Localization.instance.Localize(i.m_shared.m_name)}" + (i.m_quality > 1 ? $" (quality {i.m_quality})" : "")));
    }
}

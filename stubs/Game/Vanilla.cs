// Stand-in for the game's own content and main scene: not the game's data. The items, fish,
// recipes, pieces, the hammer, Haldor and the words that Producers and its jobs name, made as
// assets, and MainScene, the asset whose instance wakes ZNet, ZoneSystem, ObjectDB, ZNetScene and
// AudioMan as loading the game's main scene does.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using ItemType = ItemDrop.ItemData.ItemType;

public static class Vanilla
{
    private static readonly (string Prefab, string Name, int Stack, ItemType Type)[] ItemTable =
    {
        ("Honey", "Honey", 50, ItemType.Consumable),
        ("Dandelion", "Dandelion", 50, ItemType.Material),
        ("Feathers", "Feathers", 50, ItemType.Material),
        ("TurnipSeeds", "Turnip seeds", 100, ItemType.Material),
        ("CarrotSeeds", "Carrot seeds", 100, ItemType.Material),
        ("OnionSeeds", "Onion seeds", 100, ItemType.Material),
        ("RawMeat", "Boar meat", 20, ItemType.Material),
        ("DeerMeat", "Deer meat", 20, ItemType.Material),
        ("Entrails", "Entrails", 50, ItemType.Material),
        ("WolfMeat", "Wolf meat", 20, ItemType.Material),
        ("LoxMeat", "Lox meat", 20, ItemType.Material),
        ("SerpentMeat", "Serpent meat", 20, ItemType.Material),
        ("HareMeat", "Hare meat", 20, ItemType.Material),
        ("AsksvinMeat", "Asksvin meat", 20, ItemType.Material),
        ("SealBlubber", "Seal blubber", 20, ItemType.Material),
        ("FishingBait", "Fishing bait", 100, ItemType.Material),
        ("FishingBaitForest", "Mossy fishing bait", 100, ItemType.Material),
        ("FishingBaitSwamp", "Sticky fishing bait", 100, ItemType.Material),
        ("FishingBaitCave", "Cold fishing bait", 100, ItemType.Material),
        ("FishingBaitPlains", "Stingy fishing bait", 100, ItemType.Material),
        ("FishingBaitOcean", "Heavy fishing bait", 100, ItemType.Material),
        ("FishingBaitMistlands", "Misty fishing bait", 100, ItemType.Material),
        ("FishingBaitAshlands", "Hot fishing bait", 100, ItemType.Material),
        ("FishingBaitDeepNorth", "Frosty fishing bait", 100, ItemType.Material),
        ("Fish1", "Perch", 1, ItemType.Fish),
        ("Fish2", "Pike", 1, ItemType.Fish),
        ("Fish3", "Tuna", 1, ItemType.Fish),
        ("Fish4_cave", "Tetra", 1, ItemType.Fish),
        ("Fish5", "Troll fish", 1, ItemType.Fish),
        ("Fish6", "Giant herring", 1, ItemType.Fish),
        ("Fish7", "Grouper", 1, ItemType.Fish),
        ("Fish8", "Coral cod", 1, ItemType.Fish),
        ("Fish9", "Anglerfish", 1, ItemType.Fish),
        ("Fish10", "Northern salmon", 1, ItemType.Fish),
        ("Fish11", "Magmafish", 1, ItemType.Fish),
        ("Fish12", "Pufferfish", 1, ItemType.Fish),
        ("QueenBee", "Queen bee", 10, ItemType.Material),
        ("Wood", "Wood", 50, ItemType.Material),
        ("BronzeNails", "Bronze nails", 100, ItemType.Material),
        ("RoundLog", "Core wood", 50, ItemType.Material),
        ("Resin", "Resin", 50, ItemType.Material),
        ("BarrelRings", "Barrel hoops", 50, ItemType.Material),
        ("HelmetYule", "Yule hat", 1, ItemType.Helmet),
        ("FishingRod", "Fishing rod", 1, ItemType.Tool),
        ("Hammer", "Hammer", 1, ItemType.Tool),
    };

    private static readonly (string Fish, string Bait)[] FishBaits =
    {
        ("Fish1", "FishingBait"), ("Fish2", "FishingBaitForest"), ("Fish3", "FishingBaitOcean"),
        ("Fish4_cave", "FishingBaitCave"), ("Fish5", "FishingBaitSwamp"), ("Fish6", "FishingBaitOcean"),
        ("Fish7", "FishingBaitPlains"), ("Fish8", "FishingBaitPlains"), ("Fish9", "FishingBaitMistlands"),
        ("Fish10", "FishingBaitDeepNorth"), ("Fish11", "FishingBaitAshlands"), ("Fish12", "FishingBaitMistlands"),
    };

    private static readonly (string Prefab, string Name, Piece.PieceCategory Category)[] PieceTable =
    {
        ("piece_workbench", "Workbench", Piece.PieceCategory.Crafting),
        ("piece_beehive", "Beehive", Piece.PieceCategory.Misc),
    };

    private static GameObject _mainScene;

    /// <summary>The game's words: "Language,English", then "key,text" lines.</summary>
    public static string Translations { get; } = string.Join("\n",
        new[] { "Language,English", "KEY_Use,E", "piece_container,Chest", "piece_container_open,Open", "piece_noaccess,You have no access" }
            .Concat(ItemTable.Select(i => $"item_{i.Prefab.ToLowerInvariant()},{i.Name}"))
            .Concat(PieceTable.Select(p => $"{p.Prefab},{p.Name}")));

    public static GameObject MainScene()
    {
        if (_mainScene) return _mainScene;

        Dictionary<string, GameObject> items = ItemTable.ToDictionary(i => i.Prefab, i => Item(i.Prefab, i.Stack, i.Type));
        foreach (var (fish, bait) in FishBaits)
        {
            items[fish].GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality = 5;
            items[fish].AddComponent<Fish>().m_baits.Add(new Fish.BaitSetting { m_bait = items[bait].GetComponent<ItemDrop>() });
        }

        GameObject[] pieces = PieceTable.Select(p => PieceAsset(p.Prefab, p.Category)).ToArray();
        pieces[0].AddComponent<CraftingStation>().m_name = "$piece_workbench";
        PieceTable hammerTable = new GameObject("_HammerPieceTable", true).AddComponent<PieceTable>();
        hammerTable.m_pieces.AddRange(pieces);
        items["Hammer"].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammerTable;

        GameObject haldor = new("Haldor", true);
        // Haldor carries only these four goods here, while the game's trader offers many more.
        haldor.AddComponent<Trader>().m_items.AddRange(new[]
        {
            Trade(items["FishingRod"], 350), Trade(items["FishingBait"], 10),
            Trade(items["HelmetYule"], 100), Trade(items["BarrelRings"], 50, "defeated_bonemass"),
        });

        _mainScene = new GameObject("_GameMain", true);
        _mainScene.AddComponent<ZNet>();
        _mainScene.AddComponent<ZoneSystem>();
        ObjectDB objectDB = _mainScene.AddComponent<ObjectDB>();
        objectDB.m_items.AddRange(items.Values);
        objectDB.m_recipes.AddRange(FishBaits.Select(f => f.Bait).Distinct().Where(b => b != "FishingBait").Select(bait => new Recipe
        {
            m_item = items[bait].GetComponent<ItemDrop>(),
            m_amount = 20,
            m_resources = new[] { new Piece.Requirement { m_resItem = items["FishingBait"].GetComponent<ItemDrop>(), m_amount = 20 } },
        }));
        _mainScene.AddComponent<ZNetScene>().m_prefabs.AddRange(items.Values.Concat(pieces).Append(haldor));
        _mainScene.AddComponent<AudioMan>().m_masterMixer = new AudioMixer("MasterMix", "Master", "Music", "SFX", "GUI");
        return _mainScene;
    }

    private static GameObject Item(string prefab, int stack, ItemType type)
    {
        // Each item gets only a name key, a stack size and a type, and ObjectDB holds only the
        // items of the table above; the game's items also carry weight, value, icons and more, and
        // its ObjectDB holds every item.
        GameObject go = new(prefab, true);
        ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + prefab.ToLowerInvariant();
        shared.m_maxStackSize = stack;
        shared.m_itemType = type;
        return go;
    }

    private static GameObject PieceAsset(string prefab, Piece.PieceCategory category)
    {
        GameObject go = new(prefab, true);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$" + prefab;
        piece.m_category = category;
        return go;
    }

    private static Trader.TradeItem Trade(GameObject item, int price, string key = "") =>
        new() { m_prefab = item.GetComponent<ItemDrop>(), m_price = price, m_requiredGlobalKey = key };
}

// Stand-in for the game's world (ZoneSystem, Heightmap, Trader, AudioMan) and its Localization:
// not the game. The host lays out the terrain, each Heightmap a square of one biome; the water
// level and the global keys live in ZoneSystem; Localization replaces $tokens with its words.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Audio;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    private HashSet<string> m_globalKeys = new();

    private void Awake()
    {
        instance = this;
        m_globalKeys = new HashSet<string>();
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
}

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }

    private static readonly List<Heightmap> s_heightmaps = new();
    public Biome m_biome;

    /// <summary>The side of the square, centred on this object, that this heightmap covers.</summary>
    public float m_width = 64f;

    private void Awake() => s_heightmaps.Add(this);

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap map = s_heightmaps.LastOrDefault(h => h
            && System.Math.Abs(point.x - h.transform.position.x) <= h.m_width / 2f
            && System.Math.Abs(point.z - h.transform.position.z) <= h.m_width / 2f);
        return map ? map.m_biome : Biome.None;
    }
}

public class Trader : MonoBehaviour
{
    public List<TradeItem> m_items = new();

    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_price = 1;
        public string m_requiredGlobalKey = "";
    }

    /// <summary>The goods on offer: those whose global key is empty or set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems() =>
        m_items.Where(i => string.IsNullOrEmpty(i.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(i.m_requiredGlobalKey)).ToList();
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;

    private void Awake() => instance = this;
}

public class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new();

    public static Localization instance => m_instance ??= Create();

    private static Localization Create()
    {
        Localization localization = new();
        localization.SetupLanguage("English");
        return localization;
    }

    /// <summary>Loads the game's words in English, then in the language where it has them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        LoadCSV(Vanilla.Translations, "English");
        return language == "English" || LoadCSV(Vanilla.Translations, language);
    }

    /// <summary>Reads a table whose first line is "Language,&lt;language&gt;,..." and whose
    /// other lines are "key,&lt;text&gt;,..."; false when it has no column for the language.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool LoadCSV(string csv, string language)
    {
        string[][] rows = csv.Split('\n').Select(line => line.TrimEnd('\r').Split(',')).ToArray();
        int column = System.Array.IndexOf(rows[0], language);
        if (column <= 0) return false;
        foreach (string[] row in rows.Skip(1))
            if (row.Length > column && row[column].Length > 0) AddWord(row[0], row[column]);
        return true;
    }

    public void AddWord(string key, string text) => m_translations[key] = text;

    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : "[" + m.Groups[1].Value + "]");
}

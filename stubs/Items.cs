// Stand-in for the game's item, recipe, station, prefab-register and localization classes.
// Plain behaviour only: enough for the plugin's code to run and for its results to be seen.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    // A hash that is the same on every run and machine (FNV-1a).
    public static int GetStableHashCode(this string text)
    {
        // This stub's hash is not the game's own stable hash. Values it gives will not match the
        // hashes the game stores or sends for the same name.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public class Skills
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7,
        Bows = 8, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Fishing = 104,
        Cooking = 105, Crafting = 107, All = 999
    }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;
    /// <summary>
    /// Here the factor is added straight to the level. The game instead builds up an accumulator
    /// scaled by a learn rate and raises the level in whole steps.
    /// </summary>
    public void RaiseSkill(SkillType skill, float factor) => m_levels[skill] = GetSkillLevel(skill) + factor;
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    // A live copy gets its own item data; the shared data stays shared with the prefab.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        s_instances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() => s_instances.Remove(this);

    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Misc = 16,
            Tool = 19, Fish = 21, TwoHandedWeapon = 14, Torch = 15
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public bool IsEquipable() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or
            ItemType.Bow or ItemType.Shield or ItemType.Tool or ItemType.Torch;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            return icons == null || icons.Length == 0 ? null : icons[Math.Clamp(m_variant, 0, icons.Length - 1)];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);

        // The text under an item's name: its description and weight, localized.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1)
        {
            // This stub ignores qualityLevel, crafting and worldLevel. The game's tooltip also
            // lists stats such as quality, durability and damage.
            var text = new StringBuilder(item.m_shared.m_description);
            text.Append("\n$item_weight: ").Append(item.GetWeight(stackOverride).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
            return Localization.instance?.Localize(text.ToString()) ?? text.ToString();
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public float m_weight = 1f;
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
        }
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public int m_listSortWeight = 100;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public int m_useAnimation;
}

public class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();

    // What an item put on the station cooks into, or null when the station does not take it.
    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
            if (conversion.m_from != null && conversion.m_from.gameObject.name == itemName) return conversion;
        return null;
    }

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }
}

public class ObjectDB : MonoBehaviour
{
    private static ObjectDB m_instance;
    public static ObjectDB instance => m_instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    private Dictionary<ItemDrop.ItemData.SharedData, GameObject> m_itemByData = new Dictionary<ItemDrop.ItemData.SharedData, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_instance = this;
        UpdateRegisters();
    }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        m_itemByData.Clear();
        foreach (GameObject item in m_items)
        {
            if (item == null) continue;
            m_itemByHash[item.name.GetStableHashCode()] = item;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop?.m_itemData?.m_shared != null) m_itemByData[drop.m_itemData.m_shared] = item;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
}

public class ZNetView : MonoBehaviour { }
public class TimedDestruction : MonoBehaviour { }

public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;
}

public class LRUCache<T>
{
    /// <summary>
    /// This stub keeps no capacity, so entries stay until EvictAll. A least-recently-used cache
    /// drops its oldest entries once it is full.
    /// </summary>
    private readonly Dictionary<string, T> m_entries = new Dictionary<string, T>();

    public bool TryGetValue(string key, out T value) => m_entries.TryGetValue(key, out value);
    public void Put(string key, T value) => m_entries[key] = value;
    public void EvictAll() => m_entries.Clear();
}

// Words are the host's; $tokens without a word stay as they are.
public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance;
    private static readonly Regex token = new Regex(@"\$[A-Za-z0-9_]+");
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private LRUCache<string> m_cache = new LRUCache<string>();
    private string m_language = "";

    public static void Initialize() { if (m_instance == null) m_instance = new Localization(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        m_language = language;
        m_cache.EvictAll();
    }

    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        if (m_cache.TryGetValue(text, out string cached)) return cached;
        string result = token.Replace(text, match =>
            m_translations.TryGetValue(match.Value.Substring(1), out string word) ? word : match.Value);
        m_cache.Put(text, result);
        return result;
    }
}

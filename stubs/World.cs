// Stand-in for the game's world content: the starting items, recipes, pieces, effects and words
// that the example and the tests play with. Build it after the plugin is loaded, as the game does.
using System.Collections.Generic;
using UnityEngine;

public sealed class World
{
    public static readonly string[] Fish =
        { "Fish1", "Fish2", "Fish3", "Fish4_cave", "Fish5", "Fish6", "Fish7", "Fish8", "Fish9", "Fish10", "Fish11", "Fish12" };
    private static readonly string[] FishNames =
        { "Perch", "Pike", "Tuna", "Tetra", "Trollfish", "Giant herring", "Grouper", "Coral cod", "Anglerfish",
          "Northern salmon", "Magmafish", "Pufferfish" };

    public ObjectDB ObjectDB;
    public ZNetScene Scene;
    public InventoryGui Gui;
    public MessageHud Hud;
    public Recipe RawFishRecipe;
    private readonly GameObject prefabs = new GameObject("Prefabs");
    private readonly List<GameObject> items = new List<GameObject>();
    private readonly List<GameObject> pieces = new List<GameObject>();

    public static World Create()
    {
        var world = new World();
        world.Build();
        return world;
    }

    private void Build()
    {
        prefabs.SetActive(false);
        Localization.Initialize();
        var words = new Dictionary<string, string>
        {
            ["item_fish_raw"] = "Raw fish", ["item_fish_cooked"] = "Cooked fish", ["item_knife_flint"] = "Flint knife",
            ["item_weight"] = "Weight", ["msg_newrecipe"] = "New recipe", ["piece_preptable"] = "Food preparation table",
            ["piece_workbench"] = "Workbench",
            ["inventory_onlyoneingredient"] = "Requires only one of the ingredients"
        };
        for (int i = 0; i < FishNames.Length; i++) words["animal_fish" + (i + 1)] = FishNames[i];
        foreach (KeyValuePair<string, string> word in words) Localization.instance.AddWord(word.Key, word.Value);
        Localization.instance.SetupLanguage("English");

        ItemDrop raw = Item("FishRaw", "$item_fish_raw", ItemDrop.ItemData.ItemType.Material, 0.5f);
        ItemDrop cooked = Item("FishCooked", "$item_fish_cooked", ItemDrop.ItemData.ItemType.Consumable, 0.5f);
        ItemDrop knife = Item("KnifeFlint", "$item_knife_flint", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0.3f);
        knife.m_itemData.m_shared.m_skillType = Skills.SkillType.Knives;
        var fish = new List<Piece.Requirement>();
        for (int i = 0; i < Fish.Length; i++)
            fish.Add(new Piece.Requirement { m_resItem = Item(Fish[i], "$animal_fish" + (i + 1), ItemDrop.ItemData.ItemType.Fish, 1f + i) });

        CraftingStation table = Piece<CraftingStation>("piece_preptable");
        table.m_name = "$piece_preptable";
        table.m_useAnimation = 2;
        CraftingStation bench = Piece<CraftingStation>("piece_workbench");
        bench.m_name = "$piece_workbench";
        bench.m_useAnimation = 1;
        CookingStation cooking = Piece<CookingStation>("piece_cookingstation");
        cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw, m_to = cooked, m_cookTime = 25f });
        Piece<TimedDestruction>("vfx_BloodHit").gameObject.AddComponent<ZNetView>();
        Piece<ZSFX>("sfx_blob_hit").gameObject.AddComponent<ZNetView>();

        RawFishRecipe = ScriptableObject.CreateInstance<Recipe>();
        RawFishRecipe.name = "Recipe_FishRaw";
        RawFishRecipe.m_item = raw;
        RawFishRecipe.m_craftingStation = table;
        RawFishRecipe.m_requireOnlyOneIngredient = true;
        RawFishRecipe.m_resources = fish.ToArray();

        var main = new GameObject("_GameMain");
        main.SetActive(false);
        ObjectDB = main.AddComponent<ObjectDB>();
        ObjectDB.m_items.AddRange(items);
        ObjectDB.m_recipes.Add(RawFishRecipe);
        Scene = main.AddComponent<ZNetScene>();
        Scene.m_prefabs.AddRange(items);
        Scene.m_prefabs.AddRange(pieces);
        Gui = main.AddComponent<InventoryGui>();
        Hud = main.AddComponent<MessageHud>();
        main.SetActive(true);
    }

    private ItemDrop Item(string prefab, string name, ItemDrop.ItemData.ItemType type, float weight)
    {
        var item = new GameObject(prefab);
        item.transform.SetParent(prefabs.transform, false);
        ItemDrop drop = item.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = item;
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = name;
        shared.m_description = name + "_description";
        shared.m_itemType = type;
        shared.m_weight = weight;
        shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 100f) };
        items.Add(item);
        return drop;
    }

    private T Piece<T>(string prefab) where T : Component
    {
        var piece = new GameObject(prefab);
        piece.transform.SetParent(prefabs.transform, false);
        pieces.Add(piece);
        return piece.AddComponent<T>();
    }

    public GameObject Prefab(string name) => Scene.GetPrefab(name);

    // Places a copy of a piece in the world, as building it would.
    public T Place<T>(string prefab) where T : Component => Object.Instantiate(Prefab(prefab)).GetComponent<T>();

    // A player with a controller that has the crafting animation parameters and two hands.
    public Player SpawnPlayer(bool local = true)
    {
        var body = new GameObject("Player");
        body.SetActive(false);
        var hands = body.AddComponent<VisEquipment>();
        hands.m_leftHand = Hand(body, "LeftHand", -0.3f);
        hands.m_rightHand = Hand(body, "RightHand", 0.3f);
        var animation = body.AddComponent<ZSyncAnimation>();
        animation.m_parameters["crafting"] = AnimatorControllerParameterType.Bool;
        animation.m_parameters["crafting_station"] = AnimatorControllerParameterType.Int;
        Player player = body.AddComponent<Player>();
        body.SetActive(true);
        if (local) player.SetLocalPlayer();
        return player;
    }

    private static Transform Hand(GameObject body, string name, float x)
    {
        var hand = new GameObject(name);
        hand.transform.SetParent(body.transform, false);
        hand.transform.localPosition = new Vector3(x, 1.2f, 0.3f);
        return hand.transform;
    }

    public void Give(Player player, string prefab, int amount = 1) => player.GetInventory().AddItem(Prefab(prefab), amount);

    // Selects a recipe in the open crafting panel and presses craft.
    public bool Craft(Recipe recipe)
    {
        IReadOnlyList<InventoryGui.RecipeDataPair> offered = Gui.GetAvailableRecipes();
        for (int i = 0; i < offered.Count; i++)
        {
            if (offered[i].Recipe != recipe) continue;
            Gui.SetRecipe(i, false);
            Gui.OnCraftPressed();
            return Gui.IsCrafting();
        }
        return false;
    }

    public static void Frames(int count, float deltaTime = 0.1f)
    {
        for (int i = 0; i < count; i++) EngineLoop.Frame(deltaTime);
    }
}

// Stand-in for the game's inventory window (crafting panel and craft loop), item grid, tooltip and
// message HUD. Nothing is drawn: each keeps the state and text it would show.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public float m_craftDuration = 2f;
    public string m_recipeHint = "";
    private InventoryGrid m_containerGrid;
    private List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private RecipeDataPair m_selectedRecipe;
    private Recipe m_craftRecipe;
    private float m_craftTimer = -1f;
    private bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public bool IsCrafting() => m_craftTimer >= 0f;
    public IReadOnlyList<RecipeDataPair> GetAvailableRecipes() => m_availableRecipes;

    public void Show()
    {
        m_visible = true;
        UpdateCraftingPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() => m_visible = false;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (m_visible && player != null) UpdateRecipe(player, Time.deltaTime);
    }

    // Rebuilds the recipe list when it changed, keeping the selection while it is still offered.
    private void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        var recipes = new List<Recipe>();
        player.GetAvailableRecipes(ref recipes);
        bool same = recipes.Count == m_availableRecipes.Count;
        for (int i = 0; same && i < recipes.Count; i++) same = recipes[i] == m_availableRecipes[i].Recipe;
        if (same) return;
        Recipe selected = m_selectedRecipe?.Recipe;
        m_availableRecipes.Clear();
        foreach (Recipe recipe in recipes) m_availableRecipes.Add(new RecipeDataPair(recipe));
        m_selectedRecipe = m_availableRecipes.Find(pair => pair.Recipe == selected) ?? (m_availableRecipes.Count > 0 ? m_availableRecipes[0] : null);
    }

    public void SetRecipe(int index, bool center) => m_selectedRecipe = m_availableRecipes[index];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        Recipe recipe = m_selectedRecipe?.Recipe;
        if (player == null || recipe == null || !player.HaveRequirements(recipe)) return;
        m_craftRecipe = recipe;
        m_craftTimer = 0f;
    }

    // Shows the selected recipe's hint and advances a running craft, crafting when it is due.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
        Recipe selected = m_selectedRecipe?.Recipe;
        m_recipeHint = selected != null && selected.m_requireOnlyOneIngredient
            ? Localization.instance?.Localize("$inventory_onlyoneingredient") : "";
        if (m_craftTimer < 0f) return;
        if (m_craftRecipe == null || !player.HaveRequirements(m_craftRecipe))
        {
            m_craftTimer = -1f;
            return;
        }
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        DoCrafting(player);
        m_craftTimer = -1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        player.ConsumeResources(m_craftRecipe);
        player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject, m_craftRecipe.m_amount);
        player.RaiseSkill(Skills.SkillType.Crafting);
        player.RaiseSkill(Skills.SkillType.Cooking);
    }

    public class RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe) => Recipe = recipe;
        public Recipe Recipe { get; }
    }
}

public class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip) =>
        tooltip.Set(item.m_shared.m_name, ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, 0f));
}

public class UITooltip : MonoBehaviour
{
    private static UITooltip m_current;
    public string m_topic = "";
    public string m_text = "";
    public string m_shown = "";

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
        m_current = this;
        UpdateTextElements();
    }

    public void UpdateTextElements() => m_shown = Localization.instance?.Localize(m_topic) + "\n" + m_text;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    private static MessageHud m_instance;
    public static MessageHud instance => m_instance;
    public readonly List<string> m_messages = new List<string>();
    public readonly List<(Sprite icon, string topic, string description)> m_unlockQueue = new List<(Sprite, string, string)>();

    private void Awake() => m_instance = this;
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    /// <summary>
    /// Only the text is recorded here, and the type, amount and icon are dropped. The game displays
    /// the message where its type places it, with the icon and amount.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => m_messages.Add(text);
    public void QueueUnlockMsg(Sprite icon, string topic, string description) => m_unlockQueue.Add((icon, topic, description));
}

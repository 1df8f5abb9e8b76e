// Stand-in for the game's player, inventory, equipment and animation-sync classes.
// Plain behaviour only: known items, an inventory that reports its changes, skills, the current
// crafting station, the recipes a player may craft, movement from the controls, and animator values.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    public Action m_onChanged;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private float m_totalWeight;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    // Stacks onto an item of the same name, else adds a new one made from the prefab.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
        ItemDrop.ItemData stack = m_inventory.Find(existing => existing.m_shared.m_name == item.m_shared.m_name);
        if (stack != null) stack.m_stack += amount;
        else
        {
            stack = item.Clone();
            stack.m_stack = amount;
            stack.m_dropPrefab = prefab;
            m_inventory.Add(stack);
        }
        Changed();
        // Always true in this stub, which has no slot grid and no stack cap. The game's inventory
        // has limited slots and capped stacks, so adding can fail there.
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name) continue;
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.RemoveAt(i);
        }
        Changed();
    }

    private void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) m_totalWeight += item.GetWeight();
    }

    private void Changed()
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
}

// Animator values by parameter hash; the parameters the controller has are the host's to set.
public class ZSyncAnimation : MonoBehaviour
{
    public Dictionary<string, AnimatorControllerParameterType> m_parameters = new Dictionary<string, AnimatorControllerParameterType>();
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public static int GetHash(string name) => Animator.StringToHash(name);

    public bool HasParameter(string name, AnimatorControllerParameterType type) =>
        m_parameters.TryGetValue(name, out AnimatorControllerParameterType actual) && actual == type;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBool(string name, bool value) => m_bools[GetHash(name)] = value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBool(int hash, bool value) => m_bools[hash] = value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInt(string name, int value) => m_ints[GetHash(name)] = value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInt(int hash, int value) => m_ints[hash] = value;

    public bool GetBool(string name) => m_bools.TryGetValue(GetHash(name), out bool value) && value;
    public int GetInt(string name) => m_ints.TryGetValue(GetHash(name), out int value) ? value : 0;
}

public class Character : MonoBehaviour
{
    /// <summary>
    /// In this stub the centre is always one unit above the transform position. The game takes the
    /// centre of the character's collider bounds instead.
    /// </summary>
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();
    protected VisEquipment m_visEquipment;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;

    /// <summary>
    /// Here every equipable item goes to the right hand, and nothing else is unequipped. The game
    /// places items by their type, such as shields in the left hand and armour in its own slots.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable() || !m_inventory.GetAllItems().Contains(item)) return false;
        m_rightItem = item;
        return true;
    }

    // Puts away what the hands hold; false when they hold nothing.
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem == null && (onlyRightHand || m_leftItem == null)) return false;
        m_rightItem = null;
        if (!onlyRightHand) m_leftItem = null;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_speed = 4f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly Skills m_skills = new Skills();
    private CraftingStation m_currentStation;
    private ZSyncAnimation m_zanim;
    private Vector3 m_moveDir;

    private void Awake()
    {
        m_inventory.m_onChanged += OnInventoryChanged;
        m_zanim = GetComponent<ZSyncAnimation>();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public void SetLocalPlayer() => m_localPlayer = this;
    public Skills GetSkills() => m_skills;
    public ZSyncAnimation GetZAnim() => m_zanim;
    /// <summary>
    /// Always false in this stub. In the game it reports whether a minor-action animation is
    /// playing.
    /// </summary>
    public bool InMinorAction() => false;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);

    // Moves by the controls; the crafting pose is on only while crafting at a station.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (this != m_localPlayer) return;
        transform.position += m_moveDir * (m_speed * Time.deltaTime);
        InventoryGui gui = InventoryGui.instance;
        m_zanim?.SetBool("crafting", m_currentStation != null && InventoryGui.IsVisible() && gui.IsCrafting());
    }

    /// <summary>
    /// Only the move direction and the jump flag are used here. The game's player also attacks,
    /// blocks, crouches, runs and dodges from these flags.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_moveDir = movedir;
        if (jump) OnJump();
    }

    /// <summary>
    /// Here a jump is an instant half-unit lift, with no physics, ground check or stamina cost as
    /// in the game's jump.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnJump() => transform.position += Vector3.up * 0.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);

    // Picking an item up makes it known; an item that left the inventory leaves the hands.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (!IsKnownMaterial(item.m_shared.m_name)) AddKnownItem(item);
        if (m_rightItem != null && !m_inventory.GetAllItems().Contains(m_rightItem)) m_rightItem = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer) MessageHud.instance?.ShowMessage(type, msg, amount, icon);
    }

    // A recipe is offered when it is enabled, its station (if any) is the current one, and one of
    // its ingredients is known.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (!recipe.m_enabled || recipe.m_item == null) continue;
            // The station level in m_minStationLevel is not checked here, though the game requires
            // the current station to reach it.
            if (recipe.m_craftingStation != null && m_currentStation?.m_name != recipe.m_craftingStation.m_name) continue;
            foreach (Piece.Requirement requirement in recipe.m_resources)
                if (IsKnownMaterial(requirement.m_resItem.m_itemData.m_shared.m_name)) { available.Add(recipe); break; }
        }
    }

    public bool HaveRequirements(Recipe recipe) => FindRequirements(recipe) != null;

    // The requirements a craft takes: any one that is in the inventory when one is enough, else all.
    private List<Piece.Requirement> FindRequirements(Recipe recipe)
    {
        var found = new List<Piece.Requirement>();
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            bool have = m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) >= requirement.m_amount;
            if (have && recipe.m_requireOnlyOneIngredient) return new List<Piece.Requirement> { requirement };
            if (!have && !recipe.m_requireOnlyOneIngredient) return null;
            found.Add(requirement);
        }
        return recipe.m_requireOnlyOneIngredient ? null : found;
    }

    public void ConsumeResources(Recipe recipe)
    {
        foreach (Piece.Requirement requirement in FindRequirements(recipe))
            m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
    }

    public void Save(ZPackage package)
    {
        package.Write(m_knownMaterial.Count);
        foreach (string name in m_knownMaterial) package.Write(name);
        package.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData) { package.Write(pair.Key); package.Write(pair.Value); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage package)
    {
        m_knownMaterial = new HashSet<string>();
        for (int count = package.ReadInt(); count > 0; count--) m_knownMaterial.Add(package.ReadString());
        m_customData = new Dictionary<string, string>();
        for (int count = package.ReadInt(); count > 0; count--) m_customData[package.ReadString()] = package.ReadString();
    }
}

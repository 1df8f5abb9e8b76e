/*
 * Decides whether filleting is offered and adds it to a player's recipe list. SourceRecipe finds
 * the database recipe that makes FishRaw from a fish, and GetHandRecipe clones it into a copy that
 * needs no station. The tool, discovery and setting checks feed the Postfix on
 * GetAvailableRecipes. Away from any station, that Postfix adds the hand recipe and unique
 * fillets; at the raw-fish station, it swaps the raw-fish recipe for unique fillets. Inventory
 * changes notify other parts and mark the crafting panel for a redraw.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FishGrazingAsImGoing
{
    /// <summary>
    /// The rules of filleting: which recipe is the game's raw-fish recipe, its copy for filleting
    /// by hand, which items are tools, and who may fillet.
    /// </summary>
    internal static class Filleting
    {
        /// <summary>
        /// The cached lookup is reused only while the same ObjectDB instance is current and still
        /// lists the recipe.
        /// </summary>
        private static ObjectDB sourceDatabase;
        private static Recipe source, hand;

        /// <summary>
        /// The game's recipe that makes Raw Fish from a fish, found once per item database.
        /// </summary>
        internal static Recipe SourceRecipe
        {
            get
            {
                ObjectDB database = ObjectDB.instance;
                if (database == null) return null;
                // When no recipe matched last time, source is null, so every access searches again
                // until one appears.
                if (database == sourceDatabase && source != null && database.m_recipes.Contains(source)) return source;
                sourceDatabase = database;
                // A recipe qualifies only if at least one requirement is a Fish item; a null
                // resource array counts as none.
                source = database.m_recipes.Find(recipe => recipe != null &&
                    recipe.m_item != null && recipe.m_item.gameObject.name == "FishRaw" &&
                    Array.Exists(recipe.m_resources ?? new Piece.Requirement[0], requirement =>
                        requirement?.m_resItem?.m_itemData?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Fish));
                return source;
            }
        }

        internal static CraftingStation SourceStation => SourceRecipe?.m_craftingStation;

        /// <summary>
        /// A copy of the raw-fish recipe that needs no station, kept in step with the original.
        /// </summary>
        internal static Recipe GetHandRecipe()
        {
            Recipe original = SourceRecipe;
            if (original == null) return null;
            if (hand == null)
            {
                // The clone is made once, and HideAndDontSave keeps it out of saved scenes.
                hand = UnityEngine.Object.Instantiate(original);
                hand.name = "FieldFilleting_HandFilleting";
                hand.hideFlags = HideFlags.HideAndDontSave;
            }
            // These fields are copied on every call so the copy follows the original; m_resources
            // is the same array, not a copy.
            hand.m_item = original.m_item;
            hand.m_amount = original.m_amount;
            hand.m_enabled = original.m_enabled;
            hand.m_resources = original.m_resources;
            hand.m_requireOnlyOneIngredient = original.m_requireOnlyOneIngredient;
            // Clearing the stations lets the copy be crafted with no station nearby.
            hand.m_craftingStation = null;
            hand.m_repairStation = null;
            hand.m_minStationLevel = 1;
            return hand;
        }

        internal static bool IsHandRecipe(Recipe recipe) =>
            recipe != null && (ReferenceEquals(recipe, hand) || UniqueFilletRecipes.IsHandRecipe(recipe));

        internal static bool IsRawFishRecipe(Recipe recipe) =>
            recipe != null && (ReferenceEquals(recipe, hand) || recipe == SourceRecipe);

        /// <summary>
        /// Unique fillets replace Raw Fish only while the raw-fish recipe takes any one fish.
        /// </summary>
        internal static bool RawFishCraftingDisabled =>
            ModSettings.UniqueFillets?.Value == true && SourceRecipe?.m_requireOnlyOneIngredient == true;

        /// <summary>
        /// An item is a potential tool when it is equipable and its skill type's name parses as a
        /// ToolCategories value; IsEligibleTool also needs it to match the configured categories.
        /// </summary>
        internal static bool IsPotentialTool(ItemDrop.ItemData item) =>
            item?.m_shared != null && item.IsEquipable() && ToolCategories.TryParse(item.m_shared.m_skillType.ToString(), out _);

        internal static bool IsEligibleTool(ItemDrop.ItemData item) =>
            IsPotentialTool(item) && ToolCategories.Matches(item.m_shared.m_skillType);

        internal static bool HasFilletingTool(Player player)
        {
            Inventory inventory = player?.GetInventory();
            return inventory != null && inventory.GetAllItems().Exists(IsEligibleTool);
        }

        /// <summary>
        /// A recipe counts as discovered once any one of its fish ingredients is a known material
        /// to the player.
        /// </summary>
        internal static bool RecipeDiscovered(Player player, Recipe recipe)
        {
            if (player == null || recipe?.m_resources == null) return false;
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                ItemDrop.ItemData.SharedData fish = requirement?.m_resItem?.m_itemData?.m_shared;
                if (fish?.m_itemType == ItemDrop.ItemData.ItemType.Fish && player.IsKnownMaterial(fish.m_name)) return true;
            }
            return false;
        }

        /// <summary>
        /// Unique-fillet hand recipes need UniqueFillets on, while the plain copy needs raw-fish
        /// crafting not to be disabled.
        /// </summary>
        internal static bool CanUse(Player player, Recipe recipe) =>
            SettingsNetwork.CanFillet && HasFilletingTool(player) &&
            (UniqueFilletRecipes.IsHandRecipe(recipe) ? ModSettings.UniqueFillets.Value : !RawFishCraftingDisabled);
    }

    /// <summary>
    /// Offers filleting: by hand away from any station, and unique fillets at the raw-fish station.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
    internal static class FilletRecipeListPatch
    {
        private static void Postfix(Player __instance, ref List<Recipe> __0)
        {
            Recipe source = Filleting.SourceRecipe;
            if (source == null || __0 == null) return;
            CraftingStation station = __instance.GetCurrentCraftingStation();
            // A null station means the player is away from all stations, where only hand filleting
            // applies.
            if (station == null)
            {
                if (!SettingsNetwork.CanFillet || !Filleting.HasFilletingTool(__instance)) return;
                Recipe hand = Filleting.GetHandRecipe();
                // The plain hand recipe is offered only while raw fish can still be made, the
                // original is enabled, and a fish has been discovered.
                if (!Filleting.RawFishCraftingDisabled && hand.m_enabled && Filleting.RecipeDiscovered(__instance, hand)) __0.Add(hand);
                if (ModSettings.UniqueFillets.Value) UniqueFilletRecipes.Add(__instance, source, __0);
            }
            else if (Filleting.RawFishCraftingDisabled && station.m_name == Filleting.SourceStation?.m_name)
            {
                // At a station whose name matches the raw-fish station, the raw-fish recipe is
                // replaced by the unique fillet recipes.
                __0.Remove(source);
                UniqueFilletRecipes.Add(__instance, source, __0, true);
            }
        }
    }

    /// <summary>
    /// Reports a player's inventory changes to the parts that follow them.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnInventoryChanged")]
    internal static class FilletInventoryPatch
    {
        private static void Postfix(Player __instance)
        {
            FilletDiscovery.InventoryChanged(__instance);
            MovementGuard.InventoryChanged(__instance);
            // Setting RefreshPending makes the plugin's next Update redraw the crafting panel for
            // the new inventory.
            Plugin.RefreshPending = true;
        }
    }
}

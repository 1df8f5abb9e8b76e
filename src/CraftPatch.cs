using System;
using HarmonyLib;
using UnityEngine;

namespace FishGrazingAsImGoing
{
    /// <summary>
    /// Around the game's craft step: a fillet craft is marked active (so it raises no skill), its
    /// output is scaled by the yield multiplier, a craft that yields nothing is a fumble, and the
    /// blood effect follows.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class CraftPatch
    {
        internal static CraftState Active;

        private static void Prefix(Player __0, Recipe ___m_craftRecipe, out CraftState __state)
        {
            __state = null;
            if (__0 == null || !(Filleting.IsHandRecipe(___m_craftRecipe) || UniqueFilletRecipes.IsRecipe(___m_craftRecipe)))
                return;
            Inventory inventory = __0.GetInventory();
            string output = ___m_craftRecipe.m_item?.m_itemData?.m_shared?.m_name;
            __state = new CraftState
            {
                Player = __0, Inventory = inventory, OutputName = output,
                OutputBefore = inventory == null || output == null ? 0 : inventory.CountItems(output), Previous = Active
            };
            Active = __state;
        }

        private static void Postfix(Recipe ___m_craftRecipe, CraftState __state)
        {
            if (__state?.Inventory == null || __state.OutputName == null) return;
            __state.Attempts = __state.Inventory.CountItems(__state.OutputName) - __state.OutputBefore;
            if (__state.Attempts <= 0) return;
            // Each item made yields the whole part of the multiplier, and one more by the chance of
            // its fraction: 1.5 gives one or two, 0.01 nearly always none.
            float multiplier = ModSettings.YieldMultiplier.Value;
            int whole = (int)Math.Floor(multiplier), made = 0;
            for (int i = 0; i < __state.Attempts; i++)
                made += whole + (UnityEngine.Random.value < multiplier - whole ? 1 : 0);
            if (made > __state.Attempts)
                __state.Inventory.AddItem(___m_craftRecipe.m_item.gameObject, made - __state.Attempts);
            else if (made < __state.Attempts)
                __state.Inventory.RemoveItem(__state.OutputName, __state.Attempts - made);
            bool fumble = made == 0;
            if (fumble) MessageCompat.Show(__state.Player, "You fumbled the fillet and ruined the fish.");
            HandBloodEffect.Show(__state.Player, fumble);
        }

        private static Exception Finalizer(Exception __exception, CraftState __state)
        {
            if (__state != null) Active = __state.Previous;
            return __exception;
        }
    }
}

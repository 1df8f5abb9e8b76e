/*
 * Blanks the "only one ingredient" hint in the crafting panel when the selected recipe is a fillet
 * recipe. The transpiler inserts a call to Filter after every string load that contains the hint
 * key. Filter reads the selected recipe by reflection, through a field or a property named Recipe,
 * and returns an empty string for recipes that UniqueFilletRecipes recognises. If the reflected
 * members are not found, the hint passes through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace FishGrazingAsImGoing;

[HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
static class FilletRecipeHintPatch
{
    internal const string HintKey = "$inventory_onlyoneingredient";
    static readonly FieldInfo selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    static readonly FieldInfo recipeField = selected == null ? null : AccessTools.Field(selected.FieldType, "Recipe");
    static readonly PropertyInfo recipeProperty = selected?.FieldType.GetProperty("Recipe", BindingFlags.Public |
        BindingFlags.NonPublic | BindingFlags.Instance);
    static readonly MethodInfo filter = AccessTools.Method(typeof(FilletRecipeHintPatch), nameof(Filter),
        new[] { typeof(string), typeof(InventoryGui) });

    [HarmonyTranspiler]
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (var instruction in instructions)
        {
            yield return instruction;
            if (instruction.opcode == OpCodes.Ldstr && instruction.operand is string value &&
                value.IndexOf(HintKey, StringComparison.Ordinal) >= 0)
            {
                // Ldarg_0 pushes the InventoryGui instance, so the stack holds the string and then
                // the gui, matching Filter's parameter order.
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, filter);
            }
        }
    }

    internal static string Filter(string hint, InventoryGui gui)
    {
        if (gui == null || selected == null || (recipeField == null && recipeProperty == null)) return hint;
        object state = selected.GetValue(gui);
        if (state == null) return hint;
        object value = recipeField?.GetValue(state) ?? recipeProperty?.GetValue(state, null);
        return UniqueFilletRecipes.IsRecipe(value as Recipe) ? "" : hint;
    }
}

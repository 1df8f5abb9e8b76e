/*
 * Harmony prefix that passes each item to UniqueFilletItems.RefreshIcon before ItemData.GetIcon
 * runs.
 */
using HarmonyLib;

namespace FishGrazingAsImGoing;

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon))]
static class FilletItemIconPatch
{
    internal static void Prefix(ItemDrop.ItemData __instance) => UniqueFilletItems.RefreshIcon(__instance);
}

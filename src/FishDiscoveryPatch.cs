/*
 * Captured before and after the player records a known item, so a fish that is newly learned by
 * the local player forces a refresh and queues fillet discovery.
 */
using HarmonyLib;
namespace FishGrazingAsImGoing;
[HarmonyPatch(typeof(Player),"AddKnownItem")] internal static class FishDiscoveryPatch {
 /// <summary>
 /// True only for the local player, a fish item, and a name not known before the call.
 /// </summary>
 static void Prefix(Player __instance,ItemDrop.ItemData __0,out bool __state) { __state=__instance==Player.m_localPlayer && __0?.m_shared?.m_itemType==ItemDrop.ItemData.ItemType.Fish && !__instance.IsKnownMaterial(__0.m_shared.m_name); }
 static void Postfix(Player __instance,ItemDrop.ItemData __0,bool __state) { if(__state&&__instance.IsKnownMaterial(__0.m_shared.m_name)){Plugin.RefreshPending=Plugin.ForceRefresh=true;FilletDiscovery.Queue();} }
}

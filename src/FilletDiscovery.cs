/*
 * Shows one-time "new recipe" HUD messages for filleting on the local client and remembers the
 * ones shown in the player's custom save data. Queue and InventoryChanged only mark work as
 * pending; Tick, at most once per second, looks up private game members by reflection, loads the
 * shown keys when the player or its save dictionary changes, then announces Raw Fish hand
 * filleting and, with unique fillets on, table and hand filleting for each known fish. Keys are
 * written back sorted and newline-joined, and the Load patch resets the state whenever the local
 * player loads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace FishGrazingAsImGoing
{
    // Client-local recipe discovery notifications for data-driven fillets.
    internal static class FilletDiscovery
    {
        /// <summary>
        /// The stored value is newline-separated keys such as hand:FishRaw or table: followed by an
        /// escaped prefab name.
        /// </summary>
        internal const string SaveKey = "lanvara.fieldfilleting.recipeNotifications.v1";
        /// <summary>
        /// announced holds the keys already shown, as persisted; seen holds the fish names handled
        /// in the current pass so repeated requirements are processed once.
        /// </summary>
        private static readonly HashSet<string> announced = new HashSet<string>(StringComparer.Ordinal), seen = new HashSet<string>(StringComparer.Ordinal);
        private static Player character;
        private static Dictionary<string, string> customData;
        private static FieldInfo playerData, hudInstance;
        private static Action<MessageHud, UnityEngine.Sprite, string, string> queueUnlock;
        private static Func<ItemDrop.ItemData, UnityEngine.Sprite> getIcon;
        /// <summary>
        /// waitingForTool keeps inventory changes queuing work until a filleting tool is picked up.
        /// </summary>
        private static bool pending, waitingForTool, warned;
        private static float retryAt;

        internal static void Queue() { pending = true; retryAt = 0.0f; }
        internal static void InventoryChanged(Player player)
        {
            // For the same player, inventory changes are ignored unless a message is waiting for a
            // tool.
            if (!ReferenceEquals(character, player) || waitingForTool) Queue();
        }

        /// <summary>
        /// Members are looked up once and cached; any missing member throws so that Tick's catch
        /// retries later.
        /// </summary>
        private static void ResolveApi()
        {
            if (playerData == null) playerData = AccessTools.Field(typeof(Player), "m_customData");
            if (hudInstance == null) hudInstance = AccessTools.Field(typeof(MessageHud), "m_instance");
            if (queueUnlock == null)
            {
                MethodInfo method = AccessTools.Method(typeof(MessageHud), "QueueUnlockMsg", new[]
                {
                    typeof(UnityEngine.Sprite), typeof(string), typeof(string)
                });
                if (method == null) throw new MissingMethodException("MessageHud", "QueueUnlockMsg");
                // Open-instance delegates take the HUD or item as their first argument.
                queueUnlock = (Action<MessageHud, UnityEngine.Sprite, string, string>)Delegate.CreateDelegate(
                    typeof(Action<MessageHud, UnityEngine.Sprite, string, string>), method);
            }
            if (getIcon == null)
            {
                MethodInfo method = AccessTools.Method(typeof(ItemDrop.ItemData), "GetIcon", Type.EmptyTypes);
                if (method == null) throw new MissingMethodException("ItemData", "GetIcon");
                getIcon = (Func<ItemDrop.ItemData, UnityEngine.Sprite>)Delegate.CreateDelegate(
                    typeof(Func<ItemDrop.ItemData, UnityEngine.Sprite>), method);
            }
            if (playerData?.FieldType != typeof(Dictionary<string, string>) ||
                hudInstance?.FieldType != typeof(MessageHud))
                throw new MissingMemberException("Character discovery save/HUD API is unavailable.");
        }

        internal static void Tick(float now)
        {
            if (!pending || now < retryAt) return;
            // The one-second throttle is set before every early return, so nothing is retried
            // faster than that.
            retryAt = now + 1.0f;
            // Dedicated servers have no HUD, so pending work is dropped for good there.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) { pending = false; return; }
            Player player = Player.m_localPlayer;
            if (player == null || !SettingsNetwork.CanFillet || ObjectDB.instance == null) return;

            bool changed = false;
            try
            {
                ResolveApi();
                MessageHud hud = hudInstance.GetValue(null) as MessageHud;
                if (hud == null) return;
                Dictionary<string, string> save = playerData.GetValue(player) as Dictionary<string, string>;
                if (save == null) return;
                // A new player object or a replaced save dictionary, such as after switching
                // characters, reloads the shown keys from that save.
                if (character != player || !ReferenceEquals(customData, save))
                {
                    character = player; customData = save; announced.Clear();
                    string saved;
                    if (save.TryGetValue(SaveKey, out saved) && saved != null)
                        foreach (string value in saved.Split('\n'))
                            if (value.Length != 0) announced.Add(value);
                }

                Recipe hand = Filleting.GetHandRecipe(), table = Filleting.SourceRecipe;
                if (hand == null || table == null || table.m_resources == null) return;
                bool tool = Filleting.HasFilletingTool(player); bool discovered = Filleting.RecipeDiscovered(player, hand);
                bool rawFishOffered = !Filleting.RawFishCraftingDisabled;
                // The Raw Fish hand message waits until a tool is present, so it fires once one is
                // picked up.
                waitingForTool = rawFishOffered && !tool && discovered && !announced.Contains("hand:FishRaw");
                bool unique = ModSettings.UniqueFillets.Value && table.m_requireOnlyOneIngredient;
                if (unique)
                {
                    // Unique dish items are made sure to exist before the loop looks them up.
                    if (ZNetScene.instance != null) UniqueFilletItems.RegisterScene(ZNetScene.instance, false, false);
                    else UniqueFilletItems.Ensure(ObjectDB.instance, false);
                }
                // pending is cleared before the loop; a missing dish or an exception sets it
                // again.
                pending = false; seen.Clear();
                if (rawFishOffered && tool && discovered) Notify(hud, "hand:FishRaw", table.m_item, "Hand filleting", ref changed);
                if (!unique) return;
                foreach (Piece.Requirement requirement in table.m_resources)
                {
                    ItemDrop material = requirement == null ? null : requirement.m_resItem;
                    // Only fish requirements with a positive amount that the player already knows
                    // are announced.
                    if (material == null || material.m_itemData?.m_shared?.m_itemType !=
                        ItemDrop.ItemData.ItemType.Fish || requirement.m_amount <= 0 ||
                        !player.IsKnownMaterial(material.m_itemData.m_shared.m_name)) continue;
                    string raw = material.gameObject.name;
                    if (!seen.Add(raw)) continue;
                    // Escaping keeps characters such as a newline in a name from breaking the
                    // newline-joined save value.
                    string escaped = Uri.EscapeDataString(raw);
                    if (!tool && !announced.Contains("hand:" + escaped)) waitingForTool = true;
                    bool needsTable = !announced.Contains("table:" + escaped);
                    bool needsHand = tool && !announced.Contains("hand:" + escaped);
                    if (!needsTable && !needsHand) continue;
                    ItemDrop dish = UniqueFilletItems.Find(ObjectDB.instance, raw);
                    // A dish that is not provisioned yet is retried on a later Tick.
                    if (dish == null) { pending = true; continue; }
                    // Table and hand filleting can use the same provisioned dish.
                    if (needsTable) Notify(hud, "table:" + escaped, dish, table.m_craftingStation?.m_name ?? "Preparation table", ref changed);
                    if (needsHand) Notify(hud, "hand:" + escaped, dish, "Hand filleting", ref changed);
                }
            }
            catch (Exception ex) { pending = true; if (!warned) { warned = true; Plugin.Warn("Fillet discovery notifications will retry: " + ex.GetBaseException().Message); } }
            finally
            {
                // Runs even after an exception, so messages already shown are saved and not
                // repeated; sorting keeps the stored text stable.
                if (changed && customData != null)
                {
                    List<string> ordered = new List<string>(announced);
                    ordered.Sort(StringComparer.Ordinal); customData[SaveKey] = string.Join("\n", ordered.ToArray());
                }
            }
        }

        private static void Notify(MessageHud hud, string key, ItemDrop item, string context, ref bool changed)
        {
            // The key is added only after the message is queued, so skipped items are tried again
            // later.
            if (announced.Contains(key) || item?.m_itemData?.m_shared == null) return;
            queueUnlock(hud, getIcon(item.m_itemData), "$msg_newrecipe",
                item.m_itemData.m_shared.m_name + " (" + context + ")");
            announced.Add(key); changed = true;
        }

        internal static void Reset()
        {
            character = null; customData = null; announced.Clear(); seen.Clear();
            pending = waitingForTool = false; retryAt = 0.0f;
        }
    }

    [HarmonyPatch(typeof(Player), "Load")]
    internal static class FilletDiscoveryLoadPatch
    {
        /// <summary>
        /// Only the local player's load resets state, so the next Tick reads the announced keys
        /// from the freshly loaded save.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            FilletDiscovery.Reset(); FilletDiscovery.Queue();
        }
    }
}

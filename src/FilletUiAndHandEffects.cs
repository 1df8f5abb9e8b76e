/*
 * Keeps the inventory tooltip for fillets and potential tools up to date, plays a local blood and
 * sound effect at the player's hands, and drives the native crafting animation while a hand recipe
 * is crafted. A prefix on tooltip creation records which grid and item each tooltip shows, so
 * Refresh can later rebuild that tooltip and recompute a container's weight. HandCraftAnimation
 * holds static state for one local player: it is pending while held items are sheathed, then owns
 * an animator whose crafting parameters are pinned by the SetBool and SetInt prefixes. A
 * Player.Update postfix reconciles that state while it is active, and jumping, hiding the
 * inventory or items back in hand cancel the craft by setting its timer to -1.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace FishGrazingAsImGoing
{
    internal static class FilletUiRefresh
    {
        private sealed class Binding { internal InventoryGrid Grid; internal ItemDrop.ItemData Item; }
        /// <summary>
        /// Weak keys let a destroyed tooltip drop its binding. Each binding holds the grid and item
        /// that tooltip was last built for.
        /// </summary>
        private static ConditionalWeakTable<UITooltip, Binding> bindings = new ConditionalWeakTable<UITooltip, Binding>();
        /// <summary>
        /// Read with a null target, so it is a static field holding the tooltip currently on
        /// screen.
        /// </summary>
        private static readonly FieldInfo current = AccessTools.Field(typeof(UITooltip), "m_current");
        private static readonly FieldInfo containerGrid = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");
        private static readonly MethodInfo create = AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip", new[] { typeof(ItemDrop.ItemData), typeof(UITooltip) });
        private static readonly MethodInfo update = AccessTools.Method(typeof(UITooltip), "UpdateTextElements", Type.EmptyTypes);
        private static readonly MethodInfo inventory = AccessTools.Method(typeof(InventoryGrid), "GetInventory", Type.EmptyTypes);
        private static readonly MethodInfo weight = AccessTools.Method(typeof(Inventory), "UpdateTotalWeight", Type.EmptyTypes);
        /// <summary>
        /// Pending is raised by Queue and cleared by Reset. Warned keeps Refresh to a single
        /// warning until Reset.
        /// </summary>
        internal static bool Pending; private static bool warned;
        /// <summary>
        /// Only raises flags; nothing is redrawn here.
        /// </summary>
        internal static void Queue() { Pending = true; Plugin.RefreshPending = Plugin.ForceRefresh = true; }
        internal static void Track(InventoryGrid grid, ItemDrop.ItemData item, UITooltip tooltip)
        {
            if (tooltip == null) return;
            // A tooltip reused for an ordinary item loses its binding, so Refresh will not rebuild
            // it as a fillet.
            if (!UniqueFilletItems.IsFillet(item) && !Filleting.IsPotentialTool(item)) { bindings.Remove(tooltip); return; }
            Binding binding; if (!bindings.TryGetValue(tooltip, out binding)) { binding = new Binding(); bindings.Add(tooltip, binding); }
            binding.Grid = grid; binding.Item = item;
        }
        /// <summary>
        /// Recomputes the open container's weight first, then rebuilds the visible tooltip only
        /// when it is bound to a fillet or potential tool. RefreshData runs before
        /// CreateItemTooltip so the rebuilt text uses the new data.
        /// </summary>
        internal static void Refresh(InventoryGui gui, Player player)
        {
            try
            {
                InventoryGrid container = containerGrid == null ? null : containerGrid.GetValue(gui) as InventoryGrid;
                Inventory playerInventory = player?.GetInventory();
                Inventory containerInventory = container == null ? null : inventory == null ? null : inventory.Invoke(container, null) as Inventory;
                // The player's own inventory is skipped; only a separate container gets its weight
                // recalculated.
                if (containerInventory != null && containerInventory != playerInventory && weight != null) weight.Invoke(containerInventory, null);
                UITooltip tooltip = current?.GetValue(null) as UITooltip;
                // Because && binds tighter than ||, the last test returns only when the item is
                // neither a fillet nor a potential tool.
                Binding binding; if (tooltip == null || !bindings.TryGetValue(tooltip, out binding) || binding.Grid == null || !UniqueFilletItems.IsFillet(binding.Item) && !Filleting.IsPotentialTool(binding.Item)) return;
                // Thrown into the catch below, so a missing API produces one warning rather than a
                // crash.
                if (create == null || update == null) throw new MissingMemberException("Unsupported live item-tooltip API.");
                UniqueFilletItems.RefreshData(binding.Item);
                create.Invoke(binding.Grid, new object[] { binding.Item, tooltip });
                update.Invoke(tooltip, null);
            }
            catch (Exception exception)
            {
                if (warned) return; warned = true;
                // Reflection wraps errors, so the inner exception is logged when there is one.
                if (exception is TargetInvocationException && exception.InnerException != null) exception = exception.InnerException;
                Plugin.Warn("Could not refresh the visible fillet UI. " + exception);
            }
        }
        /// <summary>
        /// A new table replaces the old one, dropping every binding at once.
        /// </summary>
        internal static void Reset() { bindings = new ConditionalWeakTable<UITooltip, Binding>(); Pending = warned = false; }
    }

    [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip", new[] { typeof(ItemDrop.ItemData), typeof(UITooltip) })]
    internal static class FilletTooltipDataPatch
    {
        // __0 is the item and __1 the tooltip. Refreshing the data before the native method runs
        // means the tooltip is built from current values.
        private static void Prefix(InventoryGrid __instance, ItemDrop.ItemData __0, UITooltip __1)
        {
            UniqueFilletItems.RefreshData(__0); FilletUiRefresh.Track(__instance, __0, __1);
        }
    }

    internal static class HandBloodEffect
    {
        private static UnityEngine.GameObject root, template, source, soundSource;
        private static FieldInfo equipment, leftHand, rightHand, playOnAwake;
        private static bool warned;
        internal static void Show(Player player, bool fumble)
        {
            // Continues only for "Every craft", or for a fumble under "Fumbles only". It also
            // requires the local player and returns on a dedicated server.
            string mode = ModSettings.VisualEffect?.Value;
            if (mode != "Every craft" && (!fumble || mode != "Fumbles only") ||
                player == null || player != Player.m_localPlayer || ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            try
            {
                var blood = ZNetScene.instance?.GetPrefab("vfx_BloodHit");
                // With sounds disabled, sound is null, which differs from the cached soundSource
                // and forces a rebuild on the next line.
                var sound = ModSettings.DisableSoundSfx?.Value == true ? null : ZNetScene.instance?.GetPrefab("sfx_blob_hit");
                if (blood == null) return;
                if (template == null || source != blood || soundSource != sound) BuildTemplate(blood, sound);
                if (equipment == null) { equipment = AccessTools.Field(typeof(Humanoid), "m_visEquipment"); leftHand = AccessTools.Field(typeof(VisEquipment), "m_leftHand"); rightHand = AccessTools.Field(typeof(VisEquipment), "m_rightHand"); }
                object visual = equipment?.GetValue(player); var left = visual == null ? null : leftHand?.GetValue(visual) as UnityEngine.Transform; var right = visual == null ? null : rightHand?.GetValue(visual) as UnityEngine.Transform;
                // Uses the midpoint of both hands, for example (0,1,0) and (0.4,1,0) give
                // (0.2,1,0). Otherwise it uses the one hand found, else 0.35 units forward of the
                // center point.
                Vector3 at = left != null && right != null ? (left.position + right.position) * .5f : right != null ? right.position : left != null ? left.position : player.GetCenterPoint() + player.transform.forward * .35f;
                // Each clone is destroyed after 3 seconds. TimedDestruction was removed from the
                // template, so this is the clone's only lifetime.
                UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(template, at, player.transform.rotation), 3f);
            }
            catch (Exception exception) { if (!warned) { warned = true; Plugin.Warn("Local filleting blood effect was unavailable: " + exception.Message); } }
        }
        /// <summary>
        /// Builds a dormant copy under an inactive, hidden root that survives scene loads. Clones
        /// of it are created active.
        /// </summary>
        private static void BuildTemplate(UnityEngine.GameObject prefab, UnityEngine.GameObject sound)
        {
            Dispose(); root = new UnityEngine.GameObject("FieldFilleting_LocalEffects"); root.SetActive(false); root.hideFlags = UnityEngine.HideFlags.HideAndDontSave; UnityEngine.Object.DontDestroyOnLoad(root);
            template = UnityEngine.Object.Instantiate(prefab, root.transform, false);
            if (sound != null)
            {
                // Nested at zero offset so the sound spawns with the blood at the hand position.
                var renderedSound = UnityEngine.Object.Instantiate(sound, template.transform, false); renderedSound.transform.localPosition = Vector3.zero; renderedSound.SetActive(true);
                if (playOnAwake == null) playOnAwake = AccessTools.Field(typeof(ZSFX), "m_playOnAwake");
                // Turns on play-on-awake, so each instantiated clone sounds immediately. This only
                // happens when the field exists and is a bool.
                if (playOnAwake?.FieldType == typeof(bool)) foreach (var effect in renderedSound.GetComponentsInChildren<ZSFX>(true)) playOnAwake.SetValue(effect, true);
            }
            // Strips timed destruction and network views so clones stay local and are timed only
            // by the Destroy call in Show.
            foreach (var timed in template.GetComponentsInChildren<TimedDestruction>(true)) UnityEngine.Object.DestroyImmediate(timed);
            foreach (var network in template.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(network);
            template.name = "FieldFilleting_LocalBlood"; template.transform.localScale = Vector3.one * .25f; template.SetActive(true); source = prefab; soundSource = sound;
        }
        /// <summary>
        /// Destroying the root also destroys the template under it. Clearing source forces
        /// BuildTemplate on the next Show.
        /// </summary>
        internal static void Dispose() { if (root != null) UnityEngine.Object.Destroy(root); soundSource = source = template = root = null; }
    }

    internal static class HandCraftAnimation
    {
        private static MethodInfo getAnimation, getHash, hasParameter;
        private static Func<Humanoid, ItemDrop.ItemData> rightItem, leftItem;
        private static Func<Humanoid, bool, bool, bool> hideItems;
        private static Func<Player, bool> minorAction;
        private static FieldInfo craftRecipe, craftTimer;
        /// <summary>
        /// player and animation mark the owned state; pendingPlayer and pendingAnimation mark a
        /// craft waiting for held items to be sheathed.
        /// </summary>
        private static Player player, pendingPlayer;
        private static ZSyncAnimation animation, pendingAnimation;
        /// <summary>
        /// Realtime clock value after which the sheath delay has passed.
        /// </summary>
        private static float sheathReadyAt;
        /// <summary>
        /// integerCrafting means the controller uses a single int "crafting" instead of a bool
        /// "crafting" plus an int "crafting_station".
        /// </summary>
        private static bool hashesReady, integerCrafting, warnedParameters;
        /// <summary>
        /// Each parameter keeps both the ZSyncAnimation hash and the Animator hash, because the
        /// hash prefixes may receive either.
        /// </summary>
        private static int stationAnimation, craftingHash, stationHash, craftingAnimatorHash, stationAnimatorHash;

        /// <summary>
        /// Resolves each member at most once. Resolve throws if a delegate target is missing, and
        /// the final check throws when the reflected methods are missing or have other return
        /// types.
        /// </summary>
        internal static void ValidateApi()
        {
            if (getAnimation == null) getAnimation = AccessTools.Method(typeof(Player), "GetZAnim", Type.EmptyTypes);
            if (getHash == null) getHash = AccessTools.Method(typeof(ZSyncAnimation), "GetHash", new[] { typeof(string) });
            if (hasParameter == null) hasParameter = AccessTools.Method(typeof(ZSyncAnimation), "HasParameter", new[] { typeof(string), typeof(AnimatorControllerParameterType) });
            if (craftRecipe == null) craftRecipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
            if (craftTimer == null) craftTimer = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");
            if (rightItem == null) rightItem = Resolve<Func<Humanoid, ItemDrop.ItemData>>(typeof(Humanoid), "GetRightItem", Type.EmptyTypes);
            if (leftItem == null) leftItem = Resolve<Func<Humanoid, ItemDrop.ItemData>>(typeof(Humanoid), "GetLeftItem", Type.EmptyTypes);
            if (hideItems == null) hideItems = Resolve<Func<Humanoid, bool, bool, bool>>(typeof(Humanoid), "HideHandItems", new[] { typeof(bool), typeof(bool) });
            if (minorAction == null) minorAction = Resolve<Func<Player, bool>>(typeof(Player), "InMinorAction", Type.EmptyTypes);
            if (getAnimation?.ReturnType != typeof(ZSyncAnimation) || getHash?.ReturnType != typeof(int) || hasParameter?.ReturnType != typeof(bool))
                throw new MissingMemberException("Native crafting animation state/API is unavailable.");
        }
        /// <summary>
        /// The delegate's first parameter receives the instance, so one delegate serves any
        /// Humanoid or Player.
        /// </summary>
        private static T Resolve<T>(Type owner, string name, Type[] arguments) where T : class
        {
            MethodInfo method = AccessTools.Method(owner, name, arguments);
            if (method == null) throw new MissingMethodException(owner.Name, name);
            return (T)(object)Delegate.CreateDelegate(typeof(T), method);
        }
        private static bool HasHeldItems(Player target)
        {
            return rightItem(target) != null || leftItem(target) != null;
        }

        internal static bool Owns(Player target) { return player != null && player == target; }
        internal static bool Active(Player target) { return Owns(target) || pendingPlayer != null && pendingPlayer == target; }
        internal static bool Owns(ZSyncAnimation target) { return player != null && animation == target; }
        /// <summary>
        /// In integer mode no bool is pinned; "crafting" is then treated as the station int by
        /// StationParameter.
        /// </summary>
        internal static bool CraftingParameter(string name) { return !integerCrafting && name == "crafting"; }
        internal static bool CraftingParameter(int hash) { return !integerCrafting && (hash == craftingHash || hash == craftingAnimatorHash); }
        internal static bool StationParameter(string name) { return name == (integerCrafting ? "crafting" : "crafting_station"); }
        internal static bool StationParameter(int hash) { return integerCrafting ? hash == craftingHash || hash == craftingAnimatorHash : hash == stationHash || hash == stationAnimatorHash; }
        internal static int StationAnimation { get { return stationAnimation; } }
        /// <summary>
        /// Per-frame state machine: stop, stay owned, finish a pending sheath, or start fresh. The
        /// outcome depends on the recipe, the timer and the current UI.
        /// </summary>
        internal static void Sync(Player target, Recipe recipe, float timer)
        {
            if (target != null && target != Player.m_localPlayer) return; // Never synthesize remote players.
            // The test !(timer >= 0f) also stops on NaN. A craft at a real station is left to the
            // native animation.
            if (target == null || target != Player.m_localPlayer || !(timer >= 0f) || !ActionHooks.AnimationEnabled ||
                !SettingsNetwork.CanFillet || !InventoryGui.IsVisible() ||
                target.GetCurrentCraftingStation() != null || !Filleting.IsHandRecipe(recipe) ||
                UniqueFilletRecipes.IsHandRecipe(recipe) && !ModSettings.UniqueFillets.Value) { Stop(); return; }
            if (Owns(target)) return;
            if (pendingPlayer == target)
            {
                // Items back in hand during the wait cancel the craft instead of animating over
                // them.
                if (HasHeldItems(target)) { Cancel(target); return; }
                if (Time.realtimeSinceStartup < sheathReadyAt || minorAction(target)) return;
                StartAnimation(target, pendingAnimation);
                return;
            }
            // Clears any stale ownership before choosing a new animator.
            Stop(); ValidateApi();
            var candidate = (ZSyncAnimation)getAnimation.Invoke(target, null);
            if (candidate == null) return;
            // Takes the animation index from the workbench prefab, falling back to
            // Filleting.SourceStation.
            var station = ZNetScene.instance?.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
            if (station == null) station = Filleting.SourceStation;
            if (station == null) return;
            bool integer = HasParameter(candidate, "crafting", AnimatorControllerParameterType.Int);
            // Requires either the int form or the bool-plus-int pair. Otherwise it warns once and
            // leaves the animator untouched.
            if (!integer && (!HasParameter(candidate, "crafting", AnimatorControllerParameterType.Bool) || !HasParameter(candidate, "crafting_station", AnimatorControllerParameterType.Int)))
            { if (!warnedParameters) { warnedParameters = true; Plugin.Warn("The character controller has no supported crafting animation parameters."); } return; }
            if (!hashesReady) { craftingHash = (int)getHash.Invoke(null, new object[] { "crafting" }); stationHash = (int)getHash.Invoke(null, new object[] { "crafting_station" }); craftingAnimatorHash = UnityEngine.Animator.StringToHash("crafting"); stationAnimatorHash = UnityEngine.Animator.StringToHash("crafting_station"); hashesReady = true; }
            stationAnimation = station.m_useAnimation; integerCrafting = integer;
            if (HasHeldItems(target))
            {
                // Begins sheathing and waits 0.35 seconds of real time. If HideHandItems returns
                // false, the craft is cancelled at once.
                pendingPlayer = target; pendingAnimation = candidate; sheathReadyAt = Time.realtimeSinceStartup + .35f;
                if (!hideItems(target, false, true)) Cancel(target);
                return;
            }
            StartAnimation(target, candidate);
        }
        private static void StartAnimation(Player target, ZSyncAnimation animator)
        {
            // Ownership is set before the calls below, so the patched SetInt and SetBool already
            // see this animator as owned.
            pendingPlayer = null; pendingAnimation = null; player = target; animation = animator;
            animation.SetInt(integerCrafting ? "crafting" : "crafting_station", stationAnimation);
            if (!integerCrafting) animation.SetBool("crafting", true);
        }
        private static bool HasParameter(ZSyncAnimation animator, string name, AnimatorControllerParameterType type)
        {
            return (bool)hasParameter.Invoke(animator, new object[] { name, type });
        }
        /// <summary>
        /// Captures the state before clearing it, so parameters can still be reset afterwards. At a
        /// crafting station the native code keeps them, so they are left alone.
        /// </summary>
        internal static void Stop()
        {
            var owner = player; var state = animation; bool integer = integerCrafting;
            pendingPlayer = null; pendingAnimation = null; player = null; animation = null;
            if (owner == null || owner.GetCurrentCraftingStation() != null) return;
            if (state != null) { if (integer) state.SetInt("crafting", 0); else state.SetBool("crafting", false); }
        }
        /// <summary>
        /// Re-runs Sync with the inventory's current recipe and timer, which lets a finished or
        /// changed craft stop the animation.
        /// </summary>
        internal static void Reconcile()
        {
            if (player == null && pendingPlayer == null) return;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) { Stop(); return; }
            Sync(Player.m_localPlayer, (Recipe)craftRecipe.GetValue(gui), (float)craftTimer.GetValue(gui));
        }
        internal static void Cancel(Player target)
        {
            if (!Active(target)) return;
            InventoryGui gui = InventoryGui.instance;
            // A timer of -1 aborts a hand-recipe craft in progress. The movement guard is reset
            // and a UI refresh is requested.
            if (gui != null && Filleting.IsHandRecipe((Recipe)craftRecipe.GetValue(gui))) { craftTimer.SetValue(gui, -1f); MovementGuard.Reset(); Plugin.RefreshPending = Plugin.ForceRefresh = true; }
            Stop();
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class HandAnimationPlayerPatch
    {
        /// <summary>
        /// Each of these patches is applied only while ActionHooks.Installing is true.
        /// </summary>
        private static bool Prepare() { return ActionHooks.Installing; }
        private static void Postfix(Player __instance) { if (HandCraftAnimation.Active(__instance)) HandCraftAnimation.Reconcile(); }
    }
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class HandAnimationControlsPatch
    {
        private static bool Prepare() { return ActionHooks.Installing; }
        internal static void Prefix(Player __instance, ref Vector3 __0, bool __7 = false)
        {
            // Hands the movement vector and the eighth argument to MovementGuard, which decides
            // whether the craft survives.
            MovementGuard.Input(__instance, __0, __7);
        }
    }
    [HarmonyPatch(typeof(Player), "OnJump")]
    internal static class HandAnimationJumpPatch
    {
        private static bool Prepare() { return ActionHooks.Installing; }
        internal static void Prefix(Player __instance) { HandCraftAnimation.Cancel(__instance); }
    }
    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class HandAnimationHidePatch
    {
        private static bool Prepare() { return ActionHooks.Installing; }
        internal static void Prefix() { HandCraftAnimation.Cancel(Player.m_localPlayer); }
    }
    [HarmonyPatch(typeof(ZSyncAnimation), "SetBool", new[] { typeof(string), typeof(bool) })]
    internal static class HandAnimationBoolNamePatch
    {
        private static bool Prepare() { return ActionHooks.Installing; }
        // While owned, any attempt to clear the crafting bool is turned into true, so other code
        // cannot end the pose early.
        internal static void Prefix(ZSyncAnimation __instance, string __0, ref bool __1) { if (HandCraftAnimation.Owns(__instance) && HandCraftAnimation.CraftingParameter(__0)) __1 = true; }
    }
    [HarmonyPatch(typeof(ZSyncAnimation), "SetBool", new[] { typeof(int), typeof(bool) })]
    internal static class HandAnimationBoolHashPatch
    {
        private static bool Prepare() { return ActionHooks.Installing; }
        internal static void Prefix(ZSyncAnimation __instance, int __0, ref bool __1) { if (HandCraftAnimation.Owns(__instance) && HandCraftAnimation.CraftingParameter(__0)) __1 = true; }
    }
    [HarmonyPatch(typeof(ZSyncAnimation), "SetInt", new[] { typeof(string), typeof(int) })]
    internal static class HandAnimationIntNamePatch
    {
        private static bool Prepare() { return ActionHooks.Installing; }
        // While owned, writes to the station parameter are replaced by the chosen station
        // animation.
        internal static void Prefix(ZSyncAnimation __instance, string __0, ref int __1) { if (HandCraftAnimation.Owns(__instance) && HandCraftAnimation.StationParameter(__0)) __1 = HandCraftAnimation.StationAnimation; }
    }
    [HarmonyPatch(typeof(ZSyncAnimation), "SetInt", new[] { typeof(int), typeof(int) })]
    internal static class HandAnimationIntHashPatch
    {
        private static bool Prepare() { return ActionHooks.Installing; }
        internal static void Prefix(ZSyncAnimation __instance, int __0, ref int __1) { if (HandCraftAnimation.Owns(__instance) && HandCraftAnimation.StationParameter(__0)) __1 = HandCraftAnimation.StationAnimation; }
    }
}

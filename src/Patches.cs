/*
 * Cancels a running hand craft, meaning a recipe that Filleting.IsHandRecipe accepts, when the
 * local player moves, gives movement input or loses the filleting tool, or when a settings change
 * makes the recipe invalid. Harmony patches on InventoryGui feed MovementGuard: pressing craft
 * records the player's position, and each UpdateRecipe revalidates the craft and then compares the
 * position against that record. The tracked player, origin and active flag are static state shared
 * by every entry point and cleared by Reset. A timer below zero means no craft is running, and
 * cancelling writes -1 through a ref parameter or by reflection.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace FishGrazingAsImGoing
{
    internal static class MovementGuard
    {
        /// <summary>
        /// Reflection handles to InventoryGui's private recipe and timer, used by entry points that
        /// receive no ref to the timer.
        /// </summary>
        private static readonly FieldInfo craftRecipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
        private static readonly FieldInfo craftTimer = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");
        private static Player tracked;
        /// <summary>
        /// Meaningful only while active is true and tracked is the player it was taken from.
        /// </summary>
        private static Vector3 origin;
        private static bool active;

        internal static void Reset()
        {
            active = false;
            tracked = null;
        }

        /// <summary>
        /// Only the caller's copy of the timer is changed, so callers that read the field by
        /// reflection must write it back.
        /// </summary>
        internal static void Cancel(ref float timer)
        {
            timer = -1f;
            Reset();
            HandCraftAnimation.Stop();
            Plugin.RefreshPending = Plugin.ForceRefresh = true;
        }

        internal static void InventoryChanged(Player player)
        {
            InventoryGui instance = InventoryGui.instance;
            // Only a running hand craft by the local player who no longer has a filleting tool is
            // cancelled.
            if (player == null || player != Player.m_localPlayer || instance == null ||
                !Filleting.IsHandRecipe((Recipe)craftRecipe.GetValue(instance)) ||
                (float)craftTimer.GetValue(instance) < 0f || Filleting.HasFilletingTool(player))
            {
                return;
            }

            float timer = -1f;
            Cancel(ref timer);
            craftTimer.SetValue(instance, timer);
        }

        internal static void Capture(Player player, Recipe recipe, float timer)
        {
            // Reset first, so a rejected capture leaves no stale tracking from an earlier craft.
            Reset();
            if (player == null || !ActionHooks.MovementEnabled || !Filleting.IsHandRecipe(recipe) || timer < 0f)
            {
                return;
            }

            tracked = player;
            origin = player.transform.position;
            active = true;
        }

        internal static void Check(Player player, Recipe recipe, ref float timer)
        {
            if (player == null || !Filleting.IsHandRecipe(recipe) || timer < 0f)
            {
                Reset();
                return;
            }

            if (!ActionHooks.MovementEnabled)
            {
                Reset();
                return;
            }

            // Starts tracking when nothing is tracked or a different player is now crafting, so
            // the first check after such a change never cancels.
            if (!active || tracked != player)
            {
                Capture(player, recipe, timer);
                return;
            }

            // Compares squared distance, so a move of more than 0.05 units cancels; a shift of
            // 0.04 gives 0.0016 and the craft continues.
            if ((player.transform.position - origin).sqrMagnitude <= 0.0025f)
            {
                return;
            }

            Cancel(ref timer);
        }

        internal static void ValidateCraft(Player player, Recipe recipe, ref float timer)
        {
            // A stopped craft is left as it is.
            if (timer < 0f)
            {
                return;
            }

            if ((Filleting.RawFishCraftingDisabled && Filleting.IsRawFishRecipe(recipe)) ||
                (Filleting.IsHandRecipe(recipe) && !Filleting.CanUse(player, recipe)))
            {
                Cancel(ref timer);
            }
        }

        internal static void SettingsChanged()
        {
            InventoryGui instance = InventoryGui.instance;
            if (instance == null || Player.m_localPlayer == null)
            {
                return;
            }

            float timer = (float)craftTimer.GetValue(instance);
            if (timer < 0f)
            {
                return;
            }

            ValidateCraft(Player.m_localPlayer, (Recipe)craftRecipe.GetValue(instance), ref timer);
            // The field is written only when ValidateCraft cancelled.
            if (timer < 0f)
            {
                craftTimer.SetValue(instance, timer);
            }
        }

        internal static void Input(Player player, Vector3 direction, bool jump)
        {
            // Movement counts when jump is pressed or the input direction is longer than 0.01,
            // since 0.01 squared is 0.0001.
            if (!active || player != tracked || player != Player.m_localPlayer ||
                (!jump && direction.sqrMagnitude <= .0001f))
            {
                return;
            }

            InventoryGui instance = InventoryGui.instance;
            if (instance == null || !Filleting.IsHandRecipe((Recipe)craftRecipe.GetValue(instance)))
            {
                return;
            }

            float timer = (float)craftTimer.GetValue(instance);
            if (timer < 0f)
            {
                // The craft already stopped, so the tracking is stale and is cleared without
                // cancelling.
                Reset();
                return;
            }

            Cancel(ref timer);
            craftTimer.SetValue(instance, timer);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    internal static class CaptureMovementPatch
    {
        /// <summary>
        /// The patch is applied only when ActionHooks.Installing is true at patching time.
        /// </summary>
        private static bool Prepare() { return ActionHooks.Installing; }

        /// <summary>
        /// Runs after OnCraftPressed has set the recipe and timer, so capture sees the craft just
        /// started.
        /// </summary>
        private static void Postfix(Recipe ___m_craftRecipe, float ___m_craftTimer)
        {
            MovementGuard.Capture(Player.m_localPlayer, ___m_craftRecipe, ___m_craftTimer);
            HandCraftAnimation.Sync(Player.m_localPlayer, ___m_craftRecipe, ___m_craftTimer);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    internal static class CancelMovementPatch
    {
        /// <summary>
        /// Runs ahead of normal-priority prefixes such as ActionUpdatePatch, so they already see a
        /// cancelled timer.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Player __0, Recipe ___m_craftRecipe, ref float ___m_craftTimer) =>
            MovementGuard.ValidateCraft(__0, ___m_craftRecipe, ref ___m_craftTimer);
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    internal static class ActionUpdatePatch
    {
        private static bool Prepare() { return ActionHooks.Installing; }

        private static void Prefix(Player __0, Recipe ___m_craftRecipe, ref float ___m_craftTimer)
        {
            MovementGuard.Check(__0, ___m_craftRecipe, ref ___m_craftTimer);
            HandCraftAnimation.Sync(__0, ___m_craftRecipe, ___m_craftTimer);
        }

        /// <summary>
        /// Syncing again after UpdateRecipe picks up any timer change the method itself made.
        /// </summary>
        private static void Postfix(Player __0, Recipe ___m_craftRecipe, float ___m_craftTimer) =>
            HandCraftAnimation.Sync(__0, ___m_craftRecipe, ___m_craftTimer);

        /// <summary>
        /// Stops the animation when UpdateRecipe or a prefix throws, then returns the exception so
        /// it is still raised.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception != null)
            {
                HandCraftAnimation.Stop();
            }
            return __exception;
        }
    }
}

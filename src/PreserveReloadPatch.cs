/*
 * Hooks BepInEx ConfigFile.Reload and Save through Harmony so that, for the config held by
 * LiveSettings.Instance, a scope is opened before the call and finished after it, passed along via
 * Harmony's __state. Other ConfigFile instances get null and pass through untouched. A helper
 * shows a centered player message through whichever Player.Message overload exists.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace FishGrazingAsImGoing
{
    [HarmonyPatch(typeof(ConfigFile), nameof(ConfigFile.Reload))]
    internal static class PreserveReloadPatch
    {
        private static void Prefix(ConfigFile __instance, out LiveSettings.ReloadScope __state)
        {
            LiveSettings live = LiveSettings.Instance;
            // Reference equality limits the hook to the exact instance LiveSettings owns; with no
            // LiveSettings yet, state is null and the later ?. calls do nothing.
            __state = live != null && ReferenceEquals(__instance, live.Config)
                ? live.BeforeExternalReload()
                : null;
        }

        private static void Postfix(LiveSettings.ReloadScope __state) => __state?.Finish(null);

        /// <summary>
        /// Harmony runs the finalizer whether or not Reload threw, passing the exception or null;
        /// returning it unchanged lets Harmony rethrow it instead of swallowing it.
        /// </summary>
        private static Exception Finalizer(Exception __exception, LiveSettings.ReloadScope __state)
        {
            __state?.Finish(__exception);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ConfigFile), nameof(ConfigFile.Save))]
    internal static class PreserveLocalConfigPatch
    {
        private static void Prefix(ConfigFile __instance, out LiveSettings.SaveScope __state)
        {
            LiveSettings live = LiveSettings.Instance;
            __state = live != null && ReferenceEquals(__instance, live.Config)
                ? live.BeforeSave()
                : null;
        }

        private static void Postfix(LiveSettings.SaveScope __state) => __state?.Finish();

        private static Exception Finalizer(Exception __exception, LiveSettings.SaveScope __state)
        {
            __state?.Finish();
            return __exception;
        }
    }

    internal static class MessageCompat
    {
        private static readonly MethodInfo PlayerMessage = Resolve(typeof(Player));
        private static bool warned;

        /// <summary>
        /// Tries the five-parameter overload first and falls back to four; yields null if neither
        /// exists, which TryShow turns into a warning.
        /// </summary>
        internal static MethodInfo Resolve(Type playerType) =>
            AccessTools.Method(playerType, "Message", new[] { typeof(MessageHud.MessageType),
                typeof(string), typeof(int), typeof(UnityEngine.Sprite), typeof(bool) })
            ?? AccessTools.Method(playerType, "Message", new[] { typeof(MessageHud.MessageType),
                typeof(string), typeof(int), typeof(UnityEngine.Sprite) });

        internal static void Show(Player player, string message) => TryShow(player, PlayerMessage, message);

        internal static bool TryShow(object player, MethodInfo method, string message)
        {
            if (player == null || string.IsNullOrWhiteSpace(message))
                return false;

            try
            {
                if (method == null)
                    throw new MissingMethodException("No supported Player.Message overload found.");

                // Invoke needs the argument count to match the resolved overload, so the trailing
                // false is added only for the five-parameter form.
                object[] args = method.GetParameters().Length == 5
                    ? new object[] { MessageHud.MessageType.Center, message, 0, null, false }
                    : new object[] { MessageHud.MessageType.Center, message, 0, null };
                method.Invoke(player, args);
                return true;
            }
            catch (Exception ex)
            {
                // The static flag limits logging to the first failure.
                if (!warned)
                {
                    warned = true;
                    Plugin.Warn("Could not show the fumble message. Crafting can continue. "
                        + ex.GetBaseException().Message);
                }

                return false;
            }
        }
    }
}

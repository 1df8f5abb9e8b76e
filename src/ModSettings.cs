/*
 * Declares the plugin's nine config entries, binds them into a server and a client section, and
 * routes their later changes to refreshes. Bind must run before anything reads an entry, and
 * Connect only after it, since Connect subscribes to entries that are null until bound. The plugin
 * builds LiveSettings between the two calls, so its handler on the four synced entries is added
 * before, and so runs before, the ones added here. Only the server entries carry a
 * ConfigurationManagerAttributes tag, which is what lets them be switched to read-only on a
 * client.
 */
using System;
using BepInEx.Configuration;

namespace FishGrazingAsImGoing
{
    /// <summary>
    /// The plugin's settings. The four in the server section are the server's to decide and are
    /// synchronized to clients; the others are each player's.
    /// </summary>
    internal static class ModSettings
    {
        /// <summary>
        /// The leading digits keep the server section ahead of the client one when sections are
        /// sorted ordinally, as the config file's save does.
        /// </summary>
        internal const string ServerSection = "1 - Server", ClientSection = "2 - Client";
        internal static ConfigEntry<string> FilletingTools;
        internal static ConfigEntry<bool> UniqueFillets;
        internal static ConfigEntry<float> YieldMultiplier;
        internal static ConfigEntry<bool> CancelOnMovement;
        internal static ConfigEntry<bool> ActionAnimation;
        internal static ConfigEntry<string> VisualEffect;
        internal static ConfigEntry<bool> DisableSoundSfx;
        internal static ConfigEntry<bool> AddToTooltip;
        internal static ConfigEntry<string> TooltipText;

        internal static void Bind(ConfigFile config)
        {
            // Synced gives the entry the attributes tag that LiveSettings.SetClient looks for to
            // make it read-only while connected to a server.
            FilletingTools = config.Bind(ServerSection, "Filleting tools", ToolCategories.Default, Synced(
                "Comma-separated weapon skills whose items can fillet fish by hand, e.g. daggers, axes."));
            UniqueFillets = config.Bind(ServerSection, "Unique fillets", false, Synced(
                "Filleting makes a fillet item per fish species in place of Raw Fish."));
            // Built by hand because it needs a value range as well as the tag; without the tag it
            // would stay editable on a client.
            YieldMultiplier = config.Bind(ServerSection, "Yield multiplier", 1f, new ConfigDescription(
                "Multiplies what filleting makes; a fraction is decided by chance, and none is a fumble.",
                new YieldMultiplierRange(), new ConfigurationManagerAttributes()));
            CancelOnMovement = config.Bind(ServerSection, "Cancel on movement", true, Synced(
                "Moving or jumping cancels filleting by hand."));
            // Client entries get no attributes tag, so SetClient leaves them editable while on a
            // server.
            ActionAnimation = config.Bind(ClientSection, "Action animation", true,
                "Plays the crafting animation while filleting by hand.");
            VisualEffect = config.Bind(ClientSection, "Visual effect", "Every craft", new ConfigDescription(
                "Shows blood at your hands after filleting.",
                new AcceptableValueList<string>("Off", "Fumbles only", "Every craft")));
            DisableSoundSfx = config.Bind(ClientSection, "Disable sound", false, "Plays the effect without its sound.");
            AddToTooltip = config.Bind(ClientSection, "Add to tooltip", true, "Adds the tooltip text to filleting tools.");
            TooltipText = config.Bind(ClientSection, "Tooltip text", ToolTooltipPatch.Hint, "Text added to filleting tools' tooltips.");
            // No handler is attached yet, so rewriting a file value that is not normalized only
            // changes the entry and, with save on set, writes the normalized text back to the
            // file.
            string tools = ToolCategories.Normalize(FilletingTools.Value);
            if (tools != FilletingTools.Value) FilletingTools.Value = tools;
        }

        private static ConfigDescription Synced(string description) =>
            new ConfigDescription(description, null, new ConfigurationManagerAttributes());

        internal static void Connect()
        {
            FilletingTools.SettingChanged += ToolsChanged;
            UniqueFillets.SettingChanged += RulesChanged;
            YieldMultiplier.SettingChanged += RulesChanged;
            CancelOnMovement.SettingChanged += ActionsChanged;
            ActionAnimation.SettingChanged += ActionsChanged;
            AddToTooltip.SettingChanged += TooltipChanged;
            TooltipText.SettingChanged += TooltipChanged;
        }

        private static void ToolsChanged(object sender, EventArgs args)
        {
            // Setting the normalized text raises this handler again, which then applies it.
            string tools = ToolCategories.Normalize(FilletingTools.Value);
            // The second pass finds the text already normalized and falls through, so the refresh
            // below runs once, with the final value.
            if (tools != FilletingTools.Value) { FilletingTools.Value = tools; return; }
            RulesChanged(sender, args);
            // An open tool tooltip gains or loses the hint with the tool set.
            if (LiveSettings.Instance?.Preserving != true) FilletUiRefresh.Queue();
        }

        private static void RulesChanged(object sender, EventArgs args)
        {
            // Values swapped in and out around a save or reload end where they began, so they
            // change nothing.
            if (LiveSettings.Instance?.Preserving == true) return;
            // Any rule change notifies MovementGuard and asks Plugin.Update to empty the shown
            // recipe list and redraw the crafting panel on its next frame with the inventory open.
            MovementGuard.SettingsChanged();
            Plugin.RefreshPending = Plugin.ForceRefresh = true;
        }

        /// <summary>
        /// Unlike rule changes, these two handlers run even while values are being preserved around
        /// a save or reload.
        /// </summary>
        private static void ActionsChanged(object sender, EventArgs args) => ActionHooks.Refresh();
        private static void TooltipChanged(object sender, EventArgs args) => FilletUiRefresh.Queue();
    }
}

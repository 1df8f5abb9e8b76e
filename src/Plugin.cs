using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FishGrazingAsImGoing
{
    /// <summary>
    /// The plugin BepInEx loads: binds the settings, starts every part, ticks them each frame and
    /// disposes them again.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "lanvara.fieldfilleting", Name = "GalviRia", Version = "1.0.3";
        private static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource(Name);
        private static readonly MethodInfo updateCraftingPanel = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
        private static readonly FieldInfo availableRecipes = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        /// <summary>
        /// RefreshPending redraws the crafting panel on the next frame; ForceRefresh also redraws it
        /// when the recipe list looks the same.
        /// </summary>
        internal static bool RefreshPending, ForceRefresh;
        private Harmony harmony;
        private LiveSettings live;
        private FilletData fillets;
        private FilletIcons icons;
        private SettingsNetwork network;

        internal static void Warn(string message) => log.LogWarning(message);
        internal static void LogInfo(string message) => log.LogInfo(message);

        private void Awake()
        {
            // The legacy settings are copied before any setting is read, so their values are in force.
            if (LegacyFiles.CopyIfMissing(Path.Combine(Paths.ConfigPath, LegacyFiles.PluginGuid + ".cfg"), Config.ConfigFilePath))
                Config.Reload();
            ModSettings.Bind(Config);
            live = new LiveSettings(Config);
            fillets = new FilletData(FilletData.GetPath(Paths.ConfigPath));
            icons = new FilletIcons(FilletIcons.GetPath(Paths.ConfigPath));
            network = new SettingsNetwork(live);
            try { UniqueFilletItems.ValidateApi(); }
            catch (Exception e) { Warn("Unique fillets are unavailable: " + e.Message); }
            harmony = new Harmony(Guid);
            harmony.PatchAll();
            ActionHooks.Start();
            ModSettings.Connect();
        }

        private void Update()
        {
            float now = Time.realtimeSinceStartup;
            FilletData.Instance?.Tick();
            FilletIcons.Instance?.Tick();
            SettingsNetwork.Instance?.Tick(now);
            FilletDiscovery.Tick(now);
            UniqueFilletItems.RetryLocalization(now);
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || !InventoryGui.IsVisible()) return;
            if (RefreshPending)
            {
                // Emptying the shown list makes the panel rebuild even when the recipes look the same.
                if (ForceRefresh) (availableRecipes?.GetValue(gui) as System.Collections.IList)?.Clear();
                RefreshPending = ForceRefresh = false;
                updateCraftingPanel?.Invoke(gui, new object[] { false });
            }
            if (FilletUiRefresh.Pending)
            {
                FilletUiRefresh.Pending = false;
                FilletUiRefresh.Refresh(gui, Player.m_localPlayer);
            }
        }

        private void OnDestroy()
        {
            network?.Dispose();
            ActionHooks.Dispose();
            harmony?.UnpatchSelf();
            fillets?.Dispose();
            icons?.Dispose();
            UniqueFilletRecipes.Reset();
            UniqueFilletItems.Dispose();
            HandBloodEffect.Dispose();
            FilletDiscovery.Reset();
            MovementGuard.Reset();
            if (LiveSettings.Instance == live) LiveSettings.Instance = null;
        }
    }
}

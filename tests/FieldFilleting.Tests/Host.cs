using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using FishGrazingAsImGoing;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FieldFilleting.Tests
{
    /// <summary>
    /// Plays BepInEx and the game for one test, as example/ does: a fresh config folder, the plugin
    /// loaded as BepInEx loads it, then the stand-in world. Dispose unloads everything.
    /// </summary>
    internal sealed class Host : IDisposable, ILogListener
    {
        internal readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "fieldfilleting-" + Guid.NewGuid().ToString("N"));
        internal readonly List<string> Warnings = new List<string>();
        internal Plugin Plugin;
        internal World World;

        internal Host(bool world = true, Action<string> beforeLoad = null)
        {
            Directory.CreateDirectory(ConfigPath);
            Paths.ConfigPath = ConfigPath;
            UnityEngine.Random.InitState(1);
            BepInEx.Logging.Logger.Listeners.Add(this);
            beforeLoad?.Invoke(ConfigPath);
            Load();
            if (world) World = World.Create();
        }

        internal string CfgPath => Path.Combine(ConfigPath, "lanvara.fieldfilleting.cfg");
        internal string YamlPath => Path.Combine(ConfigPath, "FieldFilleting", "fillet.yaml");
        internal Plugin Load() => Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        internal void Unload() => UnityEngine.Object.Destroy(Plugin.gameObject);

        /// <summary>
        /// A local player holding the given items in the inventory; the crafting panel is open.
        /// </summary>
        internal Player Player(params string[] items)
        {
            Player player = World.SpawnPlayer();
            foreach (string item in items) World.Give(player, item);
            World.Gui.Show();
            Frames(1);
            return player;
        }

        internal List<Recipe> Offered() => World.Gui.GetAvailableRecipes().Select(pair => pair.Recipe).ToList();
        internal Recipe HandRecipe() => Offered().FirstOrDefault(recipe => recipe.name == "FieldFilleting_HandFilleting");
        internal static int Count(Player player, string token) => player.GetInventory().CountItems(token);
        internal void Frames(int count) => World.Frames(count);

        /// <summary>
        /// Drives frames in real time until the condition holds, for the file watchers' debounce.
        /// </summary>
        internal bool Until(Func<bool> condition, int milliseconds = 6000)
        {
            for (DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds); DateTime.UtcNow < end; Thread.Sleep(25))
            {
                EngineLoop.Frame(0.025f);
                if (condition()) return true;
            }
            return false;
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if (eventArgs.Level == LogLevel.Warning) Warnings.Add(eventArgs.Data?.ToString());
        }

        public void Dispose()
        {
            EngineLoop.Clear();
            BepInEx.Logging.Logger.Listeners.Remove(this);
            try { Directory.Delete(ConfigPath, true); } catch (IOException) { }
        }
    }
}

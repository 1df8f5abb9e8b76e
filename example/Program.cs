// The start: plays BepInEx and the game in a few lines. It sets the config folder, loads the plugin
// as BepInEx does, builds the stand-in world, drives frames, and lets one local player fillet a fish
// by hand.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using FishGrazingAsImGoing;
using UnityEngine;

Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
World world = World.Create();
Player player = world.SpawnPlayer();
world.Give(player, "KnifeFlint");
world.Give(player, "Fish1");
world.Gui.Show();
World.Frames(2);

Recipe byHand = world.Gui.GetAvailableRecipes().Select(pair => pair.Recipe).First(recipe => recipe.m_craftingStation == null);
Console.WriteLine($"Offered by hand: {byHand.name}, one of {byHand.m_resources.Length} fish makes {byHand.m_amount} {Localization.instance.Localize(byHand.m_item.m_itemData.m_shared.m_name)}");
Console.WriteLine("Crafting started: " + world.Craft(byHand));
World.Frames(30);
foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
    Console.WriteLine($"Inventory: {Localization.instance.Localize(item.m_shared.m_name)} x{item.m_stack}");
Console.WriteLine("Config: " + string.Join(", ", Directory.GetFileSystemEntries(Paths.ConfigPath, "*", SearchOption.AllDirectories).Select(path => Path.GetRelativePath(Paths.ConfigPath, path))));
EngineLoop.Clear();

/*
 * Exercises the plugin with unique fillets switched on, where each fish has its own fillet item
 * and its own prep-table and hand recipes. Switching the setting off falls back to the single
 * Recipe_FishRaw. Every test builds its world through Unique, then advances it with Frames or
 * polls with Until while a hot-reloaded file takes effect. The YAML catalogue, legacy migration,
 * icon files, cooking-station conversions and one-time recipe announcements are each checked
 * against what the player's items and placed stations report.
 */
using System;
using System.IO;
using System.Linq;
using FishGrazingAsImGoing;
using UnityEngine;
using Xunit;

namespace FieldFilleting.Tests
{
    public class UniqueFilletTests
    {
        private const string Fillet = "dbff_RawFish_Fish1", Token = "$fgagi_rawfish_Fish1";

        // The plugin loaded with unique fillets on, then the world built, as the game does.
        private static Host Unique(Action<string> beforeLoad = null)
        {
            var host = new Host(false, beforeLoad);
            ModSettings.UniqueFillets.Value = true;
            host.World = World.Create();
            return host;
        }

        /// <summary>
        /// Names of the currently offered recipes, in offered order, so whole lists can be compared
        /// at once.
        /// </summary>
        private static string[] Names(Host host) => host.Offered().Select(recipe => recipe.name).ToArray();

        /// <summary>
        /// Selects the recipe by its position in the offered list and waits one frame, so the GUI
        /// has refreshed its hint before it is read.
        /// </summary>
        private static string Hint(Host host, Recipe recipe)
        {
            host.World.Gui.SetRecipe(host.Offered().IndexOf(recipe), false);
            host.Frames(1);
            return host.World.Gui.m_recipeHint;
        }

        /// <summary>
        /// First throws when the player holds no fillet, so callers must give one before asking for
        /// it.
        /// </summary>
        private static ItemDrop.ItemData Item(Player player) =>
            player.GetInventory().GetAllItems().First(item => item.m_shared.m_name == Token);

        [Fact]
        public void FilletsAreRegisteredAndOfferedPerFishAtTheTableAndByHand()
        {
            using var host = Unique();
            foreach (string fish in World.Fish)
            {
                // Each fillet is reachable under its dbff_ name in both ObjectDB and the scene,
                // and the FGAGI_ name resolves to the very same prefab object.
                GameObject prefab = host.World.ObjectDB.GetItemPrefab("dbff_RawFish_" + fish);
                Assert.NotNull(prefab);
                Assert.Same(prefab, host.World.Scene.GetPrefab("dbff_RawFish_" + fish));
                Assert.Same(prefab, host.World.ObjectDB.GetItemPrefab("FGAGI_RawFish_" + fish));
                Assert.Same(prefab, host.World.Scene.GetPrefab("FGAGI_RawFish_" + fish));
            }
            Player player = host.Player("KnifeFlint", "Fish1", "Fish2");
            // Standing at a placed prep table makes the table recipes the ones on offer.
            player.SetCraftingStation(host.World.Place<CraftingStation>("piece_preptable"));
            host.World.Gui.Show();
            Assert.Equal(new[] { "FieldFilleting_TableFilleting_Fish1", "FieldFilleting_TableFilleting_Fish2" }, Names(host));
            Recipe table = host.Offered()[0];
            // An empty hint for a per-fish recipe, against the shared recipe's hint checked
            // further down.
            Assert.Equal("", Hint(host, table));
            Assert.True(host.World.Craft(table));
            host.Frames(30);
            Assert.Equal(1, Host.Count(player, Token));
            Assert.Equal(0, Host.Count(player, "$animal_fish1"));

            // Switching the setting off at runtime, with two frames to apply it, replaces both
            // per-fish recipes with the single shared one, whose hint says any one fish will do.
            ModSettings.UniqueFillets.Value = false;
            host.Frames(2);
            Assert.Equal(new[] { "Recipe_FishRaw" }, Names(host));
            Assert.Equal("Requires only one of the ingredients", Hint(host, host.Offered()[0]));

            ModSettings.UniqueFillets.Value = true;
            // With no station set, the hand recipes are offered instead; index 1 is Fish2's, so
            // the crafted fillet carries the Fish2 token.
            player.SetCraftingStation(null);
            host.World.Gui.Show();
            Assert.Equal(new[] { "FieldFilleting_HandFilleting_Fish1", "FieldFilleting_HandFilleting_Fish2" }, Names(host));
            Recipe hand = host.Offered()[1];
            Assert.Equal("", Hint(host, hand));
            Assert.True(host.World.Craft(hand));
            host.Frames(30);
            Assert.Equal(1, Host.Count(player, "$fgagi_rawfish_Fish2"));
            Assert.Empty(host.Warnings);
        }

        [Fact]
        public void PrefabNameApiNamesTheFilletAndRejectsAnEmptyName()
        {
            Assert.Equal(Fillet, FilletApi.GetPrefabName("Fish1"));
            Assert.Throws<ArgumentException>(() => FilletApi.GetPrefabName(""));
        }

        [Fact]
        public void SavedYamlReachesTheItemAndTheCookingStationAndAnInvalidSaveKeepsIt()
        {
            using var host = Unique();
            Player player = host.Player("Fish1");
            // A stack of 2 fillets, so with weightPerUnit 0.25 the item weighs 2 × 0.25 = 0.5.
            host.World.Give(player, Fillet, 2);
            var station = host.World.Place<CookingStation>("piece_cookingstation");
            File.WriteAllText(host.YamlPath, "dbff_RawFish_Fish1:\n  displayName: \"Perch fillet\"\n  description: Fresh\n" +
                "  useModel: FishRaw\n  weightPerUnit: 0.25\n  PrefabnameCooked: KnifeFlint\n");
            ItemDrop.ItemData item = Item(player);
            // The file is written while the world runs, so the test polls until the reload has
            // renamed the held item.
            Assert.True(host.Until(() => Localization.instance.Localize(item.m_shared.m_name) == "Perch fillet"));
            Assert.StartsWith("Fresh\nWeight: 0.5", ItemDrop.ItemData.GetTooltip(item, 1, false, 0f));
            Assert.Equal(0.5f, item.GetWeight());
            // PrefabnameCooked redirects the cooking station's output for this fillet to
            // KnifeFlint.
            Assert.Equal("KnifeFlint", station.GetItemConversion(Fillet).m_to.name);

            // A syntax error, and a catalogue over the 32 KiB that is synchronized to clients.
            foreach ((string invalid, string reason) in new[] { ("dbff_RawFish_Fish1:\n  weightPerUnit: heavy\n", "YAML line 2"),
                (string.Concat(World.Fish.Select(fish => "dbff_RawFish_" + fish + ":\n  description: " + new string('x', 3000) + "\n")), "32 KiB") })
            {
                File.WriteAllText(host.YamlPath, invalid);
                // Each bad file must produce a warning naming both the fallback and its reason,
                // after which name, weight and cooking output still match the earlier valid
                // catalogue.
                Assert.True(host.Until(() => host.Warnings.Any(w => w.Contains("keeping the last valid catalog") && w.Contains(reason))));
                Assert.Equal("Perch fillet", Localization.instance.Localize(item.m_shared.m_name));
                Assert.Equal(0.5f, item.GetWeight());
                Assert.Equal("KnifeFlint", station.GetItemConversion(Fillet).m_to.name);
            }
        }

        [Fact]
        public void LegacyFilletYamlIsMigratedAndBackedUp()
        {
            // The hook writes a legacy list-form file into the config folder before the plugin
            // loads, so migration runs during startup.
            using var host = Unique(config => File.WriteAllText(Path.Combine(config, "FieldFilleting.Fillets.yaml"),
                "- Prefabname: FGAGI_RawFish_Fish1\n  Title: Old perch\n  Weight: 2\n"));
            string folder = Path.GetDirectoryName(host.YamlPath);
            // The legacy file is moved out of the config folder, a .bak copy is kept beside the
            // YAML, and its Title is rewritten as the keyed displayName.
            Assert.False(File.Exists(Path.Combine(host.ConfigPath, "FieldFilleting.Fillets.yaml")));
            Assert.True(File.Exists(Path.Combine(folder, "FieldFilleting.Fillets.yaml.bak")));
            Assert.Contains("dbff_RawFish_Fish1:\n  displayName: \"Old perch\"", File.ReadAllText(host.YamlPath));
            Player player = host.Player();
            host.World.Give(player, Fillet);
            Assert.Equal("Old perch", Localization.instance.Localize(Item(player).m_shared.m_name));
            // A single fillet, so the migrated Weight of 2 is the whole item's weight.
            Assert.Equal(2f, Item(player).GetWeight());
            Assert.Empty(host.Warnings);
        }

        [Fact]
        public void IconFileBecomesTheFilletsIconUntilItIsDeleted()
        {
            using var host = Unique();
            Player player = host.Player();
            host.World.Give(player, Fillet);
            ItemDrop.ItemData item = Item(player);
            Sprite standard = item.GetIcon();
            // Icons are looked up by prefab name as a PNG in this folder.
            string icons = Path.Combine(host.ConfigPath, "FieldFilleting", "icons"), png = Path.Combine(icons, Fillet + ".png");
            File.WriteAllBytes(png, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13,
                0x49, 0x48, 0x44, 0x52, 0, 0, 0, 32, 0, 0, 0, 16 });
            // Polled because the icon is picked up from the file while the world runs; the test
            // expects a 32-pixel-wide texture from the written file.
            Assert.True(host.Until(() => item.GetIcon() != standard));
            Assert.Equal(32, item.GetIcon().texture.width);
            File.Delete(png);
            // Deleting the file brings back the very same default sprite.
            Assert.True(host.Until(() => item.GetIcon() == standard));
            Assert.Empty(host.Warnings);
        }

        [Fact]
        public void CookingStationCooksEveryFilletButLeavesAnOccupiedInputAlone()
        {
            using var host = Unique();
            var station = host.World.Place<CookingStation>("piece_cookingstation");
            // With no catalogue entry, every fillet cooks to FishCooked.
            foreach (string fish in World.Fish)
                Assert.Equal("FishCooked", station.GetItemConversion("dbff_RawFish_" + fish).m_to.name);

            // A conversion added to the station prefab itself for one fillet stays the only one
            // for that fillet and keeps its Fish2 output, while the other fillets still cook to
            // FishCooked.
            var prefab = host.World.Prefab("piece_cookingstation").GetComponent<CookingStation>();
            prefab.m_conversion.Add(new CookingStation.ItemConversion
            {
                m_from = host.World.Prefab(Fillet).GetComponent<ItemDrop>(),
                m_to = host.World.Prefab("Fish2").GetComponent<ItemDrop>()
            });
            var other = host.World.Place<CookingStation>("piece_cookingstation");
            Assert.Single(other.m_conversion, conversion => conversion.m_from.name == Fillet);
            Assert.Equal("Fish2", other.GetItemConversion(Fillet).m_to.name);
            Assert.Equal("FishCooked", other.GetItemConversion("dbff_RawFish_Fish2").m_to.name);
        }

        [Fact]
        public void LearningAFishWithAKnifeAnnouncesItsFilletsOncePerCharacter()
        {
            using var host = Unique();
            Player player = host.Player("KnifeFlint");
            host.World.Give(player, "Fish1");
            host.Frames(20);
            var shown = host.World.Hud.m_unlockQueue;
            // One announcement per filleting recipe: hand filleting and the prep table.
            Assert.Equal(2, shown.Count);
            Assert.All(shown, message => Assert.Equal("$msg_newrecipe", message.topic));
            Assert.Contains(shown, message => message.description == Token + " (Hand filleting)");
            Assert.Contains(shown, message => message.description == Token + " ($piece_preptable)");
            // The record of announced fillets lives in the player's custom data under this key.
            Assert.Contains(FilletDiscovery.SaveKey, player.m_customData.Keys);

            // After a save and load round trip, and for a second player loaded from the same save,
            // nothing new is announced, so the count stays at 2.
            var saved = new ZPackage();
            player.Save(saved);
            player.Load(new ZPackage(saved.GetArray()));
            host.World.Give(player, "Fish1");
            host.Frames(20);
            Player next = host.World.SpawnPlayer();
            next.Load(new ZPackage(saved.GetArray()));
            host.World.Give(next, "KnifeFlint");
            host.Frames(20);
            Assert.Equal(2, shown.Count);

            // A character without that saved record is told again, adding 2 more messages for 4.
            Player fresh = host.World.SpawnPlayer();
            host.World.Give(fresh, "KnifeFlint");
            host.World.Give(fresh, "Fish1");
            host.Frames(20);
            Assert.Equal(4, shown.Count);
        }
    }
}

/*
 * These tests load and unload the plugin through Host and read back what it leaves on disk and in
 * memory. They cover four areas: the files a first start writes and a second start keeps,
 * migration of the older cfg file, normalizing of the tool list, and the tooltip hint. They also
 * check that unloading removes every Harmony patch and stops both file watchers. The helpers read
 * cfg values as plain text lines and find items by shared name.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using FishGrazingAsImGoing;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace FieldFilleting.Tests
{
    public class PluginStartTests
    {
        /// <summary>
        /// The nine keys that a first start must write to the cfg file.
        /// </summary>
        private static readonly string[] Keys = { "Filleting tools", "Unique fillets", "Yield multiplier",
            "Cancel on movement", "Action animation", "Visual effect", "Disable sound", "Add to tooltip", "Tooltip text" };

        /// <summary>
        /// Finds the one line starting with "key =" and returns the trimmed rest. For example,
        /// "Yield multiplier = 1" drops 16 + 2 characters, which leaves " 1" and then "1". The
        /// result is null when the key is missing, and the call throws when the key appears twice.
        /// </summary>
        private static string Setting(string cfg, string key) => File.ReadAllLines(cfg)
            .Where(line => line.StartsWith(key + " =")).Select(line => line.Substring(key.Length + 2).Trim()).SingleOrDefault();

        private static ItemDrop.ItemData Item(Player player, string name) =>
            player.GetInventory().GetAllItems().First(item => item.m_shared.m_name == name);

        /// <summary>
        /// Builds tooltip text for an item with fixed arguments, so that hint checks don't depend
        /// on a shown UI.
        /// </summary>
        private static string Tooltip(ItemDrop.ItemData item) => ItemDrop.ItemData.GetTooltip(item, 1, false, 0f);

        [Fact]
        public void FirstStartWritesEverySettingCatalogueAndIconsFolderAndASecondStartKeepsEdits()
        {
            // Without a world only the plugin loads, so the files are checked just as the first
            // start left them.
            using var host = new Host(world: false);
            Assert.All(Keys, key => Assert.NotNull(Setting(host.CfgPath, key)));
            // The written fillet YAML must equal the embedded defaults resource byte for byte.
            using (Stream bundled = typeof(Plugin).Assembly.GetManifestResourceStream("FieldFilleting.FilletsDefaults"))
            using (var copy = new MemoryStream())
            {
                bundled.CopyTo(copy);
                Assert.Equal(copy.ToArray(), File.ReadAllBytes(host.YamlPath));
            }
            Assert.True(Directory.Exists(Path.Combine(host.ConfigPath, "FieldFilleting", "icons")));

            // Unloading and loading again reproduces a second game start on files the user has
            // edited.
            host.Unload();
            string cfg = File.ReadAllText(host.CfgPath).Replace("Yield multiplier = 1", "Yield multiplier = 2.5");
            // Both replacements rely on "\n" line endings and the exact default text; the later
            // asserts prove that the reload neither rewrote nor reformatted either file.
            string yaml = File.ReadAllText(host.YamlPath).Replace("Fish1:\n  displayName: \"\"", "Fish1:\n  displayName: Carp");
            File.WriteAllText(host.CfgPath, cfg);
            File.WriteAllText(host.YamlPath, yaml);
            host.Load();
            Assert.Equal(cfg, File.ReadAllText(host.CfgPath));
            Assert.Equal(yaml, File.ReadAllText(host.YamlPath));
            Assert.Equal(2.5f, ModSettings.YieldMultiplier.Value);
            Assert.Equal("Carp", FilletData.Instance.Local.Find("dbff_RawFish_Fish1").Title);
            // Neither start may log a warning.
            Assert.Empty(host.Warnings);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LegacySettingsAreCopiedOverFirstButNeverOverAnExistingFile(bool existing)
        {
            // beforeLoad runs after the config folder exists but before the plugin loads. The
            // legacy file is therefore present at first start, and in the existing case the new
            // file is present too.
            using var host = new Host(world: false, beforeLoad: config =>
            {
                File.WriteAllText(Path.Combine(config, "lanvara.FishGrazingAsImGoing.cfg"),
                    "[1 - Server]\nFilleting tools = Knives, axes\nYield multiplier = 3\n[2 - Client]\nAdd to tooltip = false\n");
                if (existing)
                    File.WriteAllText(Path.Combine(config, "lanvara.fieldfilleting.cfg"), "[1 - Server]\nYield multiplier = 0.5\n");
            });
            // Without a new file, the legacy yield of 3 and tooltip false carry over. With one,
            // the legacy file is ignored: the yield is 0.5 and the tooltip keeps its default of
            // true.
            Assert.Equal(existing ? 0.5f : 3f, ModSettings.YieldMultiplier.Value);
            Assert.Equal(existing, ModSettings.AddToTooltip.Value);
            // The legacy list is normalized on binding, and the normalized text is what the file keeps.
            Assert.Equal(existing ? "daggers" : "daggers, axes", Setting(host.CfgPath, "Filleting tools"));
            Assert.Equal(existing ? "daggers" : "daggers, axes", ModSettings.FilletingTools.Value);
        }

        [Fact]
        public void ToolsAreNormalizedAndAnUnknownNameKeepsTheToolsInForce()
        {
            using var host = new Host();
            Player player = host.Player("KnifeFlint", "Fish1");
            ItemDrop.ItemData knife = Item(player, "$item_knife_flint");
            // "Daggers, knives" is expected to collapse to "daggers", with case folded and
            // "knives" merged into the same name, both in the entry and in the file.
            ModSettings.FilletingTools.Value = "Daggers, knives";
            host.Frames(2);
            Assert.Equal("daggers", ModSettings.FilletingTools.Value);
            Assert.Equal("daggers", Setting(host.CfgPath, "Filleting tools"));
            Assert.NotNull(host.HandRecipe());

            // Spaces are trimmed and case is folded; with only axes allowed, the knife no longer
            // offers the recipe.
            ModSettings.FilletingTools.Value = " AXES ";
            host.Frames(2);
            Assert.Equal("axes", ModSettings.FilletingTools.Value);
            Assert.Null(host.HandRecipe());

            // "sporks" is unknown, so the tools last in force, axes only, stay applied. As a
            // result the knife stays ineligible and Axes still matches.
            ModSettings.FilletingTools.Value = "daggers, sporks";
            host.Frames(2);
            Assert.False(Filleting.IsEligibleTool(knife));
            Assert.True(ToolCategories.Matches(Skills.SkillType.Axes));
            Assert.Null(host.HandRecipe());
        }

        [Fact]
        public void OnlyToolTooltipsEndWithTheHintAndOnlyWhileItIsOn()
        {
            using var host = new Host();
            Player player = host.Player("KnifeFlint", "Fish1", "FishRaw");
            ItemDrop.ItemData knife = Item(player, "$item_knife_flint");
            // Only tools get the hint at the end of their tooltip; fish and raw fish get none.
            Assert.EndsWith("Can be used to fillet fish", Tooltip(knife));
            Assert.DoesNotContain("fillet fish", Tooltip(Item(player, "$animal_fish1")));
            Assert.DoesNotContain("fillet fish", Tooltip(Item(player, "$item_fish_raw")));

            // An open tooltip follows the tool set on the next frame, both ways.
            ModSettings.FilletingTools.Value = "daggers, axes";
            // The axe exists only in memory and is given the Axes skill type. It is shown through
            // InventoryGrid into a UITooltip whose m_shown text is expected to follow later tool
            // changes.
            var axe = new ItemDrop.ItemData { m_shared = { m_name = "$item_axe_flint",
                m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_skillType = Skills.SkillType.Axes } };
            UITooltip open = new GameObject("Tooltip").AddComponent<UITooltip>();
            new GameObject("Grid").AddComponent<InventoryGrid>().CreateItemTooltip(axe, open);
            // No frame is needed here because axes are already in the tool set when the tooltip is
            // built.
            Assert.EndsWith("Can be used to fillet fish", open.m_shown);
            ModSettings.FilletingTools.Value = "daggers";
            host.Frames(1);
            Assert.DoesNotContain("fillet fish", open.m_shown);
            ModSettings.FilletingTools.Value = "daggers, axes";
            host.Frames(1);
            Assert.EndsWith("Can be used to fillet fish", open.m_shown);

            ModSettings.AddToTooltip.Value = false;
            // With the hint setting off, a freshly built tooltip has no hint, with no frame
            // needed.
            Assert.DoesNotContain("fillet fish", Tooltip(knife));
        }

        // Harmony keeps listing a method once patched, with no patches left on it, so the owners tell.
        private static MethodBase[] Patched() =>
            Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method)?.Owners.Count > 0).ToArray();

        [Fact]
        public void UnloadRemovesEveryPatchAndStopsTheFileWatchers()
        {
            using var host = new Host();
            host.Frames(2);
            FilletData fillets = FilletData.Instance;
            FilletIcons icons = FilletIcons.Instance;
            // The private watcher fields are read through the instances captured above, because
            // Instance is nulled on unload.
            FieldInfo filletWatcher = AccessTools.Field(typeof(FilletData), "watcher");
            FieldInfo iconWatcher = AccessTools.Field(typeof(FilletIcons), "watcher");
            Assert.NotEmpty(Patched());
            Assert.NotNull(filletWatcher.GetValue(fillets));
            Assert.NotNull(iconWatcher.GetValue(icons));

            host.Unload();
            // After unload, no method still has a patch owner.
            Assert.Empty(Patched());
            Assert.Null(FilletData.Instance);
            Assert.Null(FilletIcons.Instance);
            // The watchers of the old instances are cleared as well, not just the static Instance
            // references.
            Assert.Null(filletWatcher.GetValue(fillets));
            Assert.Null(iconWatcher.GetValue(icons));
        }
    }
}

/*
 * Checks that creating a Host writes both the config and YAML files, and that a hand recipe turns
 * the player's single Fish1 into one raw fish without any warning.
 */
using System.IO;
using Xunit;

namespace FieldFilleting.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadedPluginWritesItsFilesAndFilletsAFishByHand()
        {
            using var host = new Host();
            Assert.True(File.Exists(host.CfgPath));
            Assert.True(File.Exists(host.YamlPath));
            Player player = host.Player("KnifeFlint", "Fish1");
            Assert.True(host.World.Craft(host.HandRecipe()));
            host.Frames(30);
            Assert.Equal(0, Host.Count(player, "$animal_fish1"));
            Assert.Equal(1, Host.Count(player, "$item_fish_raw"));
            Assert.Empty(host.Warnings);
        }
    }
}

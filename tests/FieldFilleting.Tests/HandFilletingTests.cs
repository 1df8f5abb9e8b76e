/*
 * These tests check the crafting path that turns a fish into raw fish by hand, away from any
 * table. Each test builds its own Host and takes a player from it, who holds the named items and
 * has the crafting panel open. A test then changes ModSettings entries or recipe flags and
 * advances frames so the offered recipe list can update. Its checks cover inventory counts by
 * shared-name token, whether the hand recipe is offered, and the Cooking and Crafting skill
 * levels.
 */
using System;
using System.Linq;
using FishGrazingAsImGoing;
using UnityEngine;
using Xunit;
using SkillType = Skills.SkillType;

namespace FieldFilleting.Tests
{
    public class HandFilletingTests
    {
        /// <summary>
        /// Fish and Raw are the m_shared.m_name tokens that CountItems matches, and Knife is the
        /// token that RemoveItem takes; Give takes prefab names such as "Fish1" instead.
        /// </summary>
        private const string Fish = "$animal_fish1", Raw = "$item_fish_raw", Knife = "$item_knife_flint";

        /// <summary>
        /// Checks Cooking and Crafting together. With 0 after a hand fillet, the check shows that
        /// the hand path left both skills unchanged; with 1 after a table craft, it shows that the
        /// game recipe still raises them.
        /// </summary>
        private static void Skills(Player player, float level)
        {
            Assert.Equal(level, player.GetSkills().GetSkillLevel(SkillType.Cooking));
            Assert.Equal(level, player.GetSkills().GetSkillLevel(SkillType.Crafting));
        }

        // Stands at the preparation table and reopens the crafting panel.
        private static void AtTable(Host host, Player player)
        {
            player.SetCraftingStation(host.World.Place<CraftingStation>("piece_preptable"));
            host.World.Gui.Show();
            host.Frames(1);
        }

        [Fact]
        public void HandFilletMakesRawFishWithoutSkillWhileTableCraftRaisesSkills()
        {
            using var host = new Host();
            Player player = host.Player("KnifeFlint", "Fish1", "Fish2");
            Recipe hand = host.HandRecipe();
            Assert.NotNull(hand);
            // A null station is what lets the hand copy be crafted without a table.
            Assert.Null(hand.m_craftingStation);
            Assert.True(host.World.Craft(hand));
            // Thirty frames give the craft time to complete, since the counts below are read only
            // afterwards.
            host.Frames(30);
            Assert.Equal(1, Host.Count(player, Raw));
            // Either fish may be used up, so the test requires only that their sum drops from two
            // to one.
            Assert.Equal(1, Host.Count(player, Fish) + Host.Count(player, "$animal_fish2"));
            Skills(player, 0f);

            AtTable(host, player);
            // At a table the hand copy is withdrawn, and only the game's own raw-fish recipe
            // remains to craft.
            Assert.Null(host.HandRecipe());
            Assert.True(host.World.Craft(host.World.RawFishRecipe));
            host.Frames(30);
            Assert.Equal(2, Host.Count(player, Raw));
            Skills(player, 1f);
        }

        [Fact]
        public void HandRecipeNeedsAKnownFishAToolOfTheSetSkillAndTheGameRecipe()
        {
            using var host = new Host();
            Player player = host.Player("KnifeFlint");
            Assert.Null(host.HandRecipe());
            // A knife alone offers nothing; Fish5 shows that any listed fish, not only Fish1,
            // brings the recipe.
            host.World.Give(player, "Fish5");
            host.Frames(1);
            Assert.NotNull(host.HandRecipe());
            // The flint knife is accepted only while "daggers" is in the tool set, so "axes"
            // removes the recipe.
            ModSettings.FilletingTools.Value = "axes";
            host.Frames(1);
            Assert.Null(host.HandRecipe());
            // Fish are no tools, though their skill type is the game's default, Swords.
            ModSettings.FilletingTools.Value = "swords";
            host.Frames(1);
            Assert.Null(host.HandRecipe());
            ModSettings.FilletingTools.Value = "daggers";
            host.Frames(1);
            Assert.NotNull(host.HandRecipe());
            // The game's raw-fish recipe disabled (by the game or a mod): the hand copy goes too.
            host.World.RawFishRecipe.m_enabled = false;
            // No frame follows Show, so the recipe list is expected to rebuild as the panel is
            // shown.
            host.World.Gui.Show();
            Assert.Null(host.HandRecipe());
            host.World.RawFishRecipe.m_enabled = true;
            // Without its only tool, the player loses the recipe again on the next frame.
            player.GetInventory().RemoveItem(Knife, 1);
            host.Frames(1);
            Assert.Null(host.HandRecipe());
        }

        [Fact]
        public void DroppingTheLastKnifeCancelsTheHandCraft()
        {
            using var host = new Host();
            Player player = host.Player("Fish1");
            host.World.Give(player, "KnifeFlint", 2);
            host.Frames(1);
            Assert.True(host.World.Craft(host.HandRecipe()));
            host.Frames(5);
            player.GetInventory().RemoveItem(Knife, 1);
            // There is no frame between removal and check, so cancelling must happen as the
            // inventory changes; one knife remaining still counts as a tool.
            Assert.True(host.World.Gui.IsCrafting());
            player.GetInventory().RemoveItem(Knife, 1);
            Assert.False(host.World.Gui.IsCrafting());
            host.Frames(30);
            Assert.Equal(1, Host.Count(player, Fish));
            Assert.Equal(0, Host.Count(player, Raw));
        }

        [Fact]
        public void UniqueFilletsStopRawFishOnlyWhileTheGameRecipeTakesAnyOneFish()
        {
            using var host = new Host();
            Player player = host.Player("KnifeFlint", "Fish1");
            Assert.True(host.World.Craft(host.HandRecipe()));
            host.Frames(5);
            // Unique fillets are switched on mid-craft, after five frames, and the expected result
            // is that the fish is kept and no raw fish is made.
            ModSettings.UniqueFillets.Value = true;
            host.Frames(30);
            Assert.Equal(1, Host.Count(player, Fish));
            Assert.Equal(0, Host.Count(player, Raw));
            Assert.Null(host.HandRecipe());
            AtTable(host, player);
            // While fillets are unique, the game's one-fish raw-fish recipe is hidden at the table
            // as well.
            Assert.DoesNotContain(host.World.RawFishRecipe, host.Offered());
            // A raw-fish recipe that takes every fish has no one-fish fillets to give instead.
            host.World.RawFishRecipe.m_requireOnlyOneIngredient = false;
            host.World.Gui.Show();
            Assert.Contains(host.World.RawFishRecipe, host.Offered());
            player.SetCraftingStation(null);
            host.World.Gui.Show();
            Assert.NotNull(host.HandRecipe());
        }

        [Theory]
        [InlineData(2f, 2)]
        [InlineData(0.01f, 0)]
        public void YieldMultiplierScalesTheOutputAndNothingIsAFumble(float multiplier, int made)
        {
            using var host = new Host();
            ModSettings.YieldMultiplier.Value = multiplier;
            Player player = host.Player("KnifeFlint", "Fish1");
            Assert.True(host.World.Craft(host.HandRecipe()));
            host.Frames(30);
            Assert.Equal(0, Host.Count(player, Fish));
            Assert.Equal(made, Host.Count(player, Raw));
            // Rows: 2 doubles one raw fish to two, and 0.01 rounds down to nothing. The HUD shows
            // a "fumbled" message exactly when nothing is made.
            Assert.Equal(made == 0, host.World.Hud.m_messages.Any(message => message.Contains("fumbled")));
        }

        [Fact]
        public void ClientWaitingForServerSettingsIsOfferedNoHandRecipe()
        {
            using var host = new Host();
            // A ZNet that is not a server and has one peer puts the plugin in the client role. The
            // other RPC end is discarded, so no settings ever arrive, and CanFillet stays false.
            ZNet net = new GameObject("_ZNet").AddComponent<ZNet>();
            net.m_isServer = false;
            ZRpc.Connect(out ZRpc client, out _);
            net.OnNewConnection(new ZNetPeer(client, true));
            host.Player("KnifeFlint", "Fish1");
            Assert.Null(host.HandRecipe());
            Assert.False(SettingsNetwork.CanFillet);
        }

        [Fact]
        public void AFilletCraftThatThrowsStillEndsSoLaterCraftsRaiseSkills()
        {
            using var host = new Host();
            // The thrown craft stays due and finishes with the next fish once the fault is gone.
            Player player = host.Player("KnifeFlint", "Fish1", "Fish2", "Fish3");
            // A second inventory-changed handler that throws, so that the craft's inventory update
            // fails partway.
            Action fail = () => throw new InvalidOperationException("another mod");
            player.GetInventory().m_onChanged += fail;
            Assert.True(host.World.Craft(host.HandRecipe()));
            Assert.Throws<InvalidOperationException>(() => host.Frames(30));
            player.GetInventory().m_onChanged -= fail;
            // The exception escapes Frames, yet the active craft record must already be cleared,
            // or later crafts would still be treated as fillets.
            Assert.Null(CraftPatch.Active);

            AtTable(host, player);
            Assert.True(host.World.Craft(host.World.RawFishRecipe));
            host.Frames(30);
            // The table craft raising both skills to 1 shows that nothing from the failed fillet
            // still suppresses skill gain.
            Skills(player, 1f);
        }
    }
}

/*
 * Each test builds a Host, which is disposed when the test ends, gives a player a flint knife and
 * raw Fish1 items, starts a hand craft of the recipe from HandRecipe, and then runs frames. The
 * tests check three things: moving, jumping or drawing a weapon cancels the craft, the crafting
 * pose shows on the animation controller, and a blood effect appears at the hands. Changing
 * ModSettings values in the middle of a test also shows which Harmony patches registered under the
 * Actions owner get installed or removed.
 */
using System.Linq;
using FishGrazingAsImGoing;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace FieldFilleting.Tests
{
    public class ActionHookTests
    {
        private const string Actions = "lanvara.fieldfilleting.actions";

        /// <summary>
        /// True while any patched method lists Actions among its owners, so it is false only once
        /// every action hook is removed.
        /// </summary>
        private static bool AnyHook() =>
            Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains(Actions));

        /// <summary>
        /// Matches on the declaring type's simple name and the method name, so a patch on any
        /// overload counts.
        /// </summary>
        private static bool Hooked(string type, string method) => Harmony.GetAllPatchedMethods().Any(m =>
            m.DeclaringType.Name == type && m.Name == method && Harmony.GetPatchInfo(m).Owners.Contains(Actions));

        /// <summary>
        /// Only the x of the movement vector and the jump flag vary; every other control flag is
        /// false.
        /// </summary>
        private static void Move(Player player, float x, bool jump = false) =>
            player.SetControls(new Vector3(x, 0, 0), false, false, false, false, false, false, jump, false, false, false);

        // The pose as the controller shows it: the station animation while crafting, else 0.
        private static int Pose(Player player, bool integer)
        {
            ZSyncAnimation animation = player.GetZAnim();
            // Some controllers make "crafting" an Int parameter that holds the station number, and
            // this reads it directly; otherwise the Bool gates the Int "crafting_station".
            if (integer) return animation.GetInt("crafting");
            return animation.GetBool("crafting") ? animation.GetInt("crafting_station") : 0;
        }

        /// <summary>
        /// Builds the inventory list, for example fish = 2 gives KnifeFlint, Fish1, Fish1.
        /// </summary>
        private static Player Fisher(Host host, int fish = 1) =>
            host.Player(new[] { "KnifeFlint" }.Concat(Enumerable.Repeat("Fish1", fish)).ToArray());

        // Starts a hand craft and lets it run a few frames.
        private static void Craft(Host host, int frames = 3)
        {
            // Fails the test unless the craft actually started.
            Assert.True(host.World.Craft(host.HandRecipe()));
            host.Frames(frames);
        }

        /// <summary>
        /// First throws if the player holds no flint knife.
        /// </summary>
        private static void Equip(Player player) => Assert.True(player.EquipItem(
            player.GetInventory().GetAllItems().First(item => item.m_shared.m_name == "$item_knife_flint")));

        /// <summary>
        /// With x = 1 the movement cancels the craft; a jump alone also cancels; standing still
        /// lets it finish. A cancelled craft keeps the fish, and a finished one turns it into raw
        /// fish.
        /// </summary>
        [Theory]
        [InlineData(1f, false, true, true)]
        [InlineData(0f, true, false, true)] // the cancel option alone, without the animation's hooks
        [InlineData(0f, false, true, false)]
        public void MovingOrJumpingCancelsAHandCraftStandingStillLetsItFinish(float x, bool jump, bool animation, bool cancelled)
        {
            using var host = new Host();
            ModSettings.ActionAnimation.Value = animation;
            Player player = Fisher(host);
            Craft(host);
            Move(player, x, jump);
            Assert.Equal(!cancelled, host.World.Gui.IsCrafting());
            host.Frames(25);
            Assert.Equal(cancelled ? 1 : 0, Host.Count(player, "$animal_fish1"));
            Assert.Equal(cancelled ? 0 : 1, Host.Count(player, "$item_fish_raw"));
        }

        [Fact]
        public void DriftWithinTheToleranceOfTheStartingPointKeepsTheCraftMoreCancelsIt()
        {
            using var host = new Host();
            Player player = Fisher(host);
            Craft(host);
            // After 0.04 of drift the craft is still within tolerance; a second step makes 0.08
            // from the start and cancels it, so the tolerance lies between those two values.
            player.transform.position += new Vector3(0.04f, 0, 0);
            host.Frames(1);
            Assert.True(host.World.Gui.IsCrafting());
            player.transform.position += new Vector3(0.04f, 0, 0);
            host.Frames(1);
            Assert.False(host.World.Gui.IsCrafting());
        }

        [Fact]
        public void OptionsRefreshTheHooksOnlyWhenTheInstalledSetChanges()
        {
            using var host = new Host();
            Player player = Fisher(host);
            Craft(host);
            // The animation keeps the movement hooks, so this changes nothing, not even the pose.
            ModSettings.CancelOnMovement.Value = false;
            Assert.True(Hooked("ZSyncAnimation", "SetBool"));
            Assert.Equal(1, Pose(player, false));
            // Cancel on movement is already off, so turning the animation off leaves no reason for
            // any hook; all hooks go and the pose drops to 0.
            ModSettings.ActionAnimation.Value = false;
            Assert.False(AnyHook());
            Assert.Equal(0, Pose(player, false));
            // With nothing left to cancel it, the craft finishes even though the player walks past
            // x = 1.
            Move(player, 1f);
            host.Frames(25);
            Assert.True(player.transform.position.x > 1f);
            Assert.Equal(1, Host.Count(player, "$item_fish_raw"));
            // Turning cancel back on reinstalls only the movement hook, not the animation's
            // SetBool hook.
            ModSettings.CancelOnMovement.Value = true;
            Assert.True(Hooked("Player", "SetControls"));
            Assert.False(Hooked("ZSyncAnimation", "SetBool"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)] // a controller whose "crafting" parameter is the station number
        public void HandCraftHoldsTheCraftingPoseUntilItEndsOrTheInventoryCloses(bool integer)
        {
            using var host = new Host();
            Player player = Fisher(host, 2);
            // The parameter type is switched before the craft, so the mod has to write the pose as
            // an Int.
            if (integer) player.GetZAnim().m_parameters["crafting"] = AnimatorControllerParameterType.Int;
            Craft(host);
            Assert.Equal(1, Pose(player, integer));
            host.Frames(25);
            Assert.Equal(1, Host.Count(player, "$item_fish_raw"));
            Assert.Equal(0, Pose(player, integer));
            Craft(host);
            Assert.Equal(1, Pose(player, integer));
            // Closing the inventory both ends the craft and clears the pose at once.
            host.World.Gui.Hide();
            Assert.Equal(0, Pose(player, integer));
            Assert.False(host.World.Gui.IsCrafting());
        }

        [Fact]
        public void HeldItemsArePutAwayBeforeThePoseAndDrawingOneAgainCancels()
        {
            using var host = new Host();
            Player player = Fisher(host, 2);
            Equip(player);
            Craft(host);
            // The held knife is put away as the craft starts, but the pose only appears two frames
            // later.
            Assert.Null(player.GetRightItem());
            Assert.Equal(0, Pose(player, false));
            host.Frames(2);
            Assert.Equal(1, Pose(player, false));
            host.Frames(25);
            Equip(player);
            Craft(host, 1);
            // Drawing the knife during the second craft cancels it, so of the two fish the second
            // one stays in the inventory.
            Equip(player);
            host.Frames(1);
            Assert.False(host.World.Gui.IsCrafting());
            Assert.Equal(1, Host.Count(player, "$animal_fish1"));
        }

        [Fact]
        public void DedicatedServerInstallsNoActionHooks()
        {
            using var host = new Host();
            Assert.True(AnyHook());
            // The ZNet is marked as a dedicated server, and one frame later every action hook is
            // gone.
            ZNet net = new GameObject("ZNet").AddComponent<ZNet>();
            net.m_isDedicated = net.m_isServer = true;
            host.Frames(1);
            Assert.False(AnyHook());
        }

        /// <summary>
        /// A yield of 0.01 makes a fumble that gives no raw fish. "Every craft" shows blood at
        /// yield 1, "Fumbles only" shows it only on the fumble, and "Off" never shows it.
        /// </summary>
        [Theory]
        [InlineData("Every craft", 1f, true)]
        [InlineData("Fumbles only", 1f, false)]
        [InlineData("Fumbles only", 0.01f, true)]
        [InlineData("Off", 0.01f, false)]
        public void BloodEffectAtTheHandsFollowsTheChosenCrafts(string mode, float yield, bool shown)
        {
            using var host = new Host();
            ModSettings.VisualEffect.Value = mode;
            ModSettings.YieldMultiplier.Value = yield;
            Player player = Fisher(host);
            Craft(host, 20);
            Assert.Equal(yield < 1f ? 0 : 1, Host.Count(player, "$item_fish_raw"));
            GameObject blood = GameObject.Find("FieldFilleting_LocalBlood(Clone)");
            Assert.Equal(shown, blood != null);
            if (!shown) return;
            // The player stands at the origin with hands at x = -0.3 and 0.3, both at y 1.2 and z
            // 0.3, so the effect sits at their midpoint (0, 1.2, 0.3).
            Assert.Equal(new Vector3(0f, 1.2f, 0.3f), blood.transform.position);
            // The local copy carries neither the network view nor the timed destruction of the
            // original vfx prefab.
            Assert.Empty(blood.GetComponentsInChildren<ZNetView>(true));
            Assert.Empty(blood.GetComponentsInChildren<TimedDestruction>(true));
            // Within 31 more frames the effect has removed itself.
            host.Frames(31);
            Assert.Null(GameObject.Find("FieldFilleting_LocalBlood(Clone)"));
        }

        [Fact]
        public void TurningTheSoundOffLeavesItOutOfTheNextEffect()
        {
            using var host = new Host();
            Fisher(host, 2);
            Craft(host, 20);
            Assert.NotEmpty(GameObject.Find("FieldFilleting_LocalBlood(Clone)").GetComponentsInChildren<ZSFX>(true));
            // Waiting lets the first effect vanish, so the next Find sees only the new one.
            host.Frames(31);
            ModSettings.DisableSoundSfx.Value = true;
            Craft(host, 20);
            Assert.Empty(GameObject.Find("FieldFilleting_LocalBlood(Clone)").GetComponentsInChildren<ZSFX>(true));
        }
    }
}

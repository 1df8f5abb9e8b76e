/*
 * Installs and removes optional Harmony patches for movement and hand animation so they follow two
 * settings, and installs nothing on a dedicated server. Start creates the Harmony owner and forces
 * a refresh. Refresh tears down the animation, the movement guard and every patch before applying
 * the sets the settings ask for. SetNetwork forces a refresh when the server type changes. Dispose
 * tears down and drops the owner, so later Refresh calls only record the flags.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace FishGrazingAsImGoing {
	internal static class ActionHooks {
		private static readonly Type[] movementPatches = {
			typeof(CaptureMovementPatch), typeof(ActionUpdatePatch),
			typeof(HandAnimationControlsPatch) };
		private static readonly Type[] animationPatches = {
			typeof(HandAnimationPlayerPatch), typeof(HandAnimationJumpPatch),
			typeof(HandAnimationHidePatch), typeof(HandAnimationBoolNamePatch),
			typeof(HandAnimationBoolHashPatch), typeof(HandAnimationIntNamePatch),
			typeof(HandAnimationIntHashPatch) };
		private static Harmony owner;
		private static bool dedicated;

		internal static bool Installing { get; private set; }
		internal static bool AnimationEnabled { get; private set; }
		internal static bool MovementEnabled { get; private set; }

		internal static void Start() {
			Dispose();
			owner = new Harmony("lanvara.fieldfilleting.actions");
			dedicated = ZNet.instance != null && ZNet.instance.IsDedicated();
			Refresh(true);
		}

		internal static void Refresh(bool force = false) {
			if (ModSettings.ActionAnimation == null ||
					ModSettings.CancelOnMovement == null) return;
			bool animation = ModSettings.ActionAnimation.Value;
			// Animation needs the movement patches too, so turning animation on also enables
			// movement.
			bool movement = animation || ModSettings.CancelOnMovement.Value;
			// Without force, a refresh is skipped when neither flag would change.
			if (!force && animation == AnimationEnabled && movement == MovementEnabled) return;
			// The animation is stopped under the old flag, before its patches are removed.
			if (AnimationEnabled) HandCraftAnimation.Stop();
			MovementGuard.Reset();
			owner?.UnpatchSelf();
			AnimationEnabled = animation;
			MovementEnabled = movement;
			// The flags are set even when nothing gets installed, so Dispose and the next Refresh
			// still know whether to stop the animation.
			if (owner == null || !movement || dedicated) return;
			// Installing stays true while patches are applied, and the finally block clears it
			// even when patching fails.
			Installing = true;
			try {
				if (animation) HandCraftAnimation.ValidateApi();
				foreach (var type in movementPatches) owner.CreateClassProcessor(type).Patch();
				if (animation)
					foreach (var type in animationPatches) owner.CreateClassProcessor(type).Patch();
			} catch (Exception e) {
				// Any failure removes every patch from this owner, so a partial set never stays
				// installed.
				owner.UnpatchSelf();
				Plugin.Warn("Optional action hooks could not be enabled: " + e.Message);
			} finally {
				Installing = false;
			}
		}

		internal static void SetNetwork(ZNet network) {
			bool server = network != null && network.IsDedicated();
			if (dedicated == server) return;
			dedicated = server;
			Refresh(true);
		}

		internal static void Dispose() {
			if (AnimationEnabled) HandCraftAnimation.Stop();
			MovementGuard.Reset();
			owner?.UnpatchSelf();
			owner = null;
		}
	}
}

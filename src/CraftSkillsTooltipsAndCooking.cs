/*
 * Adapts crafting, tooltips and cooking around unique fillets. While a craft is active for a
 * player, native Cooking and Crafting skill gains for that player are blocked. Item tooltips first
 * refresh unique fillet data, then get a configured hint appended for eligible tools. Each of two
 * cooking station pieces is tracked once, from its Awake, in a weak table plus a list of weak
 * references. Its own conversion list gets one entry per registered fillet, copied from the raw
 * fish conversion. RefreshAll re-syncs the tracked stations.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FishGrazingAsImGoing {
	internal sealed class CraftState {
		internal Player Player;
		internal Inventory Inventory;
		internal string OutputName;
		internal int OutputBefore;
		internal int Attempts;
		internal CraftState Previous;
	}

	[HarmonyPatch(typeof(Player), "RaiseSkill")] internal static class NativeCraftExperiencePatch {
		/// <summary>
		/// Returning false skips RaiseSkill. This happens only for Cooking or Crafting and only for
		/// the player whose craft is active, so other skills and other players pass through.
		/// </summary>
		[HarmonyPrefix] internal static bool Prefix(Player __instance, Skills.SkillType __0) {
			var state = CraftPatch.Active;
			return state == null || state.Player != __instance ||
				(__0 != Skills.SkillType.Cooking && __0 != Skills.SkillType.Crafting);
		}
	}

	[HarmonyPatch] internal static class ToolTooltipPatch {
		internal const string Hint = "Can be used to fillet fish";

		/// <summary>
		/// Prefers the six-parameter overload and falls back to five. If neither exists it throws,
		/// so the patch fails instead of binding nothing.
		/// </summary>
		static System.Reflection.MethodBase TargetMethod() {
			return AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip",
					new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool),
						typeof(float), typeof(int), typeof(bool) }) ??
				AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip",
					new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool),
						typeof(float), typeof(int) }) ??
				throw new MissingMethodException("No supported ItemData.GetTooltip overload was found.");
		}

		[HarmonyPrefix] static void Prefix(ItemDrop.ItemData __0) {
			UniqueFilletItems.RefreshData(__0);
		}

		[HarmonyPostfix] internal static void Postfix(ItemDrop.ItemData __0, ref string __result) {
			string text = ModSettings.TooltipText.Value;
			if (!ModSettings.AddToTooltip.Value || string.IsNullOrWhiteSpace(text) ||
					!Filleting.IsEligibleTool(__0)) return;
			// An ordinal match on the hint stops it being appended twice to the same text.
			if (__result != null && __result.IndexOf(text, StringComparison.Ordinal) >= 0)
				return;
			// Trailing whitespace is trimmed before a blank line and the hint are added. A null
			// result becomes just the blank line and the hint.
			__result = (__result ?? "").TrimEnd() + "\n\n" + text;
		}
	}

	internal static class UniqueFilletCooking {
		/// <summary>
		/// Not readonly because Reset replaces it. The weak table does not keep stations alive, and
		/// the list lets RefreshAll walk them.
		/// </summary>
		private static ConditionalWeakTable<CookingStation, State> states =
			new ConditionalWeakTable<CookingStation, State>();
		private static readonly List<WeakReference<CookingStation>> stations =
			new List<WeakReference<CookingStation>>();
		private static readonly HashSet<string> warnings = new HashSet<string>(StringComparer.Ordinal);

		internal static void Track(CookingStation station) {
			if (station == null || station.gameObject == null) return;
			string piece = station.gameObject.name;
			// Strips the seven-character clone suffix, so "piece_cookingstation(Clone)" matches
			// "piece_cookingstation".
			if (piece.EndsWith("(Clone)", StringComparison.Ordinal))
				piece = piece.Substring(0, piece.Length - 7).TrimEnd();
			if (piece != "piece_cookingstation" && piece != "piece_cookingstation_iron") return;

			try {
				if (states.TryGetValue(station, out _)) return;
				states.Add(station, new State());
				stations.Add(new WeakReference<CookingStation>(station));
				// Each time the count reaches a multiple of 64, the list drops references whose
				// station is gone. Otherwise it would grow with every destroyed station.
				if (stations.Count % 64 == 0) {
					for (int i = stations.Count - 1; i >= 0; i--) {
						if (!stations[i].TryGetTarget(out CookingStation alive) || alive == null)
							stations.RemoveAt(i);
					}
				}
				// The station gets its own list, so added conversions do not change the list
				// object it had before.
				station.m_conversion = station.m_conversion == null ? new List<CookingStation.ItemConversion>()
					: new List<CookingStation.ItemConversion>(station.m_conversion);
				ObjectDB database = ObjectDB.instance;
				UniqueFilletItems.Ensure(database, false);
				Refresh(station, states.GetValue(station, _ => new State()), database,
					UniqueFilletItems.Registered(database));
			} catch (Exception e) {
				WarnOnce("track:" + e.Message,
					"Could not add unique fillets to a cooking station; native cooking remains available. " + e);
			}
		}

		internal static void RefreshAll(ObjectDB database) {
			if (stations.Count == 0) return;
			List<ItemDrop> fillets = UniqueFilletItems.Registered(database);
			// Walking backwards lets RemoveAt drop dead entries without skipping the next one.
			for (int i = stations.Count - 1; i >= 0; i--) {
				if (!stations[i].TryGetTarget(out CookingStation station) || station == null) {
					stations.RemoveAt(i);
					continue;
				}
				if (!states.TryGetValue(station, out State state)) continue;
				try { Refresh(station, state, database, fillets); }
				catch (Exception e) {
					WarnOnce("refresh:" + e.Message,
						"Could not refresh unique fillet cooking data; native cooking remains available. " + e);
				}
			}
		}

		/// <summary>
		/// Finds the station's raw fish conversion. For each fillet it then keeps one owned
		/// conversion from that fillet, using the raw fish cook time. The output is the configured
		/// cooked prefab, or the raw fish output as fallback. Owned conversions are updated in
		/// place, and inputs already taken by another conversion are left alone.
		/// </summary>
		private static void Refresh(CookingStation station, State state, ObjectDB database,
				List<ItemDrop> fillets) {
			var conversions = station.m_conversion;
			if (conversions == null || database == null || fillets.Count == 0) return;
			CookingStation.ItemConversion native = null;
			var occupied = new HashSet<string>(StringComparer.Ordinal);
			foreach (var conversion in conversions) {
				if (conversion?.m_from == null) continue;
				string input = conversion.m_from.gameObject.name;
				occupied.Add(input);
				if (input == "FishRaw" && conversion.m_to != null) native = conversion;
			}
			// Without a raw fish conversion there is no output or cook time to copy, so nothing is
			// added.
			if (native == null) return;
			foreach (var fillet in fillets) {
				string input = fillet.gameObject.name;
				ItemDrop output = native.m_to;
				string cookedName = FilletData.Instance?.Effective.Find(input)?.PrefabnameCooked;
				if (!string.IsNullOrEmpty(cookedName)) {
					var cookedPrefab = database.GetItemPrefab(cookedName);
					var cookedItem = cookedPrefab?.GetComponent<ItemDrop>();
					// The prefab must match the name exactly and carry shared item data. Otherwise
					// the raw fish output is used, with one warning per cooked name.
					if (cookedPrefab != null && cookedPrefab.name == cookedName &&
							cookedItem?.m_itemData?.m_shared != null)
						output = cookedItem;
					else
						WarnOnce("output:" + cookedName,
							"Cooked fillet prefab '" + cookedName +
							"' is unavailable; using the station's Raw Fish output until it is registered.");
				}
				state.Owned.TryGetValue(input, out CookingStation.ItemConversion owned);
				// If something removed the owned conversion from the list, ownership is dropped.
				// It is recreated below unless another conversion now takes that input.
				if (owned != null && !conversions.Contains(owned)) {
					state.Owned.Remove(input);
					owned = null;
				}
				if (owned == null) {
					if (occupied.Contains(input)) continue;
					owned = new CookingStation.ItemConversion();
					state.Owned.Add(input, owned);
					conversions.Add(owned);
					occupied.Add(input);
				}
				owned.m_from = fillet;
				owned.m_to = output;
				owned.m_cookTime = native.m_cookTime;
			}
		}

		private static void WarnOnce(string key, string message) {
			// Each key warns once until Reset clears the set.
			if (warnings.Add(key)) Plugin.Warn(message);
		}

		internal static void Reset() {
			// Conversions already added to stations stay; only the tracking and warning history
			// are cleared.
			states = new ConditionalWeakTable<CookingStation, State>();
			stations.Clear();
			warnings.Clear();
		}

		private sealed class State {
			internal readonly Dictionary<string, CookingStation.ItemConversion> Owned =
				new Dictionary<string, CookingStation.ItemConversion>(StringComparer.Ordinal);
		}
	}

	[HarmonyPatch(typeof(CookingStation), "Awake")] internal static class UniqueFilletCookingPatch {
		private static void Prefix(CookingStation __instance) { UniqueFilletCooking.Track(__instance); }
	}
}

/*
 * Creates per-fish filleting recipes by cloning a source recipe that accepts any one of several
 * ingredients. Each known raw fish gets its own clone, cached separately for hand use and for the
 * preparation table. Every clone is recorded in sets so other code can recognise it, and Reset
 * destroys and forgets all of them. The Harmony patches below pass ObjectDB, ZNetScene,
 * Localization and ItemDrop lifecycle events to UniqueFilletItems for item registration, naming,
 * weight refresh and drop tracking.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FishGrazingAsImGoing {
    internal static class UniqueFilletRecipes {
        /// <summary>
        /// Both caches are keyed by the raw fish prefab name and compared ordinally, so names must
        /// match exactly.
        /// </summary>
        private static readonly Dictionary<string, Recipe> recipes =
            new Dictionary<string, Recipe>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Recipe> tableRecipes =
            new Dictionary<string, Recipe>(StringComparer.Ordinal);
        /// <summary>
        /// owned holds the clones from both caches, and tableOwned holds only those made for the
        /// preparation table.
        /// </summary>
        private static readonly HashSet<Recipe> owned = new HashSet<Recipe>();
        private static readonly HashSet<Recipe> tableOwned = new HashSet<Recipe>();

        internal static bool IsRecipe(Recipe recipe) =>
            recipe != null && owned.Contains(recipe);

        internal static bool IsTableRecipe(Recipe recipe) =>
            recipe != null && tableOwned.Contains(recipe);

        /// <summary>
        /// A hand recipe is any owned clone that was not made for the table.
        /// </summary>
        internal static bool IsHandRecipe(Recipe recipe) =>
            IsRecipe(recipe) && !IsTableRecipe(recipe);

        /// <summary>
        /// Adds zero or more recipes to the caller's output list, one per eligible fish ingredient
        /// of source, without clearing the list first.
        /// </summary>
        internal static void Add(Player player, Recipe source, List<Recipe> output,
            bool preparationTable = false) {
            ObjectDB db = ObjectDB.instance;
            // Only enabled sources with resources that require just one ingredient are split; all
            // other sources add nothing.
            if (db == null ||
                source == null ||
                !source.m_enabled ||
                source.m_resources == null ||
                !source.m_requireOnlyOneIngredient) {
                return;
            }

            Dictionary<string, Recipe> cache = preparationTable ? tableRecipes : recipes;
            // Fillet items must be registered before Find runs below, so scene registration is
            // used when a scene exists and the database otherwise.
            if (ZNetScene.instance != null) {
                UniqueFilletItems.RegisterScene(ZNetScene.instance, false, false);
            } else {
                UniqueFilletItems.Ensure(db, false);
            }

            HashSet<string> yieldNames =
                new HashSet<string>(StringComparer.Ordinal);
            foreach (Piece.Requirement requirement in source.m_resources) {
                ItemDrop raw = requirement?.m_resItem;
                // A null player skips every requirement, as do non-fish items and materials the
                // player has not yet discovered.
                if (raw == null ||
                    raw.m_itemData?.m_shared?.m_itemType !=
                        ItemDrop.ItemData.ItemType.Fish ||
                    player == null ||
                    !player.IsKnownMaterial(raw.m_itemData.m_shared.m_name)) {
                    continue;
                }

                string rawName = raw.gameObject.name;
                // A fish prefab listed twice in the resources still yields only one recipe.
                if (!yieldNames.Add(rawName)) continue;

                ItemDrop fillet = UniqueFilletItems.Find(db, rawName);
                if (fillet == null) continue;
                // Clones are made once per fish and mode and then reused, so the two modes get
                // distinct objects, e.g. "FieldFilleting_TableFilleting_" plus the prefab name for
                // the table.
                if (!cache.TryGetValue(rawName, out Recipe recipe)) {
                    recipe = UnityEngine.Object.Instantiate(source);
                    recipe.name = (preparationTable
                        ? "FieldFilleting_TableFilleting_"
                        : "FieldFilleting_HandFilleting_") + rawName;
                    // HideAndDontSave keeps the clone from being unloaded or saved with scenes, so
                    // only Reset destroys it.
                    recipe.hideFlags = HideFlags.HideAndDontSave;
                    cache.Add(rawName, recipe);
                    owned.Add(recipe);
                    if (preparationTable) {
                        tableOwned.Add(recipe);
                    }
                }

                // These fields are rewritten on every call so later changes to source carry over;
                // hand recipes get no stations and a minimum level of 1.
                recipe.m_craftingStation = preparationTable
                    ? source.m_craftingStation
                    : null;
                recipe.m_repairStation = preparationTable
                    ? source.m_repairStation
                    : null;
                recipe.m_minStationLevel = preparationTable
                    ? source.m_minStationLevel
                    : 1;
                recipe.m_item = fillet;
                // The array is replaced only when it is not already exactly this one requirement,
                // which avoids a new allocation on each call.
                if (recipe.m_resources == null ||
                    recipe.m_resources.Length != 1 ||
                    !ReferenceEquals(recipe.m_resources[0], requirement)) {
                    recipe.m_resources = new[] { requirement };
                }

                recipe.m_requireOnlyOneIngredient = true;
                recipe.m_amount = source.m_amount;
                recipe.m_enabled = source.m_enabled;
                recipe.m_qualityResultAmountMultiplier =
                    source.m_qualityResultAmountMultiplier;
                recipe.m_listSortWeight = source.m_listSortWeight;
                output.Add(recipe);
            }
        }

        /// <summary>
        /// Destroys every clone and empties all four collections, so the next Add clones fresh
        /// recipes.
        /// </summary>
        internal static void Reset() {
            foreach (Recipe recipe in owned) {
                if (recipe != null) {
                    UnityEngine.Object.Destroy(recipe);
                }
            }

            recipes.Clear();
            tableRecipes.Clear();
            owned.Clear();
            tableOwned.Clear();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class FilletDatabasePatch {
        /// <summary>
        /// Priority.First runs this postfix ahead of other postfixes on the same method.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Postfix(ObjectDB __instance) {
            UniqueFilletItems.Ensure(__instance, true);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class FilletDatabaseCopyPatch {
        [HarmonyPriority(Priority.First)]
        private static void Postfix(ObjectDB __instance) {
            UniqueFilletItems.Ensure(__instance, true);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters))]
    internal static class FilletDatabaseRegistersPatch {
        [HarmonyPriority(Priority.First)]
        private static void Postfix(ObjectDB __instance) {
            UniqueFilletItems.Ensure(__instance, true);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class FilletScenePatch {
        /// <summary>
        /// RegisterScene runs once before and once after the scene's Awake, with the two flags
        /// swapped.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(ZNetScene __instance) {
            UniqueFilletItems.RegisterScene(__instance, true, false);
        }

        [HarmonyPriority(Priority.First)]
        private static void Postfix(ZNetScene __instance) {
            UniqueFilletItems.RegisterScene(__instance, false, true);
        }
    }

    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    internal static class FilletLocalizationPatch {
        /// <summary>
        /// Names are applied again after every language setup.
        /// </summary>
        private static void Postfix(Localization __instance) {
            UniqueFilletItems.LocalizeNames(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight),
        new[] { typeof(int) })]
    internal static class FilletItemWeightPatch {
        // Item data is refreshed before each GetWeight(int) computes its result.
        internal static void Prefix(ItemDrop.ItemData __instance) {
            UniqueFilletItems.RefreshData(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    internal static class FilletDropDataPatch {
        private static void Postfix(ItemDrop __instance) {
            // Pairs with FilletDropCleanupPatch, which forgets the drop before it is destroyed.
            UniqueFilletItems.TrackDrop(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "OnDestroy")]
    internal static class FilletDropCleanupPatch {
        private static void Prefix(ItemDrop __instance) {
            UniqueFilletItems.ForgetDrop(__instance);
        }
    }
}

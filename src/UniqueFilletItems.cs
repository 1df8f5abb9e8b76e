/*
 * Makes one copy of the FishRaw item prefab for each fish-type item in ObjectDB, each with its own
 * localized name, description, weight, icons and model. The copies are added to ObjectDB's item
 * list and its private hash and shared-data dictionaries, and to ZNetScene's prefab list and hash
 * map. Ensure and RegisterScene skip the work when the database or scene, its collections and
 * their counts match the last pass. A failure resets that snapshot and logs a warning once instead
 * of throwing. The Details records, keyed by each copy's name token, drive later refreshes of
 * data, icons, models and localization for the prefabs, tracked drops and the local inventory.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FishGrazingAsImGoing
{
    internal static class UniqueFilletItems
    {
        /// <summary>
        /// Every copy's shared name starts with this, because it is set to "$fgagi_rawfish_" plus
        /// the species name; the refresh methods check it before the Details lookup.
        /// </summary>
        private const string NamePrefix = "$fgagi_rawfish_";
        /// <summary>
        /// Keyed by the source fish prefab name, with the generated copy as value.
        /// </summary>
        private static readonly Dictionary<string, GameObject> items = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the copy's shared m_name token, such as "$fgagi_rawfish_" + species.
        /// </summary>
        private static readonly Dictionary<string, Details> details = new Dictionary<string, Details>(StringComparer.Ordinal);
        /// <summary>
        /// ItemDrop instances of copies that exist in the world, kept so later data, icon and model
        /// changes reach them as well.
        /// </summary>
        private static readonly HashSet<ItemDrop> drops = new HashSet<ItemDrop>();
        private static readonly HashSet<string> warnings = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// These reflected handles are cast and invoked later without null checks, so ValidateApi
        /// checks all of them up front.
        /// </summary>
        private static readonly FieldInfo itemHashes = AccessTools.Field(typeof(ObjectDB), "m_itemByHash");
        private static readonly FieldInfo itemData = AccessTools.Field(typeof(ObjectDB), "m_itemByData");
        private static readonly FieldInfo sceneHashes = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        private static readonly MethodInfo copy = AccessTools.Method(typeof(object), "MemberwiseClone", Type.EmptyTypes);
        private static readonly MethodInfo addWord = AccessTools.Method(typeof(Localization), "AddWord", new[] { typeof(string), typeof(string) });
        private static readonly FieldInfo localeCache = AccessTools.Field(typeof(Localization), "m_cache");
        private static readonly MethodInfo evictCache = localeCache == null ? null : AccessTools.Method(localeCache.FieldType, "EvictAll", Type.EmptyTypes);
        private static readonly MethodInfo totalWeight = AccessTools.Method(typeof(Inventory), "UpdateTotalWeight", Type.EmptyTypes);
        /// <summary>
        /// A hidden, inactive parent that survives scene loads. Copies created under it stay
        /// inactive in the hierarchy even after their own SetActive(true).
        /// </summary>
        private static GameObject root;
        /// <summary>
        /// Snapshot of the last ObjectDB pass, compared by reference and count to decide whether
        /// EnsureCore can return early.
        /// </summary>
        private static ObjectDB lastDatabase;
        private static List<GameObject> lastItems;
        private static Dictionary<int, GameObject> lastItemHashes;
        private static Dictionary<ItemDrop.ItemData.SharedData, GameObject> lastItemData;
        private static int itemCount;
        private static int hashCount;
        private static int dataCount;
        /// <summary>
        /// The same kind of snapshot for ZNetScene; speciesCount makes a newly created copy trigger
        /// a full scene pass.
        /// </summary>
        private static ZNetScene lastScene;
        private static List<GameObject> lastPrefabs;
        private static Dictionary<int, GameObject> lastSceneHashes;
        private static int prefabCount;
        private static int sceneHashCount;
        private static int speciesCount;
        private static bool localizationPending;
        private static float nextLocalizationRetry;

        /// <summary>
        /// Throws MissingMemberException when any handle is missing or has an unexpected field
        /// type, or when AddWord does not return void.
        /// </summary>
        internal static void ValidateApi()
        {
            if (itemHashes?.FieldType != typeof(Dictionary<int, GameObject>) ||
                itemData?.FieldType != typeof(Dictionary<ItemDrop.ItemData.SharedData, GameObject>) ||
                sceneHashes?.FieldType != typeof(Dictionary<int, GameObject>) ||
                copy == null || addWord == null || addWord.ReturnType != typeof(void) ||
                evictCache == null || totalWeight == null)
                throw new MissingMemberException("Unsupported item/prefab registration API.");
        }

        private static void WarnOnce(string key, string message)
        {
            // Each key warns at most once until Dispose clears the set. Collision and per-species
            // failures share the species or prefab name as their key.
            if (warnings.Add(key))
                Plugin.Warn(message);
        }

        private static void WarnFailure(string operation, Exception ex)
        {
            // Reflected calls wrap the real exception in TargetInvocationException, so the inner
            // one is logged instead.
            if (ex is System.Reflection.TargetInvocationException && ex.InnerException != null)
                ex = ex.InnerException;
            WarnOnce("failure:" + operation, "GalviRia " + operation + " failed; Valheim loading continues. " + ex);
        }

        /// <summary>
        /// Maps stable name hashes to prefabs. If two different prefabs share a hash, the slot is
        /// set to null, so a later check such as "existing != prefab" treats that hash as a
        /// collision. Null prefabs are ignored, and the same prefab seen twice keeps its entry.
        /// </summary>
        private static void Index(Dictionary<int, GameObject> index, GameObject prefab)
        {
            if (prefab == null) return;
            int hash = prefab.name.GetStableHashCode();
            GameObject existing;
            if (!index.TryGetValue(hash, out existing)) index.Add(hash, prefab);
            else if (existing != prefab) index[hash] = null;
        }

        internal static void Ensure(ObjectDB db, bool force = false)
        {
            try { EnsureCore(db, force); }
            catch (Exception ex)
            {
                // Clearing the snapshot makes the next call do a full pass instead of returning
                // early on a half-updated state.
                ResetRegistrationCache();
                WarnFailure("item registration", ex);
            }
        }

        private static void EnsureCore(ObjectDB db, bool force)
        {
            if (db == null || db.m_items == null) return;
            var hashes = (Dictionary<int, GameObject>)itemHashes.GetValue(db);
            var data = (Dictionary<ItemDrop.ItemData.SharedData, GameObject>)itemData.GetValue(db);
            if (hashes == null || data == null) return;
            // Returns early only when every reference and count matches the last pass. If another
            // item is added to m_items, the count changes and the pass runs again; force skips
            // this check.
            if (!force && ReferenceEquals(db, lastDatabase) && ReferenceEquals(db.m_items, lastItems) &&
                db.m_items.Count == itemCount && ReferenceEquals(hashes, lastItemHashes) && hashes.Count == hashCount &&
                ReferenceEquals(data, lastItemData) && data.Count == dataCount) return;

            GameObject fish = null;
            var maybeFish = new List<GameObject>();
            var hashIndex = new Dictionary<int, GameObject>();
            // A single pass indexes existing names to detect collisions, finds the FishRaw
            // template and collects every item whose type is Fish.
            foreach (var prefab in db.m_items)
            {
                if (prefab == null) continue;
                Index(hashIndex, prefab);
                if (prefab.name == "FishRaw") fish = prefab;
                var drop = prefab.GetComponent<ItemDrop>();
                if (drop?.m_itemData?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Fish) maybeFish.Add(prefab);
            }
            // Without a usable FishRaw nothing is created and the snapshot is not updated, so the
            // next call tries again.
            if (fish == null || fish.GetComponent<ItemDrop>()?.m_itemData?.m_shared == null) return;
            // Ordinal name order makes copies get created and registered in the same order
            // whatever the order of m_items.
            maybeFish.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.Ordinal));
            bool localizationChanged = false;

            foreach (var source in maybeFish)
            {
                try
                {
                    GameObject created;
                    // An existing copy is reused. One Unity has destroyed compares equal to null
                    // and is built again.
                    if (!items.TryGetValue(source.name, out created) || created == null)
                    {
                        if (root == null)
                        {
                            root = new GameObject("FieldFilleting_Prefabs");
                            root.SetActive(false);
                            root.hideFlags = HideFlags.HideAndDontSave;
                            UnityEngine.Object.DontDestroyOnLoad(root);
                        }
                        created = UnityEngine.Object.Instantiate(fish, root.transform, false);
                        created.name = FilletApi.GetPrefabName(source.name);
                        created.hideFlags = HideFlags.None;
                        var item = created.GetComponent<ItemDrop>();
                        // The item data is cloned, and the SharedData is copied shallowly through
                        // MemberwiseClone, so the name, description, weight and icons set below
                        // change only this copy. Reference fields such as the icon array still
                        // point at FishRaw's objects until they are replaced.
                        item.m_itemData = fish.GetComponent<ItemDrop>().m_itemData.Clone();
                        item.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(item.m_itemData.m_shared, null);
                        string key = "fgagi_rawfish_" + source.name;
                        // FishRaw's name token followed by the source fish's token in parentheses;
                        // AddName runs it through Localize when it is registered.
                        string title = item.m_itemData.m_shared.m_name + " (" +
                            source.GetComponent<ItemDrop>().m_itemData.m_shared.m_name + ")";
                        // The shared name becomes the token, which matches NamePrefix and the
                        // Details key.
                        item.m_itemData.m_shared.m_name = "$" + key;
                        string descriptionKey = "fgagi_rawfish_desc_" + source.name;
                        // Records FishRaw's description, weight and icons as fallbacks for when
                        // the YAML catalog or the icon store gives nothing for this prefab.
                        details["$" + key] = new Details
                        {
                            Prefab = created.name,
                            NameKey = key,
                            Title = title,
                            Description = item.m_itemData.m_shared.m_description ?? "",
                            DescriptionKey = descriptionKey,
                            DescriptionToken = "$" + descriptionKey,
                            Weight = item.m_itemData.m_shared.m_weight,
                            Icons = item.m_itemData.m_shared.m_icons
                        };
                        localizationChanged = true;
                        RefreshData(item.m_itemData);
                        // Makes a dropped stack of this item spawn the copy instead of FishRaw.
                        item.m_itemData.m_dropPrefab = created;
                        created.SetActive(true);
                        // Stored only after setup succeeds, so a species whose setup threw is
                        // built again on a later pass.
                        items[source.name] = created;
                    }
                    // Runs for reused copies too, since the database's dictionaries may have been
                    // rebuilt since the last pass.
                    RegisterItem(db, created, hashes, data, hashIndex);
                    RefreshModel(created.GetComponent<ItemDrop>(), db);
                }
                catch (Exception ex)
                {
                    // A failure for one species skips only that species, and it is reported once.
                    WarnOnce(source.name, "Could not register unique fillets for " + source.name + ": " + ex.Message);
                }
            }
            if (localizationChanged) LocalizeCurrentNames();
            // The snapshot is taken after registration so its counts include the added copies;
            // otherwise the next call would see changed counts and redo the pass.
            lastDatabase = db;
            lastItems = db.m_items;
            itemCount = lastItems.Count;
            lastItemHashes = hashes;
            hashCount = hashes.Count;
            lastItemData = data;
            dataCount = data.Count;

            foreach (var drop in drops)
                if (drop != null) RefreshModel(drop, db);
            UniqueFilletCooking.RefreshAll(db);
        }

        /// <summary>
        /// Returns only copies that the given database resolves by name to the same object, which
        /// leaves out species lost to a hash collision.
        /// </summary>
        internal static List<ItemDrop> Registered(ObjectDB database)
        {
            var result = new List<ItemDrop>();
            if (database == null) return result;
            foreach (var prefab in items.Values)
                if (prefab != null && database.GetItemPrefab(prefab.name) == prefab)
                    result.Add(prefab.GetComponent<ItemDrop>());
            return result;
        }

        private static void RegisterItem(ObjectDB db, GameObject prefab, Dictionary<int, GameObject> hashes,
            Dictionary<ItemDrop.ItemData.SharedData, GameObject> data, Dictionary<int, GameObject> index)
        {
            int hash = prefab.name.GetStableHashCode();
            GameObject existing;
            // Two collision checks: ObjectDB's own hash map, and the index built from m_items,
            // where a null marker means duplicate names. Either one drops this species without
            // changing anything.
            if (hashes.TryGetValue(hash, out existing) && existing != prefab)
            {
                WarnOnce(prefab.name, "Unique fillet prefab/hash collision for " + prefab.name + "; that species is unavailable.");
                return;
            }
            bool seenByDatabase = index.TryGetValue(hash, out existing);
            if (seenByDatabase && existing != prefab)
            {
                WarnOnce(prefab.name, "Unique fillet prefab/hash collision for " + prefab.name + "; that species is unavailable.");
                return;
            }
            if (!seenByDatabase)
            {
                // Added to m_items only when it is not already there, so repeated passes do not
                // add it twice.
                db.m_items.Add(prefab);
                index.Add(hash, prefab);
            }
            hashes[hash] = prefab;
            // Keyed by this copy's own SharedData, which exists because of the MemberwiseClone
            // above; with a shared instance this would overwrite FishRaw's entry.
            data[prefab.GetComponent<ItemDrop>().m_itemData.m_shared] = prefab;
            RegisterLegacyAlias(prefab, hashes, index);
        }

        /// <summary>
        /// Maps the hash of LegacyPrefabPrefix plus the species onto the same prefab in the hash
        /// map only, so lookups by that name work while the prefab list keeps a single entry. The
        /// prefab name must start with PrefabPrefix, or Substring fails: PrefabPrefix + "X" gives
        /// LegacyPrefabPrefix + "X".
        /// </summary>
        private static void RegisterLegacyAlias(GameObject prefab, Dictionary<int, GameObject> hashes,
            Dictionary<int, GameObject> index)
        {
            string alias = FilletApi.LegacyPrefabPrefix +
                prefab.name.Substring(FilletApi.PrefabPrefix.Length);
            int aliasHash = alias.GetStableHashCode();
            GameObject existing;
            if ((hashes.TryGetValue(aliasHash, out existing) && existing != prefab) ||
                (index.TryGetValue(aliasHash, out existing) && existing != prefab))
            {
                WarnOnce("alias:" + alias, "Legacy fillet prefab/hash collision for " + alias + "; its alias was skipped.");
                return;
            }
            hashes[aliasHash] = prefab;
        }

        internal static void RegisterScene(ZNetScene scene, bool beforeAwake, bool force = false)
        {
            try { RegisterSceneCore(scene, beforeAwake, force); }
            catch (Exception ex)
            {
                ResetRegistrationCache();
                WarnFailure("network prefab registration", ex);
            }
        }

        private static void RegisterSceneCore(ZNetScene scene, bool beforeAwake, bool force)
        {
            if (scene == null || scene.m_prefabs == null) return;
            // Copies must exist first, so ObjectDB registration runs before the scene is changed.
            Ensure(ObjectDB.instance);
            var hashes = (Dictionary<int, GameObject>)sceneHashes.GetValue(scene);
            // With beforeAwake set, the pass always runs and records no snapshot. Otherwise it is
            // skipped when scene, list, map and counts match, including the number of species.
            if (!beforeAwake && !force && ReferenceEquals(scene, lastScene) &&
                ReferenceEquals(scene.m_prefabs, lastPrefabs) && scene.m_prefabs.Count == prefabCount &&
                ReferenceEquals(hashes, lastSceneHashes) && (hashes?.Count ?? 0) == sceneHashCount && items.Count == speciesCount) return;

            var current = new Dictionary<int, GameObject>();
            foreach (var prefab in scene.m_prefabs) Index(current, prefab);
            foreach (var prefab in items.Values)
            {
                if (prefab == null) continue;
                int hash = prefab.name.GetStableHashCode();
                GameObject existing;
                // The same two collision checks as RegisterItem, against the scene's hash map and
                // an index of its prefab list.
                if (hashes != null && hashes.TryGetValue(hash, out existing) && existing != prefab)
                { WarnOnce(prefab.name, "Unique fillet network prefab/hash collision for " + prefab.name + "."); continue; }
                bool sceneMatch = current.TryGetValue(hash, out existing);
                if (sceneMatch && existing != prefab)
                { WarnOnce(prefab.name, "Unique fillet network prefab/hash collision for " + prefab.name + "."); continue; }
                if (!sceneMatch)
                {
                    scene.m_prefabs.Add(prefab);
                    current.Add(hash, prefab);
                }
                // Before Awake only m_prefabs is extended; the hash map and the alias are written
                // only after Awake, and only when the map exists.
                if (!beforeAwake && hashes != null)
                {
                    hashes[hash] = prefab;
                    RegisterLegacyAlias(prefab, hashes, current);
                }
            }
            if (!beforeAwake)
            {
                lastScene = scene; lastPrefabs = scene.m_prefabs;
                prefabCount = lastPrefabs.Count;
                lastSceneHashes = hashes; sceneHashCount = hashes?.Count ?? 0;
                speciesCount = items.Count;
            }
        }

        /// <summary>
        /// Returns null unless the copy for this source fish name resolves to itself in ObjectDB
        /// and, when a ZNetScene exists, in the scene as well, so a copy lost to a collision in
        /// either registry is never returned. The species must not be null, since a Dictionary
        /// lookup throws on a null key.
        /// </summary>
        internal static ItemDrop Find(ObjectDB db, string species)
        {
            GameObject item;
            if (db == null || !items.TryGetValue(species, out item) || item == null ||
                db.GetItemPrefab(item.name) != item ||
                (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(item.name) != item))
                return null;
            return item.GetComponent<ItemDrop>();
        }

        private static void AddName(Localization localization, string token, string name)
        {
            // The text is localized first, so tokens inside a title such as "$..." names are
            // resolved before it is stored under the new token.
            addWord.Invoke(localization, new object[] { token, localization.Localize(name) });
        }

        internal static string DataStatus()
        {
            if (details.Count == 0) return "Waiting for fish item registration.";
            if (localizationPending) return "Fillet names/descriptions are pending; localization will retry.";
            var catalog = FilletData.Instance?.Effective;
            int matched = 0;
            // Counts registered species that have an entry in the effective YAML catalog; with no
            // catalog the count is 0.
            foreach (var item in details.Values)
                if (catalog?.Find(item.Prefab) != null) matched++;
            return "Applied display data to " + details.Count + " registered fillet types; " +
                matched + " matching YAML entries.";
        }

        internal static void LocalizeNames(Localization localization)
        {
            if (details.Count == 0) { localizationPending = false; return; }
            // Pending is set before any early return or exception, so only a full run clears it
            // and RetryLocalization keeps trying until then.
            localizationPending = true;
            if (localization == null) return;
            try
            {
                object cache = localeCache.GetValue(localization);
                if (cache == null) return;
                // Eviction before and after adding words keeps lookups cached earlier from being
                // served in place of the new text.
                evictCache.Invoke(cache, null);
                foreach (var item in details.Values)
                {
                    var entry = FilletData.Instance?.Effective.Find(item.Prefab);
                    // A non-blank YAML title or description takes priority; otherwise the default
                    // from Details is used.
                    AddName(localization, item.NameKey, string.IsNullOrWhiteSpace(entry?.Title)
                        ? item.Title : entry.Title);
                    AddName(localization, item.DescriptionKey, string.IsNullOrWhiteSpace(entry?.Description)
                        ? item.Description : entry.Description);
                }
                evictCache.Invoke(cache, null);
                localizationPending = false;
                Plugin.LogInfo(DataStatus());
                FilletUiRefresh.Queue();
            }
            catch (Exception ex) { WarnFailure("fillet localization", ex); }
        }

        private static void LocalizeCurrentNames()
        {
            // With no Localization.instance, LocalizeNames returns while still pending, and
            // RetryLocalization picks it up later.
            localizationPending = true;
            try { LocalizeNames(Localization.instance); }
            catch (Exception ex) { WarnFailure("fillet localization", ex); }
        }

        internal static void RetryLocalization(float now)
        {
            // Runs at most once per unit of the passed time: a call at 10.2 that retries blocks
            // further retries until 11.2.
            if (!localizationPending || now < nextLocalizationRetry) return;
            nextLocalizationRetry = now + 1f;
            LocalizeCurrentNames();
        }

        internal static void RefreshData(ItemDrop.ItemData item)
        {
            var shared = item?.m_shared;
            Details details;
            // Only items whose shared name is a registered copy token are changed; everything else
            // returns untouched.
            if (shared?.m_name == null || !shared.m_name.StartsWith(NamePrefix, StringComparison.Ordinal) ||
                !UniqueFilletItems.details.TryGetValue(shared.m_name, out details)) return;
            var entry = FilletData.Instance?.Effective.Find(details.Prefab);
            // The description always points at the copy's token, whose text LocalizeNames
            // supplies. Weight and icons come from the catalog and the icon store, or from the
            // FishRaw defaults.
            shared.m_description = details.DescriptionToken;
            shared.m_weight = entry?.WeightPerUnit ?? details.Weight;
            shared.m_icons = FilletIcons.Instance?.Find(details.Prefab) ?? details.Icons;
        }

        internal static void RefreshIcon(ItemDrop.ItemData item)
        {
            var shared = item?.m_shared;
            Details details;
            if (shared?.m_name == null || !shared.m_name.StartsWith(NamePrefix, StringComparison.Ordinal) ||
                !UniqueFilletItems.details.TryGetValue(shared.m_name, out details)) return;
            shared.m_icons = FilletIcons.Instance?.Find(details.Prefab) ?? details.Icons;
        }

        /// <summary>
        /// Reaches the prefab copies, the tracked drops and the local player's inventory; it does
        /// nothing before any copy exists.
        /// </summary>
        internal static void RefreshIcons()
        {
            if (details.Count == 0) return;
            foreach (var item in items.Values)
                if (item != null) RefreshIcon(item.GetComponent<ItemDrop>().m_itemData);
            foreach (var drop in drops)
                if (drop != null) RefreshIcon(drop.m_itemData);
            var local = Player.m_localPlayer?.GetInventory();
            if (local != null)
                foreach (var item in local.GetAllItems()) RefreshIcon(item);
        }

        internal static bool IsFillet(ItemDrop.ItemData item)
        {
            // Membership in details alone decides the result, with no prefix check.
            return item?.m_shared?.m_name != null && details.ContainsKey(item.m_shared.m_name);
        }

        internal static void TrackDrop(ItemDrop drop)
        {
            // Only drops of registered copies are tracked. They get current data and model at
            // once, and a repeated add is absorbed by the HashSet.
            if (drop == null || drop.m_itemData?.m_shared?.m_name == null ||
                !details.ContainsKey(drop.m_itemData.m_shared.m_name)) return;
            drops.Add(drop);
            RefreshData(drop.m_itemData);
            RefreshModel(drop, ObjectDB.instance);
        }

        private static void RefreshModel(ItemDrop drop, ObjectDB database)
        {
            Details details;
            if (drop == null || drop.m_itemData?.m_shared?.m_name == null ||
                !UniqueFilletItems.details.TryGetValue(drop.m_itemData.m_shared.m_name, out details)) return;
            var entry = FilletData.Instance?.Effective.Find(details.Prefab);
            // Uses the catalog's UseModel when set and "FishRaw" otherwise.
            FilletModels.Apply(drop, entry?.UseModel ?? "FishRaw", database);
        }

        internal static void ForgetDrop(ItemDrop drop)
        {
            // A drop that was never tracked is simply not found.
            if (drops.Count > 0) drops.Remove(drop);
        }

        /// <summary>
        /// Full refresh after catalog changes: data and models for prefabs and drops, then
        /// localization again, then the local inventory's total weight through the reflected
        /// UpdateTotalWeight, since the weight per unit may have changed.
        /// </summary>
        internal static void RefreshData()
        {
            if (details.Count == 0) return;
            foreach (var item in items.Values)
                if (item != null)
                {
                    var drop = item.GetComponent<ItemDrop>();
                    RefreshData(drop.m_itemData);
                    RefreshModel(drop, ObjectDB.instance);
                }
            foreach (var drop in drops)
                if (drop != null)
                {
                    RefreshData(drop.m_itemData);
                    RefreshModel(drop, ObjectDB.instance);
                }
            LocalizeCurrentNames();
            var inventory = Player.m_localPlayer?.GetInventory();
            if (inventory != null) totalWeight?.Invoke(inventory, null);
        }

        internal static void ResetRegistrationCache()
        {
            // With these references null, the next ReferenceEquals check against a real database
            // or scene fails, so both passes run in full; the stale counts do not matter.
            lastDatabase = null; lastItems = null; lastItemHashes = null; lastItemData = null;
            lastScene = null; lastPrefabs = null; lastSceneHashes = null;
        }

        internal static void Dispose()
        {
            // Forgetting the copies and details means the next Ensure builds fresh copies under a
            // new root.
            items.Clear();
            details.Clear();
            drops.Clear();
            warnings.Clear();
            root = null;
            FilletModels.Reset();
            UniqueFilletCooking.Reset();
            localizationPending = false;
            nextLocalizationRetry = 0f;
            FilletUiRefresh.Reset();
            ResetRegistrationCache();
        }

        /// <summary>
        /// Per-species record: Prefab is the copy's name and the key for catalog and icon lookups;
        /// NameKey and DescriptionKey are the words given to Localization, and DescriptionToken is
        /// the "$" form stored in m_description.
        /// </summary>
        private sealed class Details
        {
            internal string Prefab, NameKey, Title, Description, DescriptionKey, DescriptionToken;
            internal float Weight;
            internal Sprite[] Icons;
        }
    }

}

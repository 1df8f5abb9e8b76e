/*
 * Keeps a YAML fillet catalog on disk in step with an in-memory catalog and pushes every accepted
 * change into item data. The constructor settles one canonical path, seeds the file from legacy
 * files or the bundled defaults, upgrades its schema, archives old files and loads it. After that,
 * Tick polls the file once a second, restarts a failed watcher and runs the reload whose deadline
 * watcher threads set through Interlocked. Reload reads the file with stamp checks, rewrites old
 * schemas and applies the catalog only when not Locked. In client mode Effective returns the
 * server-sent Remote catalog instead of Local.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace FishGrazingAsImGoing
{
    internal sealed class FilletData : IDisposable
    {
        /// <summary>
        /// Points at the most recently constructed instance; Dispose clears it only while it still
        /// points here.
        /// </summary>
        internal static FilletData Instance;
        internal const string DirectoryName = "FieldFilleting";
        internal const string FileName = "fillet.yaml";
        internal const string ItemsFileName = "FilletItems.yaml";
        internal const string PreviousFileName = "FieldFilleting.Fillets.yaml";
        internal readonly string FilePath;
        /// <summary>
        /// Local starts as FilletCatalog.Empty so the first Same comparison in Reload has a value;
        /// Remote stays null until Receive.
        /// </summary>
        internal FilletCatalog Local = FilletCatalog.Empty, Remote;
        private readonly bool observeFiles;
        private FileSystemWatcher watcher;
        /// <summary>
        /// All are DateTime UTC tick deadlines; reloadAt of 0 means no reload is scheduled, and
        /// watcher threads change it only through Interlocked.
        /// </summary>
        private long reloadAt, pollAt, watcherRetryAt, applyAt;
        /// <summary>
        /// Kept as an int of 0 or 1 so the watcher's Error thread can set it with Interlocked.
        /// </summary>
        private int watcherFailed;
        private volatile bool disposed;
        private bool retryApply;
        /// <summary>
        /// haveStamp stays false until the first read, so the first poll records a baseline instead
        /// of scheduling a reload.
        /// </summary>
        private bool haveStamp;
        private FileStamp observed;
        /// <summary>
        /// Each holds the last warning text of its kind, so an identical failure is warned about
        /// once rather than every retry.
        /// </summary>
        private string reloadError, watcherError, applyError, migrationError;

        internal static string GetPath(string configDirectory)
        {
            return Path.Combine(configDirectory, DirectoryName, FileName);
        }

        // Resolve aliases and flat outputs (Name.yaml and Name.0.yaml) exactly once.
        private static string CanonicalPath(string path)
        {
            // For example, FieldFilleting/FilletItems.yaml maps to FieldFilleting/fillet.yaml, and
            // a flat config/FieldFilleting.Fillets.yaml maps to config/FieldFilleting/fillet.yaml;
            // any other name is returned as its full path.
            string full = Path.GetFullPath(path), name = Path.GetFileName(full);

            if (string.Equals(name, PreviousFileName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, LegacyFiles.FilletsFileName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, ItemsFileName, StringComparison.OrdinalIgnoreCase))
            {
                string directory = Path.GetDirectoryName(full);
                return string.Equals(Path.GetFileName(directory), DirectoryName, StringComparison.OrdinalIgnoreCase) ?
                    Path.Combine(directory, FileName) : GetPath(directory);
            }

            return full;
        }

        internal FilletData(string path, bool watch = true)
        {
            // Construction order matters: the path is canonicalized first so legacy detection,
            // creation, migration and watching all refer to one file.
            FilePath = CanonicalPath(path);
            observeFiles = watch;
            Instance = this;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                List<string> legacy = LegacyPaths();
                // Only a missing active file is seeded; CreateNew throws if another process
                // creates it first, and the catch below turns that into a warning.
                if (!File.Exists(FilePath))
                {
                    // Migrate deliberate legacy content. Omission is deserialized into the exact current schema.
                    if (legacy.Count > 0) ImportLegacy(legacy);
                    else using (FileStream f = new FileStream(FilePath, FileMode.CreateNew, FileAccess.Write))
                        using (StreamWriter w = new StreamWriter(f, new UTF8Encoding(false))) w.Write(ReadBundledDefaults());
                }
                // Legacy files are archived only after the schema update succeeds; this also runs
                // when the active file already existed, so leftovers are moved aside on later
                // starts.
                if (UpdateSchema()) foreach (string old in legacy) ArchiveLegacyFile(old);
                Reload();
            }
            catch (Exception ex) { Plugin.Warn("Fillet YAML setup failed: " + ex.Message); }
            // Watching starts even when setup failed, so a file corrected later is still picked
            // up; Observe runs first to record the baseline stamp.
            if (observeFiles) { Observe(DateTime.UtcNow.Ticks); StartWatcher(DateTime.UtcNow.Ticks); }
        }

        private List<string> LegacyPaths()
        {
            // Migrate only FieldFilleting-owned legacy files, including the pre-subdirectory flat file.
            string directory = Path.GetDirectoryName(FilePath);
            // When the active file sits inside the FieldFilleting folder, the parent folder is
            // searched too, for the flat file used before the subfolder existed.
            bool grouped = string.Equals(Path.GetFileName(directory), DirectoryName, StringComparison.OrdinalIgnoreCase);
            string[] directories = grouped ? new[] { directory, Path.GetDirectoryName(directory) } : new[] { directory };
            List<string> result = new List<string>();
            foreach (string search in directories)
            {
                if (!Directory.Exists(search)) continue;
                string[] files = Directory.GetFiles(search);
                // Ordinal sorting makes the import order, and therefore duplicate priority, the
                // same on every run.
                Array.Sort(files, StringComparer.Ordinal);
                // Target order sets priority: item files first, then the previous flat name, then
                // the legacy name, then a fillet file found in the parent folder, each as .yaml or
                // .yml.
                foreach (string target in new[] { ItemsFileName, PreviousFileName, LegacyFiles.FilletsFileName, FileName })
                    foreach (string candidate in files)
                        if (candidate != FilePath &&
                            (string.Equals(Path.GetFileName(candidate), target, StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(Path.GetFileName(candidate), Path.ChangeExtension(target, ".yml"), StringComparison.OrdinalIgnoreCase)))
                            result.Add(candidate);
                // Inside the FieldFilleting folder, every other .yaml or .yml file is also treated
                // as legacy input and placed after the named targets.
                if (grouped && search == directory) foreach (string orphan in files)
                    if (orphan != FilePath && !result.Contains(orphan) &&
                        (string.Equals(Path.GetExtension(orphan), ".yaml", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(Path.GetExtension(orphan), ".yml", StringComparison.OrdinalIgnoreCase))) result.Add(orphan);
            }
            return result;
        }

        private static string ReadStable(string path, out FileStamp stamp)
        {
            // The 262144-byte (256 KiB) limit is checked on the stamp and again on the bytes read,
            // and a second stamp must match the first, or an IOException is thrown.
            stamp = FileStamp.Read(path);
            if (!stamp.Exists || stamp.Length > 262144L) throw new IOException("Fillet YAML is missing or exceeds 256 KiB: " + path);
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length > 262144 || !stamp.Same(FileStamp.Read(path))) throw new IOException("Fillet YAML changed while being read: " + path);
            return Encoding.UTF8.GetString(bytes);
        }

        private void ImportLegacy(List<string> paths)
        {
            // Preserve authored data. Later duplicate species are intentionally lower priority.
            List<FilletEntry> entries = new List<FilletEntry>();
            // Species are matched by Prefabname and the first file to supply one wins; with A
            // holding X and Y and B holding X and Z, the result is A's X, Y, then B's Z.
            HashSet<string> modernNames = new HashSet<string>(StringComparer.Ordinal);
            // Only files that were read and parsed are recorded here, with the stamp used later to
            // detect edits during migration.
            Dictionary<string, FileStamp> inputs = new Dictionary<string, FileStamp>(StringComparer.Ordinal);
            string singleFileText = null;
            foreach (string path in paths)
            {
                try
                {
                    FileStamp stamp; string text = ReadStable(path, out stamp);
                    // A complete old default file is replaced by the bundled defaults; any other
                    // text is upgraded to the current schema before parsing.
                    string canonical = IsLegacyDefault(text) ? ReadBundledDefaults() : FilletYaml.WithCurrentSchema(text);
                    FilletCatalog catalog = FilletYaml.Parse(canonical);
                    inputs.Add(path, stamp);
                    if (singleFileText == null) singleFileText = canonical;
                    foreach (FilletEntry entry in catalog.Entries) if (modernNames.Add(entry.Prefabname)) entries.Add(entry);
                }
                catch (Exception ex) { Plugin.Warn("Could not migrate fillet YAML; the original file is kept: " + path + ". " + ex.Message); }
            }
            if (singleFileText == null) throw new FormatException("No existing fillet YAML is valid; fix the original file before migration.");
            // A single valid input keeps its text as written; two or more are merged by
            // serializing the combined entries.
            string content = inputs.Count == 1 ? singleFileText : FilletYaml.Serialize(new FilletCatalog(entries));
            // The result is parsed once more so an unparseable merge throws before anything is
            // written.
            FilletYaml.Parse(content);
            string temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, content, new UTF8Encoding(false));
                foreach (KeyValuePair<string, FileStamp> input in inputs)
                    if (!input.Value.Same(FileStamp.Read(input.Key)))
                        throw new IOException("Fillet YAML changed during migration: " + input.Key);
                // File.Move fails if the active file appeared meanwhile, so such a file is not
                // overwritten; the finally block then removes the temp file.
                File.Move(temp, FilePath);
                Plugin.LogInfo("Migrated " + inputs.Count + " fillet YAML file(s) to " + FilePath + ". Earlier files take priority for duplicate species; original files are backed up.");
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }


        private void ArchiveLegacyFile(string source)
        {
            if (!File.Exists(source)) return;
            try
            {
                FileStamp stamp; string text = ReadStable(source, out stamp);
                // Parsing first leaves an invalid legacy file in place through the FormatException
                // branch, so it can still be corrected.
                FilletYaml.Parse(text);
                // Backups always go beside the active file, even for sources in the parent folder;
                // a name clash gets a GUID suffix.
                string backup = Path.Combine(Path.GetDirectoryName(FilePath), Path.GetFileName(source) + ".bak");
                if (File.Exists(backup)) backup += "." + Guid.NewGuid().ToString("N");
                if (!stamp.Same(FileStamp.Read(source))) throw new IOException("Fillet YAML changed before archival.");
                File.Move(source, backup);
                Plugin.LogInfo("Backed up obsolete fillet YAML to " + backup + ". Edit " + FilePath + " for live changes.");
            }
            catch (IOException ex) { Plugin.Warn("Could not archive obsolete fillet YAML; the active file is " + FilePath + ". " + ex.Message); }
            catch (UnauthorizedAccessException ex) { Plugin.Warn("Could not archive obsolete fillet YAML; the active file is " + FilePath + ". " + ex.Message); }
            catch (FormatException ex) { Plugin.Warn("Invalid legacy fillet YAML is kept for correction: " + source + ". " + ex.Message); }
        }

        // Bundled, reviewed source of truth for first-run generation and failed regeneration.
        private static string ReadBundledDefaults()
        {
            // The defaults are an embedded resource; a missing resource throws
            // FileNotFoundException instead of returning null.
            using (Stream s = typeof(Plugin).Assembly.GetManifestResourceStream("FieldFilleting.FilletsDefaults") ?? throw new FileNotFoundException("Bundled fillet YAML is unavailable."))
            using (StreamReader r = new StreamReader(s)) return r.ReadToEnd();
        }
        private static bool IsLegacyDefault(string text)
        {
            // Recognize only complete pre-raw-name defaults (including @base defaults) for schema migration.
            if (text.IndexOf("Prefabname: FGAGI_RawFish_", StringComparison.Ordinal) < 0) return false;
            // Both catalogs are parsed and must have the same entry count before entries are
            // compared.
            FilletCatalog old = FilletYaml.Parse(text), current = FilletYaml.Parse(ReadBundledDefaults());
            if (old.Entries.Count != current.Entries.Count) return false;
            foreach (FilletEntry entry in current.Entries)
            {
                // FilletCatalog keeps every current Prefabname longer than its prefix.
                FilletEntry prior = old.Find(entry.Prefabname); string species = entry.Prefabname.Substring(FilletApi.PrefabPrefix.Length).ToLowerInvariant();
                // A current name ending in fish4_cave must carry the plain fish4 title to count as
                // an old default.
                if (species == "fish4_cave") species = "fish4";
                if (prior == null || prior.Title != "$item_fish_raw ($animal_" + species + ")" ||
                    prior.Description != "" || prior.WeightPerUnit.GetValueOrDefault() != 1f ||
                    prior.UseModel != "FishRaw" || prior.PrefabnameCooked != "") return false;
            }
            // Only when every current entry has an exact old match is the whole file swapped for
            // the bundled defaults.
            return true;
        }
        private string NormalizeFile(string text, FileStamp before)
        {
            string temp = null;
            try
            {
                bool legacy = IsLegacyDefault(text);
                string current = legacy ? ReadBundledDefaults() : FilletYaml.WithCurrentSchema(text);
                // Text already in the current schema is returned without touching the disk.
                if (current == text) return text;
                temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temp, current, new UTF8Encoding(false));
                // The stamp taken when the text was read must still match, so an editor's save in
                // progress is never overwritten.
                if (!before.Same(FileStamp.Read(FilePath))) throw new IOException("Fillet YAML changed during migration; waiting for the save to finish.");
                // Keep the immutable pre-migration payload as a sibling backup.
                string backup = FilePath + (legacy ? ".legacy-default.bak" : ".schema.bak");
                if (File.Exists(backup)) backup += "." + Guid.NewGuid().ToString("N");
                // File.Replace swaps in the new content while keeping the old one as the backup;
                // clearing temp keeps the finally block from deleting the swapped file.
                File.Replace(temp, FilePath, backup); temp = null;
                Plugin.LogInfo("Converted fillet YAML to flat dbff entries in " + FilePath + ". Original data is backed up at " + backup + ".");
                return current;
            }
            finally { if (temp != null) { try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
        }
        private bool UpdateSchema()
        {
            // Returns true even when nothing needed converting; false stops legacy files from
            // being archived.
            try { FileStamp before; string text = ReadStable(FilePath, out before); NormalizeFile(text, before); return true; }
            catch (Exception ex) { Plugin.Warn("Could not migrate fillet YAML; original files are kept. " + ex.Message); return false; }
        }
        private bool IsTarget(string path)
        {
            // Paths are compared case-insensitively, because the watcher reports every file in the
            // folder.
            return string.Equals(path, FilePath, StringComparison.OrdinalIgnoreCase);
        }

        private void FileChanged(object sender, FileSystemEventArgs args)
        {
            // Runs on a watcher thread and only moves the reload deadline.
            if (IsTarget(args.FullPath)) QueueReload();
        }

        private void FileRenamed(object sender, RenamedEventArgs args)
        {
            // Either side of a rename can be the active file, for example an editor renaming its
            // temp file onto it.
            if (IsTarget(args.FullPath) || IsTarget(args.OldFullPath)) QueueReload();
        }

        private void WatchError(object sender, ErrorEventArgs args)
        {
            // The flag makes the next due Tick rebuild the watcher; the queued reload covers
            // events that may have been lost.
            Interlocked.Exchange(ref watcherFailed, 1);
            QueueReload();
        }

        private void StartWatcher(long now)
        {
            // The retry time is set first, so after success or failure no rebuild is tried for 5
            // seconds.
            watcherRetryAt = now + TimeSpan.FromSeconds(5.0).Ticks;
            try
            {
                // Retire a stale notifier before replacing it; the polling fallback owns changes meanwhile.
                watcher?.Dispose(); watcher = null;
                // The whole folder is watched with a FileName filter so renames onto the active
                // file are seen; IsTarget drops the other files.
                watcher = new FileSystemWatcher(Path.GetDirectoryName(FilePath), "*")
                {
                    NotifyFilter = NotifyFilters.CreationTime | NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
                };
                watcher.Changed += FileChanged;
                watcher.Created += FileChanged;
                watcher.Deleted += FileChanged;
                watcher.Renamed += FileRenamed;
                watcher.Error += WatchError;
                watcher.EnableRaisingEvents = true;
                watcherError = null;
            }
            catch (Exception ex) {
                watcher?.Dispose(); watcher = null;
                // Setup failures are warned about once per distinct message while polling carries
                // on.
                if (watcherError != ex.Message) Plugin.Warn("Fillet YAML watcher unavailable; file checks remain active. " + ex.Message);
                watcherError = ex.Message;
            }
        }

        // Coalesce watcher bursts and convert events to the Unity thread's single-writer task.
        internal void QueueReload()
        {
            // Each event moves the deadline 750 ms ahead, so a burst collapses into one reload:
            // events at 0, 200 and 500 ms lead to a reload at 1250 ms.
            if (!disposed) Interlocked.Exchange(ref reloadAt, DateTime.UtcNow.AddMilliseconds(750.0).Ticks);
        }

        // The background stamp only schedules validation; active reads keep the existing stable-change policy.
        private void Observe(long now)
        {
            try
            {
                FileStamp current = FileStamp.Read(FilePath);
                // Comparing with 0 schedules a reload only when none is pending, so polling never
                // delays a deadline the watcher already set.
                if (haveStamp && !current.Same(observed))
                    Interlocked.CompareExchange(ref reloadAt, now + TimeSpan.FromSeconds(0.75).Ticks, 0L);
                observed = current; haveStamp = true;
            }
            catch (IOException) { Interlocked.CompareExchange(ref reloadAt, now + TimeSpan.FromSeconds(1.0).Ticks, 0L); }
            catch (UnauthorizedAccessException) { Interlocked.CompareExchange(ref reloadAt, now + TimeSpan.FromSeconds(1.0).Ticks, 0L); }
        }

        internal void Tick() { Tick(DateTime.UtcNow); }
        internal void Tick(DateTime utcNow)
        {
            if (disposed) return;
            long now = utcNow.Ticks;
            if (observeFiles && now >= pollAt)
            {
                // Polling and watcher checks run at most once per second.
                pollAt = now + TimeSpan.FromSeconds(1.0).Ticks;
                Observe(now);
                // The watcher is rebuilt when it is missing or has reported an error, but not
                // before its retry time.
                if (now >= watcherRetryAt && (watcher == null || Interlocked.CompareExchange(ref watcherFailed, 0, 0) != 0))
                { Interlocked.Exchange(ref watcherFailed, 0); StartWatcher(now); }
            }
            long due = Interlocked.Read(ref reloadAt);
            // The deadline is cleared only if it is unchanged; if a watcher event moved it
            // meanwhile, the reload waits for the new deadline.
            if (due != 0L && now >= due && Interlocked.CompareExchange(ref reloadAt, 0L, due) == due) Reload(utcNow);
            // A failed item refresh is retried once its one-second delay has passed.
            if (retryApply && now >= applyAt) Apply(utcNow);
        }

        private FilletCatalog ReadCatalog()
        {
            FileStamp before = FileStamp.Read(FilePath);
            if (!before.Exists) throw new FileNotFoundException("Fillet YAML is missing.", FilePath);
            // Oversized files are rejected from the stamp before they are opened.
            if (before.Length > 262144L) throw new FormatException("YAML file exceeds 256 KiB.");
            string text;
            // Do not allow normalization below to happen while this read handle is still closing on Windows.
            using (FileStream stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                char[] buffer = new char[4096]; StringBuilder builder = new StringBuilder(); int count;
                while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // This counts decoded characters, not bytes, against the same 262144 limit.
                    if (builder.Length + count > 262144) throw new FormatException("YAML file exceeds 256 KiB.");
                    builder.Append(buffer, 0, count);
                }
                text = builder.ToString();
            }
            FileStamp after = FileStamp.Read(FilePath);
            if (!before.Same(after)) throw new IOException("Fillet YAML changed during reading; waiting for the save to finish.");
            // Parsing happens before normalization, so an invalid file throws here and Reload
            // keeps the previous catalog.
            FilletCatalog catalog = FilletYaml.Parse(text);
            try
            {
                // A failed normalization is not a reload failure; the parsed current state stays authoritative.
                string normalized = NormalizeFile(text, after);
                // After a rewrite, the catalog and stamp are taken from the new content so polling
                // does not treat this write as an outside change.
                if (normalized != text) { catalog = FilletYaml.Parse(normalized); after = FileStamp.Read(FilePath); }
                migrationError = null;
            }
            catch (IOException) { throw; }
            catch (Exception ex) { if (migrationError != ex.Message) Plugin.Warn("Valid legacy fillet data loaded, but its on-disk conversion failed: " + ex.Message); migrationError = ex.Message; }
            // Recording the stamp keeps the next poll from queuing a reload of what was just read.
            observed = after;
            haveStamp = true;
            return catalog;
        }

        internal void Reload() { Reload(DateTime.UtcNow); }

        private void Reload(DateTime now)
        {
            if (disposed) return;
            FilletCatalog catalog;
            try { catalog = ReadCatalog(); reloadError = null; }
            catch (Exception ex) {
                string message = ex.GetType().Name + ": " + ex.Message;
                if (reloadError != message) Plugin.Warn("Fillet YAML reload failed; keeping the last valid catalog. " + FilePath + ": " + message);
                reloadError = message;
                // Transient IO errors retry 750 ms later; a missing file or folder and format
                // errors wait for the next file change instead.
                if (ex is IOException && !(ex is FileNotFoundException) && !(ex is DirectoryNotFoundException))
                    Interlocked.Exchange(ref reloadAt, now.AddMilliseconds(750.0).Ticks);
                return;
            }
            // An unchanged catalog skips apply, events and logging.
            if (catalog.Same(Local)) return;
            // When Locked, the new Local is stored for later but not applied, because Effective
            // then reads Remote.
            Local = catalog; if (!Locked) { Apply(now); AuthorityChanged?.Invoke(); }
            Plugin.LogInfo("Loaded " + catalog.Entries.Count + " fillet YAML entries from " + FilePath + (Locked ? ". Local preferences saved; multiplayer item data is controlled by the server." : retryApply ? ". Catalog accepted; item refresh is pending and will retry." : ". " + UniqueFilletItems.DataStatus()));
        }

        private void Apply(DateTime now)
        {
            // A failed refresh is retried from Tick after a short delay.
            try { UniqueFilletCooking.RefreshAll(ObjectDB.instance); UniqueFilletItems.RefreshData(); retryApply = false; applyError = null; }
            catch (Exception ex) {
                retryApply = true; applyAt = now.AddSeconds(1.0).Ticks;
                // Failures from reflection calls are unwrapped so the warning shows the real
                // cause.
                if (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                if (applyError != ex.Message) Plugin.Warn("Fillet YAML was accepted, but item refresh is pending and will retry. " + ex);
                applyError = ex.Message;
            }
            // The UI refresh is queued whether or not the item refresh succeeded.
            FilletUiRefresh.Queue();
        }

        internal void SetClient(bool client)
        {
            if (Locked == client) return;
            // Switching modes drops any server catalog, so a client uses Empty until Receive and a
            // host goes back to Local.
            Locked = client; Remote = null; Apply(DateTime.UtcNow);
        }

        internal void Receive(FilletCatalog data)
        {
            // Server data is ignored unless in client mode, and null is ignored.
            if (!Locked || data == null) return;
            Remote = data; Apply(DateTime.UtcNow);
        }

        internal void WaitForServer()
        {
            // Clearing Remote makes Effective return Empty until the server sends a new catalog.
            if (Locked && Remote != null) { Remote = null; Apply(DateTime.UtcNow); }
        }

        public void Dispose()
        {
            if (disposed) return;
            // SetClient runs before disposed is set, so leaving client mode still reapplies Local
            // data.
            watcher?.Dispose(); watcher = null; SetClient(false);
            disposed = true; retryApply = false; Interlocked.Exchange(ref reloadAt, 0L);
            if (Instance == this) Instance = null;
        }

        private struct FileStamp
        {
            /// <summary>
            /// Two stamps match only if existence, length and both UTC timestamps match; a missing
            /// file reads as the default stamp.
            /// </summary>
            internal bool Exists; internal long Length, Write, Created;
            internal static FileStamp Read(string path)
            {
                FileInfo info = new FileInfo(path);
                return info.Exists ? new FileStamp { Exists = true, Length = info.Length, Write = info.LastWriteTimeUtc.Ticks, Created = info.CreationTimeUtc.Ticks } : default(FileStamp);
            }
            internal bool Same(FileStamp other) { return Exists == other.Exists && Length == other.Length && Write == other.Write && Created == other.Created; }
        }

        internal event Action AuthorityChanged;
        /// <summary>
        /// Clients without server data get an empty catalog, never their own Local file.
        /// </summary>
        internal FilletCatalog Effective { get { return Locked ? (Remote ?? FilletCatalog.Empty) : Local; } }
        internal bool Locked { get; private set; }
    }
}

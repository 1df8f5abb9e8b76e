/*
 * Loads custom PNG icons, one per registered prefab name, from a local directory into Unity
 * sprites and keeps them current as the files change. Callers register names through Register or
 * Find, and only registered names are matched to files whose base name starts with the fillet
 * prefix. FileSystemWatcher callbacks and a two-second metadata poll in Tick both move a shared
 * reloadAt tick deadline. Tick then runs Reload once that deadline passes and its compare-and-swap
 * clears it. Reload reads, validates and decodes each changed file, retires the replaced sprites
 * after a delay, and triggers item and UI refreshes. On a headless or dedicated host, watching is
 * suspended and nothing is decoded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace FishGrazingAsImGoing;

internal sealed class FilletIcons : IDisposable
{
    /// <summary>
    /// Holds the most recently constructed instance; Dispose clears it only if it still points to
    /// that instance.
    /// </summary>
    internal static FilletIcons Instance;
    internal readonly string DirectoryPath;
    /// <summary>
    /// Largest accepted file size in bytes (8 MiB). Files under 24 bytes are also rejected, because
    /// ValidatePng reads the header through byte 23.
    /// </summary>
    const int MaxBytes = 8388608;
    /// <summary>
    /// Largest width or height in pixels, checked from the header before Unity decodes the image.
    /// </summary>
    const int MaxDimension = 2048;
    /// <summary>
    /// Holds a key for every registered prefab, whether or not a matching file exists.
    /// </summary>
    readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
    readonly bool observeFiles;
    FileSystemWatcher watcher;
    /// <summary>
    /// Tick count at which a reload is due, or 0 when none is pending. Watcher callbacks write it
    /// from other threads, so every access goes through Interlocked.
    /// </summary>
    long reloadAt;
    /// <summary>
    /// Time of the next metadata poll in ticks; it is also reset to 0 when a headless suspension
    /// ends.
    /// </summary>
    long pollAt;
    /// <summary>
    /// Earliest time in ticks for the next watcher restart attempt.
    /// </summary>
    long watcherRetryAt;
    /// <summary>
    /// Set to 1 by the watcher's Error event, which tells Tick to rebuild the watcher.
    /// </summary>
    int watcherFailed;
    volatile bool disposed;
    /// <summary>
    /// True while Tick is skipping work on a headless host. Leaving that state forces a full
    /// reload.
    /// </summary>
    bool suspended;
    /// <summary>
    /// Last warning text, so a repeated directory or watcher failure is logged once until its
    /// message changes.
    /// </summary>
    string directoryError;
    string watcherError;
    internal static string GetPath(string configDirectory) => Path.Combine(configDirectory, FilletData.DirectoryName, "icons");
    /// <summary>
    /// True with a null graphics device or on a dedicated server, where no icon textures are built.
    /// </summary>
    static bool Headless => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
        ZNet.instance != null && ZNet.instance.IsDedicated();

    /// <summary>
    /// A failure to create the directory only produces a warning; StartWatcher and later polls try
    /// again. Watching starts only when it is requested and a graphics device exists.
    /// </summary>
    internal FilletIcons(string path, bool watch = true)
    {
        DirectoryPath = Path.GetFullPath(path);
        observeFiles = watch;
        Instance = this;
        try
        {
            Directory.CreateDirectory(DirectoryPath);
        }
        catch (Exception ex)
        {
            WarnDirectory(ex);
        }
        Plugin.LogInfo($"Fillet icons: {DirectoryPath} (local PNG files, matched by prefab name).");
        if (observeFiles && !Headless) StartWatcher(DateTime.UtcNow.Ticks);
    }

    /// <summary>
    /// Adding a new name makes a reload due at once, so the next Tick reloads every entry. Repeated
    /// names and calls after Dispose do nothing.
    /// </summary>
    internal void Register(string prefab)
    {
        if (disposed || entries.ContainsKey(prefab)) return;
        entries.Add(prefab, new Entry());
        Interlocked.Exchange(ref reloadAt, DateTime.UtcNow.Ticks);
    }

    /// <summary>
    /// Returns null until a reload has loaded a file for this prefab. It also returns null after
    /// Dispose, since Register refuses new names and entries are cleared.
    /// </summary>
    internal Sprite[] Find(string prefab)
    {
        Register(prefab);
        return entries.TryGetValue(prefab, out Entry entry) ? entry.Icons : null;
    }

    static bool IsIcon(string path) =>
        Path.GetFileNameWithoutExtension(path).StartsWith(FilletApi.PrefabPrefix, StringComparison.Ordinal) &&
        string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Watcher events arrive on other threads, so these handlers only move the reload deadline and
    /// never touch entries.
    /// </summary>
    void Changed(object sender, FileSystemEventArgs args)
    {
        if (IsIcon(args.FullPath)) QueueReload();
    }
    void Renamed(object sender, RenamedEventArgs args)
    {
        if (IsIcon(args.FullPath) || IsIcon(args.OldFullPath)) QueueReload();
    }
    /// <summary>
    /// Lost events are possible after an error, so this both marks the watcher for a rebuild and
    /// schedules a reload.
    /// </summary>
    void WatchError(object sender, ErrorEventArgs args)
    {
        Interlocked.Exchange(ref watcherFailed, 1);
        QueueReload();
    }
    /// <summary>
    /// Overwrites any earlier deadline with one 750 ms ahead, so a burst of events turns into a
    /// single reload after the last event.
    /// </summary>
    internal void QueueReload()
    {
        if (!disposed) Interlocked.Exchange(ref reloadAt, DateTime.UtcNow.AddMilliseconds(750).Ticks);
    }

    void WarnDirectory(Exception ex)
    {
        if (directoryError != ex.Message) Plugin.Warn($"Fillet icons could not be checked; existing icons are retained. {ex.Message}");
        directoryError = ex.Message;
    }

    /// <summary>
    /// Whether setup succeeds or fails, the next restart is not attempted sooner than 5 seconds
    /// (50,000,000 ticks) later. The old watcher is disposed and the directory recreated first, in
    /// case it was removed.
    /// </summary>
    void StartWatcher(long now)
    {
        watcherRetryAt = now + 50000000L;
        try
        {
            watcher?.Dispose();
            watcher = null;
            Directory.CreateDirectory(DirectoryPath);
            watcher = new FileSystemWatcher(DirectoryPath, "*");
            watcher.NotifyFilter = NotifyFilters.CreationTime | NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size;
            watcher.Changed += Changed;
            watcher.Created += Changed;
            watcher.Deleted += Changed;
            watcher.Renamed += Renamed;
            watcher.Error += WatchError;
            watcher.EnableRaisingEvents = true;
            watcherError = null;
        }
        catch (Exception ex)
        {
            watcher?.Dispose();
            watcher = null;
            if (watcherError != ex.Message) Plugin.Warn($"Fillet icon watcher unavailable; metadata checks remain active. {ex.Message}");
            watcherError = ex.Message;
        }
    }

    /// <summary>
    /// Maps each registered prefab to its file and returns an empty map when the directory is
    /// missing; other IO errors reach the caller. Files are sorted ordinally, so among base-name
    /// duplicates the first one wins consistently. For example, with Cod.PNG and Cod.png, 'P'
    /// (0x50) sorts before 'p' (0x70), so Cod.PNG is used.
    /// </summary>
    Dictionary<string, string> Paths()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!Directory.Exists(DirectoryPath)) return result;
        foreach (string file in Directory.GetFiles(DirectoryPath).OrderBy(x => x, StringComparer.Ordinal).Where(IsIcon))
        {
            string prefab = Path.GetFileNameWithoutExtension(file);
            if (!entries.ContainsKey(prefab) || result.ContainsKey(prefab)) continue;
            result.Add(prefab, file);
        }
        return result;
    }

    internal void Tick() => Tick(DateTime.UtcNow);

    internal void Tick(DateTime utcNow)
    {
        if (disposed) return;
        if (Headless)
        {
            // Entering headless mode drops the watcher once. Sprites that are already loaded stay
            // in their entries.
            if (!suspended) { watcher?.Dispose(); watcher = null; suspended = true; }
            return;
        }

        long now = utcNow.Ticks;
        // After a suspension, both timers are cleared and a reload is due immediately, because
        // files may have changed unseen.
        if (suspended) { suspended = false; pollAt = watcherRetryAt = 0L; Interlocked.Exchange(ref reloadAt, now); }
        if (observeFiles && now >= pollAt)
        {
            // The poll runs every 2 seconds (20,000,000 ticks), which catches changes when the
            // watcher is missing or has missed events.
            pollAt = now + 20000000L;
            try
            {
                if (entries.Count > 0)
                {
                    Dictionary<string, string> current = Paths();
                    foreach (KeyValuePair<string, Entry> pair in entries)
                    {
                        current.TryGetValue(pair.Key, out string path);
                        Stamp stamp = Stamp.Read(path);
                        Entry entry = pair.Value;
                        // A never-seen entry, or any change in path, size or timestamps, schedules
                        // a reload 0.75 s out. It does so only when none is pending, so an earlier
                        // watcher deadline is kept.
                        if (!entry.Seen || !stamp.Same(entry.Observed))
                            Interlocked.CompareExchange(ref reloadAt, now + 7500000L, 0L);
                        // Stamps are updated even when the reload is not scheduled here, so one
                        // change causes one reload rather than one per poll.
                        entry.Observed = stamp;
                        entry.Seen = true;
                    }
                }

                if (now >= watcherRetryAt && (watcher == null || Interlocked.CompareExchange(ref watcherFailed, 0, 0) != 0))
                {
                    Interlocked.Exchange(ref watcherFailed, 0);
                    StartWatcher(now);
                }
            }
            catch (Exception ex)
            {
                WarnDirectory(ex);
            }
        }
        // The compare-and-swap clears the deadline only if no watcher thread moved it meanwhile. A
        // newer deadline is left for a later Tick.
        long due = Interlocked.Read(ref reloadAt);
        if (due != 0L && now >= due && Interlocked.CompareExchange(ref reloadAt, 0L, due) == due)
            Reload(utcNow);
    }

    internal void Reload() => Reload(DateTime.UtcNow);
    /// <summary>
    /// All registered entries are handled in one pass. An exception for one entry is logged, leaves
    /// that entry's previous sprites in place, and does not stop the others.
    /// </summary>
    void Reload(DateTime utcNow)
    {
        if (disposed || Headless || entries.Count == 0) return;
        Dictionary<string, string> paths;
        try
        {
            paths = Paths();
            // A successful listing clears the stored directory error, so a failure that recurs
            // later is logged again.
            directoryError = null;
        }
        catch (Exception ex)
        {
            WarnDirectory(ex);
            return;
        }

        bool changed = false;
        foreach (KeyValuePair<string, Entry> pair in entries)
        {
            Entry entry = pair.Value;
            Texture2D texture = null;
            Sprite sprite = null;
            try
            {
                paths.TryGetValue(pair.Key, out string path);
                Stamp stamp = Stamp.Read(path);
                entry.Observed = stamp;
                entry.Seen = true;
                // A missing or vanished file drops the custom sprite. The cached bytes are cleared
                // too, so a later file with the same content is decoded again.
                if (stamp.Path == null)
                {
                    if (entry.Icons != null) { Retire(entry); entry.Icons = null; entry.Texture = null; changed = true; }
                    entry.Bytes = null;
                    entry.Error = null;
                    entry.Retries = 0;
                    continue;
                }
                // The size is checked from metadata before opening and again on the open stream,
                // since the file may change in between.
                if (stamp.Length < 24L || stamp.Length > MaxBytes)
                    throw new FormatException("PNG must be between 24 bytes and 8 MiB.");
                byte[] bytes;
                // Sharing ReadWrite and Delete lets other programs keep writing to or deleting the
                // file while it is being read.
                using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (input.Length < 24L || input.Length > MaxBytes)
                        throw new IOException("PNG changed during reading.");
                    bytes = new byte[(int)input.Length];
                    int offset = 0;
                    // Read may return fewer bytes than requested, so this loops until the buffer
                    // is full or the stream ends. A short read or an extra trailing byte means the
                    // file changed size.
                    for (int count; offset < bytes.Length && (count = input.Read(bytes, offset, bytes.Length - offset)) > 0;) offset += count;
                    if (offset != bytes.Length || input.ReadByte() != -1)
                        throw new IOException("PNG changed during reading.");
                }
                // A stamp that differs after reading means the file was rewritten during the read.
                // As an IOException, it qualifies for a retry.
                if (!stamp.Same(Stamp.Read(path))) throw new IOException("PNG changed during reading.");
                // Identical bytes skip decoding, so touching a file without changing its content
                // keeps the current sprite and clears any error.
                if (entry.Bytes != null && entry.Bytes.SequenceEqual(bytes))
                {
                    entry.Error = null;
                    entry.Retries = 0;
                    continue;
                }
                ValidatePng(bytes);
                // LoadImage replaces the 2x2 placeholder size. Its true argument makes the texture
                // non-readable once it is uploaded.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = pair.Key + "_Icon", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
                };
                if (!texture.LoadImage(bytes, true))
                    throw new FormatException("Unity could not decode this PNG.");
                // The rectangle covers the whole decoded image, with the pivot at the centre and
                // 100 pixels per unit.
                sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f), 100f);
                if (sprite == null) throw new FormatException("Unity could not create the icon sprite.");
                sprite.name = pair.Key + "_Icon";
                // The old sprite is retired only after the new one exists, so a failed decode
                // keeps the previous icon.
                Retire(entry);
                entry.Texture = texture;
                entry.Icons = new[] { sprite };
                entry.Bytes = bytes;
                entry.Error = null;
                entry.Retries = 0;
                // Nulling the locals passes ownership to the entry, so the catch block cannot
                // destroy objects that are now in use.
                texture = null;
                sprite = null;
                changed = true;
            }
            catch (Exception ex)
            {
                if (sprite != null) UnityEngine.Object.Destroy(sprite);
                if (texture != null) UnityEngine.Object.Destroy(texture);
                if (entry.Error != ex.Message)
                    Plugin.Warn($"Could not load fillet icon {pair.Key}.png; keeping its previous/default icon. {ex.Message}");
                entry.Error = ex.Message;
                // Only IO failures are retried. Retries of 0, 1 and 2 pass the check, giving three
                // retries; after that the entry stays failed until a load succeeds or the file
                // disappears. Each retry is set one second out only when no reload is pending.
                if (ex is IOException && entry.Retries++ < 3)
                    Interlocked.CompareExchange(ref reloadAt, utcNow.AddSeconds(1d).Ticks, 0L);
            }
        }
        // Refreshes run once per pass, and only when some entry's sprite was added, replaced or
        // removed.
        if (changed)
        {
            UniqueFilletItems.RefreshIcons();
            FilletUiRefresh.Queue();
        }
    }

    /// <summary>
    /// Rejects data whose first 16 bytes differ from the fixed header, then reads width and height
    /// as big-endian 32-bit values at offsets 16 and 20. Using long keeps values of 2^31 or more
    /// positive. For example, bytes 00 00 04 00 give 1024, which is accepted, while 00 00 10 00
    /// give 4096, which is rejected.
    /// </summary>
    internal static void ValidatePng(byte[] bytes)
    {
        byte[] header = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 };
        if (bytes.Length < 24 || !bytes.Take(header.Length).SequenceEqual(header))
            throw new FormatException("Expected a PNG image with an IHDR header.");
        long width = ((long)bytes[16] << 24) | ((long)bytes[17] << 16) | ((long)bytes[18] << 8) | bytes[19];
        long height = ((long)bytes[20] << 24) | ((long)bytes[21] << 16) | ((long)bytes[22] << 8) | bytes[23];
        if (width < 1 || height < 1 || width > MaxDimension || height > MaxDimension)
            throw new FormatException($"PNG dimensions must be between 1 and {MaxDimension} pixels per side.");
    }

    /// <summary>
    /// Destruction is deferred by 120 seconds rather than done at once, which leaves time for item
    /// and UI refreshes to move off the old sprite.
    /// </summary>
    static void Retire(Entry entry)
    {
        if (entry.Icons != null)
            foreach (Sprite sprite in entry.Icons) UnityEngine.Object.Destroy(sprite, 120f);
        if (entry.Texture != null) UnityEngine.Object.Destroy(entry.Texture, 120f);
    }

    /// <summary>
    /// Instance is cleared before UniqueFilletItems.RefreshIcons runs, and only when it still
    /// refers to this object. Sprites and textures are then destroyed at once, without Retire's
    /// delay.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        watcher?.Dispose();
        watcher = null;
        if (Instance == this) { Instance = null; UniqueFilletItems.RefreshIcons(); }
        foreach (Entry entry in entries.Values)
        {
            if (entry.Icons != null)
                foreach (Sprite sprite in entry.Icons) UnityEngine.Object.Destroy(sprite);
            if (entry.Texture != null) UnityEngine.Object.Destroy(entry.Texture);
        }
        entries.Clear();
    }

    /// <summary>
    /// Bytes caches the last loaded file to detect unchanged content. Observed and Seen drive the
    /// poll, Error suppresses repeated warnings, and Retries counts IO retries.
    /// </summary>
    sealed class Entry
    {
        internal Sprite[] Icons;
        internal Texture2D Texture;
        internal byte[] Bytes;
        internal Stamp Observed;
        internal bool Seen;
        internal string Error;
        internal int Retries;
    }

    /// <summary>
    /// The default value with a null Path stands for "no file", so two missing-file stamps compare
    /// equal.
    /// </summary>
    struct Stamp
    {
        internal string Path; internal long Length; internal long Write; internal long Created;
        internal static Stamp Read(string path)
        {
            if (path == null) return default(Stamp);
            var info = new FileInfo(path);
            return info.Exists ? new Stamp { Path = path, Length = info.Length, Write = info.LastWriteTimeUtc.Ticks, Created = info.CreationTimeUtc.Ticks } : default(Stamp);
        }
        internal bool Same(Stamp other) => Path == other.Path && Length == other.Length && Write == other.Write && Created == other.Created;
    }
}

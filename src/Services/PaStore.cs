/*
 * Stores which audio file plays for each announcement stage and an announcement-music playlist,
 * grouped into named sets, as a JSON config under the app's "pas" folder with copied audio in one
 * subfolder per set. Most public members take the one static lock, load the config lazily through
 * Config, change it and call Save. Load also runs cleanups and one-time migrations, and may
 * rewrite the file. ResolvePathUnlocked turns a stage into a playable path, preferring the shipped
 * audio for stages marked bundled. SeedDefaultsIfFirstRun installs the shipped PA01-PA12 into a
 * Default set once, guarded by a marker file, and members named Unlocked expect the caller to
 * already hold the lock.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Linq;
using System.Security.Cryptography;
using System.IO;

namespace Melsavio.Services;

/// <summary>
/// Persists the imported Passenger-Announcement files assigned to each announcement stage, grouped
/// into named sets, so the user imports PA audio once and the right clip resolves from then on.
/// Imported files are copied into app storage (the user's source files can move). Stages marked as
/// bundled resolve to the app's default PA audio in the chosen announcement language.
/// </summary>
public static class PaStore
{
    private const string DefaultSetName = "Default";
    /// <summary>
    /// Stages are numbered 1 through this count: ResolvePathUnlocked, SetPath and Load reject other
    /// numbers, and BulkImportNamedFiles's pattern only admits 01-12; NewId also uses it as the id
    /// length.
    /// </summary>
    public const int DefaultPaCount = 12;
    /// <summary>
    /// Guards _config and every save; C# lock is reentrant, so Unlocked helpers and nested property
    /// reads inside a locked block do not deadlock.
    /// </summary>
    private static readonly object _lock = new();
    public static event EventHandler? EnabledChanged;
    /// <summary>
    /// Null until Config is first read; Save() serializes this field as it stands, which is why
    /// EnsureLoaded reads Config before saving.
    /// </summary>
    private static PaConfig? _config;
    /// <summary>
    /// Rewritten by every Save attempt and read through LastSaveFailed.
    /// </summary>
    private static bool _lastSaveFailed;

    // Root holds config.json plus a per-set subfolder of imported audio.
    public static string Dir => Path.Combine(AppPaths.Root, "pas");
    private static string ConfigPath => Path.Combine(Dir, "config.json");
    // A set = its own config entry + its own audio subfolder under sets/<id>.
    private static string SetsRoot => Path.Combine(Dir, "sets");
    private static string SetDir(string id) => Path.Combine(SetsRoot, id);

    /// <summary>
    /// Paths maps a stage to the absolute path of its copied file; BundledStages marks stages that
    /// try the shipped audio before that copy, so a seeded stage keeps its copy as a fallback.
    /// </summary>
    private sealed class PaSet
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public Dictionary<int, string> Paths { get; set; } = new();
        public HashSet<int> BundledStages { get; set; } = new();
        // Announcement music playlist order: file names of the set's imported music.
        public List<string> MusicOrder { get; set; } = new();
    }

    /// <summary>
    /// Serialized with default System.Text.Json options, so JSON keys match these property names
    /// exactly.
    /// </summary>
    private sealed class PaConfig
    {
        public bool Enabled { get; set; } = true;
        public double Volume { get; set; } = 0.8;
        public double MusicVolume { get; set; } = 0.5;
        public string DefaultAnnouncementLanguage { get; set; } = "auto";
        /// <summary>
        /// Keeps the old "Paths" key readable; Load moves its entries into a set and nulls it, so
        /// it is written back only as null.
        /// </summary>
        [JsonPropertyName("Paths")]
        public Dictionary<int, string>? Paths { get; set; }   // legacy flat map (v1) → migrated into Sets
        /// <summary>
        /// One-time migration counters checked in Load: below 1 and below 2 respectively mean the
        /// step has not run; a fresh config starts with both already done.
        /// </summary>
        public int BundledLanguageVersion { get; set; }
        public int BundledPaVersion { get; set; }
        public string ActiveSetId { get; set; } = "";
        public List<PaSet> Sets { get; set; } = new();
    }

    /// <summary>
    /// Used only for music filtering and counting; the match is case-insensitive, so "song.MP3"
    /// counts, while PA imports through SetPath accept any extension.
    /// </summary>
    private static readonly string[] AudioExtensions = { ".mp3", ".wav", ".m4a", ".aac", ".ogg", ".flac" };
    private static bool IsAudioFile(string path) =>
        AudioExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    // A file only counts as usable audio when it exists and is not zero-length.
    private static bool HasFileContent(string path)
    {
        return File.Exists(path) && new FileInfo(path).Length > 0;
    }
    private static PaConfig Config
    {
        // The ??= runs under the lock, so Load runs once; Load catches its own errors and returns
        // fresh defaults, so this getter does not return null.
        get { lock (_lock) return _config ??= Load(); }
    }

    public static bool Enabled
    {
        get { lock (_lock) return Config.Enabled; }
        set
        {
            bool changed;
            // The old value is compared before writing so the event fires only on a real change,
            // and it is raised after the lock is released; a failed save here is reported only
            // through LastSaveFailed and SaveStateChanged.
            lock (_lock) { changed = Config.Enabled != value; Config.Enabled = value; Save(); }
            if (changed)
                EnabledChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    public static double Volume
    {
        get { lock (_lock) return Config.Volume; }
        // Out-of-range input is clamped rather than rejected: 1.3 is stored as 1.0 and -0.2 as
        // 0.0.
        set { lock (_lock) { Config.Volume = Math.Clamp(value, 0d, 1d); Save(); } }
    }

    // Music loudness, kept independent from the PA volume.
    public static double MusicVolume
    {
        get { lock (_lock) return Config.MusicVolume; }
        set { lock (_lock) { Config.MusicVolume = Math.Clamp(value, 0d, 1d); Save(); } }
    }

    // Default-audio language, independent of the UI language unless set to "auto".
    public static string DefaultAnnouncementLanguage
    {
        get { lock (_lock) return Config.DefaultAnnouncementLanguage; }
        set
        {
            // Serialize the setting and its durable save. A failed write
            // restores the prior preference and reports the failure.
            lock (_lock)
            {
                var oldLanguage = Config.DefaultAnnouncementLanguage;
                // Stores whatever LanguagePreferences.Normalize returns for the input, and the old
                // value is kept to restore it if the write fails.
                Config.DefaultAnnouncementLanguage = LanguagePreferences.Normalize(value);
                if (Save())
                    return;
                Config.DefaultAnnouncementLanguage = oldLanguage;
                throw new IOException("Couldn't save announcement language.");
            }
        }
    }

    // The effective default-audio language: "auto" follows the UI language,
    // any explicit choice stays pinned.
    private static string ResolvedDefaultLanguage =>
        Config.DefaultAnnouncementLanguage == "auto"
            ? LocalizationService.Instance.Language
            : Config.DefaultAnnouncementLanguage;

    // Bundled default PA audio: the base folder holds the English files, "ko" holds the Korean ones.
    private static string BundledDefaultSetDir =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "audio", "default-pa");
    /// <summary>
    /// Only the existence of this marker file is checked, never its content.
    /// </summary>
    private const string BundledDefaultSeedMarkerName = ".bundled-default-v1";
    private static string SeedSentinel => Path.Combine(Dir, BundledDefaultSeedMarkerName);
    /// <summary>
    /// Any language other than "ko" maps to the base folder: stage 3 with "ko" gives
    /// default-pa/ko/PA03.mp3, while "en" or any other value gives default-pa/PA03.mp3, which is
    /// why "en" works as the English fallback elsewhere.
    /// </summary>
    private static string BundledPath(int stage, string language)
    {
        if (language == "ko")
            return Path.Combine(BundledDefaultSetDir, "ko", $"PA{stage:00}.mp3");
        return Path.Combine(BundledDefaultSetDir, $"PA{stage:00}.mp3");
    }

    // ---- Set APIs (multi-set system) ----
    public static string ActiveSetName
    {
        // Reading the name can repair an empty set list or a dangling active id through
        // ActiveSetUnlocked without saving.
        get { lock (_lock) return ActiveSetUnlocked().Name; }
        set
        {
            lock (_lock)
            {
                // The lookup is exact and case-sensitive; an unknown name leaves the selection
                // unchanged and does not save.
                var s = Config.Sets.FirstOrDefault(x => x.Name == value);
                if (s != null) { Config.ActiveSetId = s.Id; Save(); }
            }
        }
    }

    public static IReadOnlyList<string> SetNames
    {
        // Returns a fresh list in config order, taken under the lock, so callers can iterate it
        // while sets change.
        get { lock (_lock) return Config.Sets.Select(s => s.Name).ToList(); }
    }

    // Counts the stages of a set that resolve to a playable file.
    public static int AssignedCount(string name)
    {
        lock (_lock)
        {
            var set = Config.Sets.FirstOrDefault(s => s.Name == name);
            if (set == null)
                return 0;

            // Uses the same resolution as playback, so a bundled stage counts whenever its shipped
            // file exists, even with no copy in the set.
            return Enumerable.Range(1, DefaultPaCount)
                .Count(stage => ResolvePathUnlocked(set, stage) != null);
        }
    }

    /// Creates a new set; optionally seed it by copying the audio paths of an existing set (the Default-set
    /// modify flow: copy the active set's PAs into a new set, then edit). Returns the set name or null if it exists/invalid.
    public static string? CreateSet(string name, string? copyFromName = null)
    {
        // Names are trimmed, and duplicates are checked case-insensitively, while the copyFromName
        // lookup below is exact and case-sensitive.
        name = (name ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name)) return null;
        lock (_lock)
        {
            if (Config.Sets.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))) return null; // dup
            var set = new PaSet { Id = NewId(), Name = name };
            // The set is added before copying, so a copy failure is caught below and the new set
            // is still saved and returned, possibly only partly filled.
            Config.Sets.Add(set);
            try
            {
                var src = copyFromName == null ? null : Config.Sets.FirstOrDefault(s => s.Name == copyFromName);
                if (src != null)
                {
                    Directory.CreateDirectory(SetDir(set.Id));
                    // Only entries whose file still exists are copied, keeping their file names,
                    // into the new set's folder; a stage whose file is gone is left unassigned.
                    foreach (var kv in src.Paths) if (!string.IsNullOrWhiteSpace(kv.Value) && File.Exists(kv.Value))
                    {
                        var dest = Path.Combine(SetDir(set.Id), Path.GetFileName(kv.Value));
                        File.Copy(kv.Value, dest, true);
                        set.Paths[kv.Key] = dest;
                    }
                    // Every file in the source music folder is copied, whatever its extension.
                    var srcMusic = MusicDir(src.Id);
                    if (Directory.Exists(srcMusic))
                    {
                        var dstMusic = MusicDir(set.Id);
                        Directory.CreateDirectory(dstMusic);
                        foreach (var f in Directory.GetFiles(srcMusic))
                            File.Copy(f, Path.Combine(dstMusic, Path.GetFileName(f)), true);
                    }
                    // Order and bundled markers are copied after the files, so an exception during
                    // copying leaves the new set without them.
                    set.MusicOrder = new List<string>(src.MusicOrder);
                    set.BundledStages = new HashSet<int>(src.BundledStages);
                }
            }
            catch (Exception ex) { Console.WriteLine("PaStore.CreateSet copy failed: " + ex.Message); }
            Save();
            return set.Name;
        }
    }

    public static bool RenameSet(string oldName, string newName)
    {
        newName = (newName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(newName)) return false;
        lock (_lock)
        {
            var set = Config.Sets.FirstOrDefault(s => s.Name == oldName);
            if (set == null) return false;
            // The set itself is excluded from the clash check, so a case-only rename such as
            // "default" to "Default" is allowed.
            if (Config.Sets.Any(s => s != set && string.Equals(s.Name, newName, StringComparison.OrdinalIgnoreCase))) return false;
            // The active selection is stored by Id, so renaming the active set keeps it selected.
            set.Name = newName; Save(); return true;
        }
    }

    public static bool DeleteSet(string name)
    {
        lock (_lock)
        {
            var set = Config.Sets.FirstOrDefault(s => s.Name == name);
            if (set == null) return false;
            Config.Sets.Remove(set);
            // Errors while deleting the folder are swallowed; the set is still gone from the
            // config.
            try { if (Directory.Exists(SetDir(set.Id))) Directory.Delete(SetDir(set.Id), true); } catch { }
            // At least one set always remains, and if the deleted set was active the first
            // remaining set becomes active.
            if (Config.Sets.Count == 0) Config.Sets.Add(new PaSet { Id = NewId(), Name = DefaultSetName });
            if (Config.ActiveSetId == set.Id) Config.ActiveSetId = Config.Sets[0].Id;
            Save();
            return true;
        }
    }

    /// <summary>
    /// Forces Load, with its cleanups and migrations, and then writes the config, so the file
    /// exists after this call even when nothing changed.
    /// </summary>
    public static void EnsureLoaded()
    {
        lock (_lock)
        {
            _ = Config;
            Save();
        }
    }

    // ---- Announcement music ----
    private static string MusicDir(string setId) => Path.Combine(SetDir(setId), "music");

    public static string? GetPath(int stage)
    {
        lock (_lock) return ResolvePathUnlocked(ActiveSetUnlocked(), stage);
    }

    // Bundled stages resolve to the default audio in the effective language, falling back
    // to English; otherwise the set's imported file is used while it still exists.
    private static string? ResolvePathUnlocked(PaSet set, int stage)
    {
        // Stage numbers outside 1-12 resolve to null.
        if (stage is < 1 or > DefaultPaCount) return null;

        // Example: stage 5 is bundled and the language is "ko"; if ko/PA05.mp3 is missing or empty
        // the English PA05.mp3 is tried, and if that also fails the set's own stored file is used.
        if (set.BundledStages.Contains(stage))
        {
            var bundled = BundledPath(stage, ResolvedDefaultLanguage);
            if (HasFileContent(bundled))
                return bundled;

            var english = BundledPath(stage, "en");
            if (HasFileContent(english))
                return english;
        }

        // A stored file only has to exist here; a zero-length file is accepted, unlike the bundled
        // checks above.
        if (set.Paths.TryGetValue(stage, out var storedPath) && File.Exists(storedPath))
            return storedPath;

        return null;
    }

    public static Dictionary<int, string> AllPaths()
    {
        lock (_lock)
        {
            var set = ActiveSetUnlocked();
            // Stages that do not resolve are left out, so a missing key means that stage has no
            // audio.
            var dict = new Dictionary<int, string>();
            for (int i = 1; i <= DefaultPaCount; i++)
            {
                var p = ResolvePathUnlocked(set, i);
                if (p != null) dict[i] = p;
            }
            return dict;
        }
    }

    /// <summary>
    /// Counts resolved stages as bundled or custom, caps the music count at 1000, and reports a
    /// volume of zero as muted.
    /// </summary>
    public static CabinAudioSettingsSnapshot CaptureAnalytics()
    {
        lock (_lock)
        {
            var set = ActiveSetUnlocked();
            var bundled = 0;
            var custom = 0;
            for (var stage = 1; stage <= DefaultPaCount; stage++)
            {
                var path = ResolvePathUnlocked(set, stage);
                if (path == null)
                    continue;

                // PlaybackSource returns "en", "ko" or "custom", so both bundled languages land in
                // the bundled tally.
                if (PlaybackSource(stage, path) == "custom")
                    custom++;
                else
                    bundled++;
            }

            return new CabinAudioSettingsSnapshot(
                Config.Enabled,
                Config.DefaultAnnouncementLanguage,
                ResolvedDefaultLanguage,
                bundled,
                custom,
                Math.Min(1000, MusicFiles().Count),
                Config.Volume <= 0.0,
                Config.MusicVolume <= 0.0);
        }
    }

    /// <summary>
    /// Compares the path string, case-insensitively, with the two bundled locations for that stage;
    /// a byte-identical copy stored anywhere else still counts as "custom".
    /// </summary>
    internal static string PlaybackSource(int stage, string path)
    {
        // Keep bundled English and Korean defaults distinct from user overrides.
        foreach (var language in new[] { "en", "ko" })
        {
            if (string.Equals(path, BundledPath(stage, language), StringComparison.OrdinalIgnoreCase))
                return language;
        }
        return "custom";
    }

    /// Copies the user's imported PA audio (any format) into Melsavio storage and assigns it to the stage.
    /// Copy-on-import: the source file can later be moved/deleted without breaking the assignment. Returns the
    /// new stored path, or null on failure.
    public static string? SetPath(int stage, string sourceFile)
    {
        // Input is checked before the lock is taken, so a missing source file returns null without
        // touching the config.
        if (stage is < 1 or > DefaultPaCount || string.IsNullOrWhiteSpace(sourceFile) || !File.Exists(sourceFile)) return null;
        lock (_lock)
        {
            string? tempTarget = null;
            try
            {
                var set = ActiveSetUnlocked();
                var dir = SetDir(set.Id);
                Directory.CreateDirectory(dir);
                var ext = Path.GetExtension(sourceFile);
                if (string.IsNullOrWhiteSpace(ext)) ext = ".mp3";
                // The target name depends only on the stage and extension, so re-importing PA03
                // with the same extension overwrites the previous copy in place.
                var target = Path.Combine(dir, $"PA{stage:00}{ext}");
                // Copying to a unique temp name and then moving it over the target means the
                // target is replaced only after a full copy; the finally block deletes a temp file
                // left behind by a failure.
                tempTarget = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.Copy(sourceFile, tempTarget);
                File.Move(tempTarget, target, true);
                // Example: the stage held PA03.wav and PA03.mp3 is now imported, so the old .wav
                // is deleted; when the paths are equal the delete is skipped, since it would
                // remove the file just written.
                if (set.Paths.TryGetValue(stage, out var previous)
                    && !string.Equals(previous, target, StringComparison.OrdinalIgnoreCase))
                    RemoveStoredFileUnlocked(set, stage);
                set.Paths[stage] = target;
                // Clearing the marker makes the imported file win over the shipped audio for this
                // stage.
                set.BundledStages.Remove(stage);
                Save();
                return target;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"PaStore.SetPath({stage}) failed: {ex.Message}");
                return null;
            }
            finally
            {
                try { if (tempTarget != null && File.Exists(tempTarget)) File.Delete(tempTarget); } catch { }
            }
        }
    }

    /// Bulk-imports files from a folder by their embedded "PA##" name; returns the successfully assigned stages.
    public static IReadOnlyList<int> BulkImportNamedFiles(IEnumerable<string> files)
    {
        // Takes no lock itself; each SetPath call locks and saves on its own, so a failed file
        // does not undo earlier imports.
        var imported = new List<int>();
        if (files is null) return imported;
        foreach (var f in files)
        {
            if (string.IsNullOrWhiteSpace(f) || !File.Exists(f)) continue;
            var name = Path.GetFileNameWithoutExtension(f) ?? "";
            // The whole name without extension must be PA01-PA12, ignoring case: "pa07.wav" gives
            // stage 7, while "PA7", "PA13" and "PA07 copy" are skipped.
            var m = Regex.Match(name, @"^PA(0[1-9]|1[0-2])$", RegexOptions.IgnoreCase);
            if (!m.Success) continue;
            int stage = int.Parse(m.Groups[1].Value);
            // When two files name the same stage, the later one replaces the earlier copy and the
            // stage is listed once.
            if (SetPath(stage, f) != null && !imported.Contains(stage)) imported.Add(stage);
        }
        imported.Sort();
        return imported;
    }

    public static void RemovePath(int stage)
    {
        // "Remove" deletes any imported-file override and clears the stage's bundled marker.
        lock (_lock)
        {
            var set = ActiveSetUnlocked();
            // The file is deleted before the entry is removed, because RemoveStoredFileUnlocked
            // reads the path from Paths.
            RemoveStoredFileUnlocked(set, stage);
            set.Paths.Remove(stage);
            set.BundledStages.Remove(stage);
            Save();
        }
    }

    // ---- Announcement music playlist ----
    public static IReadOnlyList<string> MusicFiles()
    {
        lock (_lock)
        {
            try
            {
                var set = ActiveSetUnlocked();
                var dir = MusicDir(set.Id);
                if (!Directory.Exists(dir)) return Array.Empty<string>();
                // Example: order ["b.mp3", "gone.mp3"] with a.mp3, b.mp3 and c.ogg on disk gives
                // b, a, c; names with no file are skipped but stay in MusicOrder.
                var disk = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var file in Directory.GetFiles(dir).Where(IsAudioFile))
                    disk[Path.GetFileName(file)] = file;
                var ordered = new List<string>();
                foreach (var name in set.MusicOrder)
                    if (disk.TryGetValue(name, out var p)) { ordered.Add(p); disk.Remove(name); }
                ordered.AddRange(disk.Values.OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase));
                return ordered;
            }
            catch (Exception ex) { Console.WriteLine("PaStore.MusicFiles failed: " + ex.Message); return Array.Empty<string>(); }
        }
    }

    // Count a set's imported music on disk, also for a set that is not the active one.
    public static int MusicCount(string setName)
    {
        lock (_lock)
        {
            // Counts audio files on disk by extension, regardless of MusicOrder.
            var set = Config.Sets.FirstOrDefault(s => s.Name == setName);
            if (set == null) return 0;
            try
            {
                var dir = MusicDir(set.Id);
                return Directory.Exists(dir) ? Directory.GetFiles(dir).Count(IsAudioFile) : 0;
            }
            catch { return 0; }
        }
    }

    public static string? AddMusic(string sourceFile)
    {
        // A source with an extension outside AudioExtensions is rejected before the lock is taken.
        if (string.IsNullOrWhiteSpace(sourceFile) || !File.Exists(sourceFile) || !IsAudioFile(sourceFile)) return null;
        lock (_lock)
        {
            try
            {
                var set = ActiveSetUnlocked();
                var dir = MusicDir(set.Id);
                Directory.CreateDirectory(dir);
                var stem = Path.GetFileNameWithoutExtension(sourceFile);
                var ext = Path.GetExtension(sourceFile); if (string.IsNullOrWhiteSpace(ext)) ext = ".mp3";
                var target = Path.Combine(dir, stem + ext);
                // Example: if song.mp3 is taken the copy becomes "song (2).mp3", then "song
                // (3).mp3", and so on.
                for (int i = 2; File.Exists(target); i++) target = Path.Combine(dir, $"{stem} ({i}){ext}");   // de-dupe
                // No overwrite, so a file that appears after the name check makes the copy throw
                // and return null instead of replacing it.
                File.Copy(sourceFile, target, false);
                var name = Path.GetFileName(target);
                // Saves only when the order list actually grows.
                if (!set.MusicOrder.Contains(name, StringComparer.OrdinalIgnoreCase)) { set.MusicOrder.Add(name); Save(); }
                return target;
            }
            catch (Exception ex) { Console.WriteLine("PaStore.AddMusic failed: " + ex.Message); return null; }
        }
    }

    public static void RemoveMusic(string storedPath)
    {
        if (string.IsNullOrWhiteSpace(storedPath)) return;
        lock (_lock)
        {
            // Only files under Dir are deleted, and errors are swallowed; the name is then removed
            // from the active set's order, matching by file name alone.
            try { if (storedPath.StartsWith(Dir, StringComparison.OrdinalIgnoreCase) && File.Exists(storedPath)) File.Delete(storedPath); } catch { }
            var name = Path.GetFileName(storedPath);
            if (ActiveSetUnlocked().MusicOrder.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) > 0) Save();
        }
    }

    // Reorder the announcement-music playlist. Takes stored absolute paths (as MusicFiles() returns)
    // and stores their file names.
    public static void SetMusicOrder(IReadOnlyList<string> orderedStoredPaths)
    {
        if (orderedStoredPaths is null) return;
        // Replaces the whole order with bare file names; names whose files no longer exist are
        // simply skipped later by MusicFiles.
        lock (_lock) { ActiveSetUnlocked().MusicOrder = orderedStoredPaths.Where(p => !string.IsNullOrWhiteSpace(p)).Select(Path.GetFileName).ToList(); Save(); }
    }

    // ---- Internals ----
    private static void RemoveStoredFileUnlocked(PaSet set, int stage)
    {
        // Deletes only the file and leaves the dictionary entry to the caller; paths outside Dir
        // are never deleted, and errors are swallowed.
        if (!set.Paths.TryGetValue(stage, out var p) || string.IsNullOrWhiteSpace(p))
            return;
        try { if (p.StartsWith(Dir, StringComparison.OrdinalIgnoreCase) && File.Exists(p)) File.Delete(p); } catch { }
    }

    /// <summary>
    /// Repairs an empty set list or an ActiveSetId that matches no set in memory only; the change
    /// is written at the next Save.
    /// </summary>
    private static PaSet ActiveSetUnlocked()
    {
        var cfg = Config;
        if (cfg.Sets.Count == 0) cfg.Sets.Add(new PaSet { Id = NewId(), Name = DefaultSetName });
        var set = cfg.Sets.FirstOrDefault(s => s.Id == cfg.ActiveSetId);
        if (set == null) { set = cfg.Sets[0]; cfg.ActiveSetId = set.Id; }
        return set;
    }
    /// <summary>
    /// The first 12 hex characters of a new GUID, used both as the set's config id and as its
    /// folder name.
    /// </summary>
    private static string NewId()
        => Guid.NewGuid().ToString("N").Substring(0, DefaultPaCount);

    // The app-bundled PA01-PA12 ship beside the assembly. On first run they are installed into the Default
    // set and every stage is marked as bundled.
    public static void SeedDefaultsIfFirstRun()
    {
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(Dir);

                // Once a seed succeeded, the marker file keeps later launches from seeding again.
                if (File.Exists(SeedSentinel))
                    return;

                // Sources are the English files in the base bundled folder only.
                var sources = Enumerable.Range(1, DefaultPaCount).ToDictionary(stage => stage, stage =>
                    Path.Combine(BundledDefaultSetDir, $"PA{stage:00}.mp3"));
                var missingSources = sources.Values.Where(path => !HasFileContent(path)).ToList();
                // All twelve shipped files must exist and be non-empty, or nothing is changed.
                if (missingSources.Count > 0)
                {
                    Console.WriteLine($"PaStore default set not seeded: {missingSources.Count} bundled PA file(s) missing.");
                    return;
                }

                var cfg = Config;
                // The existing Default is found case-insensitively and reused only when
                // IsBundledDefaultCandidate accepts it.
                var set = cfg.Sets.FirstOrDefault(candidate =>
                    string.Equals(candidate.Name, DefaultSetName, StringComparison.OrdinalIgnoreCase));
                if (set == null)
                {
                    set = new PaSet { Id = NewId(), Name = DefaultSetName };
                    cfg.Sets.Add(set);
                }
                else if (!IsBundledDefaultCandidate(set, sources))
                {
                    // An existing "Default" that differs from the bundled audio is kept under another
                    // name, and a fresh Default set is created for the bundled PA01-PA12.
                    var moveAsideName = MatchesLegacyKoreanAirSet(set)
                        ? "Korean Air"
                        : "Previous Default";
                    // Example: if another set already has the move-aside name, this set becomes
                    // that name plus " 2", then " 3", and so on.
                    set.Name = UniqueSetNameUnlocked(moveAsideName, set);
                    set = new PaSet { Id = NewId(), Name = DefaultSetName };
                    cfg.Sets.Add(set);
                }

                var destinationDir = SetDir(set.Id);
                Directory.CreateDirectory(destinationDir);
                // Every stage is marked bundled, and files whose stored copy already hash-matches
                // the shipped one are not copied again, so a reused Default is left as it is.
                foreach (var (stage, source) in sources)
                {
                    set.BundledStages.Add(stage);
                    if (set.Paths.TryGetValue(stage, out var current)
                        && FilesMatch(current, source))
                    {
                        continue;
                    }

                    var destination = Path.Combine(destinationDir, $"PA{stage:00}.mp3");
                    File.Copy(source, destination, true);
                    set.Paths[stage] = destination;
                }

                // The marker is only written once the seeded set has been saved.
                if (!Save())
                    return;
                // Written only after a successful save, so a crash before this point makes the
                // next launch seed again, reusing the matching copies.
                File.WriteAllText(SeedSentinel, DateTime.UtcNow.ToString("o"));
            }
            catch (Exception ex) { Console.WriteLine("PaStore.SeedDefaultsIfFirstRun failed (non-fatal): " + ex.Message); }
        }
    }

    /// <summary>
    /// Reads and repairs the config, then runs the one-time migrations; any exception falls through
    /// to a fresh default config.
    /// </summary>
    private static PaConfig Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var json = File.ReadAllText(ConfigPath);
                var cfg = JsonSerializer.Deserialize<PaConfig>(json);
                if (cfg != null)
                {
                    cfg.Sets ??= new();
                    // A config with no sets but a non-empty legacy map gets a Default set holding
                    // those entries, made active.
                    if (cfg.Sets.Count == 0 && cfg.Paths != null && cfg.Paths.Count > 0)
                    {
                        // Migrate legacy flat-map config into the Default set.
                        var def = new PaSet { Id = NewId(), Name = DefaultSetName };
                        foreach (var kv in cfg.Paths) def.Paths[kv.Key] = kv.Value;
                        cfg.Sets.Add(def);
                        cfg.ActiveSetId = def.Id;
                    }
                    cfg.Paths = null;
                    var changed = false;
                    // Null collections from older or hand-edited JSON are replaced, and bundled
                    // markers outside 1-12 are dropped.
                    foreach (var s in cfg.Sets) { s.Paths ??= new(); s.BundledStages ??= new(); s.BundledStages.RemoveWhere(stage => stage is < 1 or > DefaultPaCount);
                        foreach (var stage in s.Paths.Keys.ToList())
                        {
                            // Rebasing runs before the existence check below, so a path recorded
                            // under an older app root is kept when the same file exists under the
                            // current one.
                            if (TryRebaseOwnedPath(s.Paths[stage], out var rebased))
                            {
                                s.Paths[stage] = rebased;
                                changed = true;
                            }

                            // Drops entries that are out of range, blank, or point at a missing
                            // file.
                            if (stage is < 1 or > DefaultPaCount || string.IsNullOrWhiteSpace(s.Paths[stage]) || !File.Exists(s.Paths[stage])) s.Paths.Remove(stage);
                        }

                        // A bundled marker is removed only when the stage has a stored file that
                        // differs from the shipped English file or cannot be read; a stage with no
                        // stored file keeps its marker, and nothing changes when the English file
                        // is missing.
                        foreach (var stage in s.BundledStages.ToArray())
                        {
                            if (s.Paths.TryGetValue(stage, out var path)
                                && HasFileContent(BundledPath(stage, "en")))
                            {
                                try
                                {
                                    if (FilesMatch(path, BundledPath(stage, "en")))
                                        continue;
                                }
                                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                                {
                                    // Unreadable files are treated as user-owned overrides.
                                }

                                s.BundledStages.Remove(stage);
                                changed = true;
                            }
                        }
                    }
                    if (cfg.Sets.Count == 0) cfg.Sets.Add(new PaSet { Id = NewId(), Name = DefaultSetName });
                    if (!cfg.Sets.Any(s => s.Id == cfg.ActiveSetId)) cfg.ActiveSetId = cfg.Sets[0].Id;
                    cfg.Volume = Math.Clamp(cfg.Volume, 0d, 1d);
                    cfg.MusicVolume = Math.Clamp(cfg.MusicVolume, 0d, 1d);
                    // Unknown language values are normalized to a supported preference.
                    cfg.DefaultAnnouncementLanguage = LanguagePreferences.Normalize(cfg.DefaultAnnouncementLanguage);
                    // Best-effort rename of legacy "paXX_..." names to "PAXX" — skip on any file error (PA still works by path).
                    foreach (var s in cfg.Sets)
                        foreach (var stage in s.Paths.Keys.ToList())
                        {
                            var cur = s.Paths[stage];
                            // Example: "pa03_boarding.mp3" for stage 3 becomes "PA03.mp3" in the
                            // same folder, replacing any existing PA03.mp3; on a file error the
                            // old path stays.
                            if (string.IsNullOrWhiteSpace(cur) || !Regex.IsMatch(Path.GetFileName(cur), @"^pa\d\d_", RegexOptions.IgnoreCase)) continue;
                            try
                            {
                                var dir = Path.GetDirectoryName(cur); if (dir == null) continue;
                                var canon = Path.Combine(dir, $"PA{stage:00}{Path.GetExtension(cur)}");
                                if (!string.Equals(cur, canon, StringComparison.OrdinalIgnoreCase)) { if (File.Exists(canon)) File.Delete(canon); File.Move(cur, canon); }
                                s.Paths[stage] = canon; changed = true;
                            }
                            catch { }
                        }

                    // Runs only when all twelve shipped English files exist, and otherwise retries
                    // on a later load: stored files lying directly in the set's own folder that
                    // match the English file get a bundled marker.
                    if (cfg.BundledLanguageVersion < 1)
                    {
                        var hasEnglish = Enumerable.Range(1, DefaultPaCount).All(stage =>
                            HasFileContent(BundledPath(stage, "en")));
                        if (hasEnglish)
                        {
                            foreach (var s in cfg.Sets)
                            {
                                foreach (var kv in s.Paths)
                                {
                                    try
                                    {
                                        var dir = Path.GetDirectoryName(Path.GetFullPath(kv.Value));
                                        if (!string.Equals(dir, Path.GetFullPath(SetDir(s.Id)), StringComparison.OrdinalIgnoreCase))
                                            continue;
                                        if (FilesMatch(kv.Value, BundledPath(kv.Key, "en")))
                                            s.BundledStages.Add(kv.Key);
                                    }
                                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                                    {
                                        // Unreadable or invalid paths keep their existing source.
                                    }
                                }
                            }
                            cfg.BundledLanguageVersion = 1;
                            changed = true;
                        }
                    }

                    // Marks stage 12 bundled for sets that already use bundled audio and store no
                    // stage 12 of their own, once both the English and Korean stage-12 files
                    // exist.
                    if (cfg.BundledPaVersion < 2
                        && HasFileContent(BundledPath(DefaultPaCount, "en"))
                        && HasFileContent(BundledPath(DefaultPaCount, "ko")))
                    {
                        foreach (var s in cfg.Sets
                            .Where(x => x.BundledStages.Count > 0 && !x.Paths.ContainsKey(DefaultPaCount)))
                        {
                            s.BundledStages.Add(DefaultPaCount);
                        }

                        cfg.BundledPaVersion = 2;
                        changed = true;
                    }

                    // Save(cfg) is passed the object explicitly because _config is still null
                    // while Config's initializer is running Load.
                    if (changed) Save(cfg);
                    return cfg;
                }
            }
        }
        catch (Exception ex) { Console.WriteLine("PaStore.Load failed: " + ex.Message); }

        // Fresh defaults: one "Default" set selected.
        var pa = new PaConfig { BundledLanguageVersion = 1, BundledPaVersion = 2 };
        // A fresh config has both migration counters set above, so those steps never run on it.
        var set = new PaSet { Id = NewId(), Name = DefaultSetName };
        pa.Sets.Add(set);
        pa.ActiveSetId = set.Id;
        return pa;
    }

    /// <summary>
    /// Example: "D:\Old\pas\sets\ab12\PA01.mp3" with Dir "C:\New\pas" becomes
    /// "C:\New\pas\sets\ab12\PA01.mp3" if that file exists; the first "pas" segment is the split
    /// point, and on false the out value equals the input.
    /// </summary>
    private static bool TryRebaseOwnedPath(string storedPath, out string rebased)
    {
        rebased = storedPath ?? string.Empty;
        if (string.IsNullOrWhiteSpace(storedPath))
            return false;

        var normalized = storedPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        var marker = Path.DirectorySeparatorChar + "pas" + Path.DirectorySeparatorChar;
        var index = normalized.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
            return false;

        // A path stored under another "pas" root is re-resolved under the current one
        // when the same relative file exists there.
        var relative = normalized[(index + marker.Length)..];
        if (string.IsNullOrWhiteSpace(relative))
            return false;

        var candidate = Path.Combine(Dir, relative);
        if (!File.Exists(candidate) || string.Equals(candidate, storedPath, StringComparison.OrdinalIgnoreCase))
            return false;

        rebased = candidate;
        return true;
    }

    /// <summary>
    /// Serializes the cached _config as it stands, so callers must have read Config first.
    /// </summary>
    private static bool Save() => Save(_config);

    /// <summary>
    /// Writes a temp file, then swaps it in with File.Replace, keeping the previous file as
    /// config.json.bak, or moves it into place on the first save; returns false and records the
    /// message on any error.
    /// </summary>
    private static bool Save(PaConfig config)
    {
        var ok = false;
        _lastSaveError = "";
        try
        {
            Directory.CreateDirectory(Dir);
            var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
            var tmp = ConfigPath + ".tmp";
            File.WriteAllText(tmp, json);
            if (File.Exists(ConfigPath))
                File.Replace(tmp, ConfigPath, ConfigPath + ".bak", true);
            else
                File.Move(tmp, ConfigPath);
            ok = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("PaStore.Save failed: " + ex.Message);
            _lastSaveError = ex.Message;
        }
        _lastSaveFailed = !ok;
        // Raised after every attempt, success or failure, while the caller still holds the lock,
        // so handlers run under it on the calling thread.
        SaveStateChanged?.Invoke(null, EventArgs.Empty);
        return ok;
    }

    // Save-failure state for the UI plus an explicit retry, read under the same _lock as Save()'s writes.
    public static bool LastSaveFailed { get { lock (_lock) return _lastSaveFailed; } }
    /// <summary>
    /// Empty after a successful save, otherwise the last exception message.
    /// </summary>
    public static string LastSaveError { get { lock (_lock) return _lastSaveError; } }
    public static event EventHandler? SaveStateChanged;

    public static bool RetrySave()
    {
        // Load the config first so a retry never writes a null config.
        lock (_lock) { _ = Config; return Save(); }
    }
    private static volatile string _lastSaveError = "";

    // An existing Default set may be reused only when it has no imported music and every assigned
    // stage still matches the bundled source file.
    private static bool IsBundledDefaultCandidate(PaSet set, IReadOnlyDictionary<int, string> sources)
    {
        // Any imported music rules the set out; otherwise every stored stage must be one of the
        // shipped stages and hash-match it, so a set with no stored stages qualifies.
        if (Directory.Exists(MusicDir(set.Id))
            && Directory.EnumerateFiles(MusicDir(set.Id)).Any(IsAudioFile))
        {
            return false;
        }

        return set.Paths.All(entry => sources.TryGetValue(entry.Key, out var source) && FilesMatch(entry.Value, source));
    }

    // Hashes of the PA02-PA11 files of an older Korean default set, used to name that set when it is moved aside.
    private static readonly IReadOnlyDictionary<int, string> LegacyKoreanAirPaSha256 =
        new Dictionary<int, string>
        {
            [2] = "C1C964BF23747395CA9F21795CB0603F5F2AAD86800C37767A1710873357A1F7",
            [3] = "EBBF8EF75A78C0E0C6A4F23CAE712BAD655B7053DA7585161389CF60B7F36646",
            [4] = "0A5F68D93014BAD4D409A40ABC583EF58AD53DD80EFB03DB1C4470E9EB97FA14",
            [5] = "474944C77F94B15683687FF4EC532651423DF306CF1A7CA929E264E8F6AEC26C",
            [6] = "48B0CBF6F59775C4333E298B84635DED08A960460B49599FC47B14829DC81467",
            [7] = "23D8D9B1BB14EC482D43661E1EE6CA6EF367FA09023F50B1548ACBC856D59B41",
            [8] = "65073B1D6B6117548B021D6FC3D73C8D0B51E5F9DF9C9F4F8A9C921977D4496D",
            [9] = "9FD98575C12BC0DF670B1CBD9FE13BB0487E74D79FA8AB84A458D121AA9DD601",
            [10] = "3E88B7F2729912EA796E5580AE4CCDBE02C4A8572666B9A2D51AB789092AFD09",
            [11] = "9A1EC3A055D6A1D931E9BD86651A67AD7D7FA8F882ACB9B5C44E6D0E5C2C05D4"
        };

    /// <summary>
    /// True only when each listed stage, 2 through 11, has a non-empty stored file whose SHA-256
    /// hex equals the table entry; stages 1 and 12 are not checked.
    /// </summary>
    private static bool MatchesLegacyKoreanAirSet(PaSet set)
        => LegacyKoreanAirPaSha256.All(expected =>
            set.Paths.TryGetValue(expected.Key, out var path)
            && HasFileContent(path)
            && expected.Value.Equals(Sha256(path), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Example: if another set already uses "Previous Default", the result is "Previous Default 2",
    /// or the first free number after it; the excluded set's own name never blocks.
    /// </summary>
    private static string UniqueSetNameUnlocked(string desired, PaSet excluded)
    {
        if (!Config.Sets.Any(set => set != excluded && string.Equals(set.Name, desired, StringComparison.OrdinalIgnoreCase)))
            return desired;

        for (var suffix = 2; ; suffix++)
        {
            var candidate = $"{desired} {suffix}";
            if (!Config.Sets.Any(set => set != excluded && string.Equals(set.Name, candidate, StringComparison.OrdinalIgnoreCase)))
                return candidate;
        }
    }

    /// <summary>
    /// Missing or empty files never match, and sizes are compared before hashing so files of
    /// different length are not read; read errors from hashing reach the caller.
    /// </summary>
    private static bool FilesMatch(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)
            || !HasFileContent(left) || !HasFileContent(right))
        {
            return false;
        }

        var leftInfo = new FileInfo(left);
        var rightInfo = new FileInfo(right);
        return leftInfo.Length == rightInfo.Length && Sha256(left).Equals(Sha256(right), StringComparison.OrdinalIgnoreCase);
    }

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        // Convert.ToHexString returns uppercase hex, and callers compare it case-insensitively.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    // Friendly display name for a stored PA path (strips the "pa##_" prefix).
    public static string DisplayName(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        // The pattern is case-sensitive: "pa03_boarding.mp3" shows as "boarding.mp3", while
        // "PA03_boarding.mp3" and blank input's "" are returned unchanged.
        return Regex.Replace(Path.GetFileName(path), @"^pa\d\d_", "");
    }
}

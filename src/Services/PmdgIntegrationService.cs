/*
 * Finds PMDG 737 and 777 aircraft packages in the simulator package folders and switches on the
 * EnableDataBroadcast setting in their options files. Refresh walks the roots from
 * CandidatePackageRoots and records each family's options files in _optionsTargets. It then
 * rebuilds the Integrations snapshot through BuildInfo and raises Changed. Enable copies those
 * paths under the lock, rewrites each file outside it with EnableBroadcast, clears any prompt
 * suppression and refreshes again. Static helpers map aircraft titles and type codes to a family.
 */
using System.Text;

namespace Melsavio.Services;

public sealed class PmdgIntegrationService : IPmdgIntegrationService
{
    /// <summary>
    /// Family ids are the shared keys of _optionsTargets, _preferences and
    /// PmdgIntegrationInfo.FamilyId.
    /// </summary>
    private const string Family737 = "pmdg737";
    private const string Family777 = "pmdg777";
    /// <summary>
    /// Guards _optionsTargets and _integrations; _preferences is read and written outside it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Per-family prompt preference: SuppressPrompt adds an entry and Enable removes it again.
    /// </summary>
    private readonly PersistedDictionary<PmdgIntegrationPreference> _preferences = new("pmdg-integration-preferences");
    /// <summary>
    /// Family id to the options files found for it; each path appears once per family, compared
    /// case-insensitively.
    /// </summary>
    private readonly Dictionary<string, List<PmdgOptionsTarget>> _optionsTargets = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced as a whole by Refresh, never changed in place.
    /// </summary>
    private IReadOnlyList<PmdgIntegrationInfo> _integrations = [];

    public event EventHandler? Changed;

    /// <summary>
    /// Hands out a copy taken under the lock, so callers can enumerate it while another thread's
    /// Refresh swaps the list.
    /// </summary>
    public IReadOnlyList<PmdgIntegrationInfo> Integrations { get { lock (_lock) return [.. _integrations]; } }

    public PmdgIntegrationService()
    {
        // Construction already scans the file system; Changed fires before anyone can have
        // subscribed.
        Refresh();
    }

    /// <summary>
    /// Rebuilds everything from disk, so a family whose package or options file has gone drops out
    /// on the next call.
    /// </summary>
    public void Refresh()
    {
        lock (_lock)
        {
            _optionsTargets.Clear();
            // A family counts as installed once its package folder exists, even without an options
            // file, so IsInstalled can be true while HasOptionsFile is false.
            var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in CandidatePackageRoots())
            {
                try
                {
                    // The try is per root, so a failing root skips only its own remaining
                    // packages.
                    if (!Directory.Exists(root.Path)) continue;
                    foreach (var package in Directory.EnumerateDirectories(root.Path, "pmdg-aircraft-*", SearchOption.TopDirectoryOnly))
                    {
                        // Liveries and names outside the 73/77 prefixes yield false and are
                        // ignored.
                        if (!TryGetPackageFamily(Path.GetFileName(package), out var family, out var optionsName)) continue;
                        installed.Add(family);
                        var optionsPath = Path.Combine(package, "work", optionsName);
                        // With no options file yet the family stays installed but gets no target,
                        // which later makes Enable refuse.
                        if (!File.Exists(optionsPath)) continue;
                        if (!_optionsTargets.TryGetValue(family, out var targets))
                            _optionsTargets[family] = targets = [];
                        // Guards against recording the same options file twice for one family.
                        if (!targets.Any(t => string.Equals(t.OptionsPath, optionsPath, StringComparison.OrdinalIgnoreCase)))
                            targets.Add(new PmdgOptionsTarget(root.ProfileName, optionsPath));
                    }
                }
                catch { /* A locked simulator config directory must not break settings. */ }
            }

            // Always exactly two entries, 737 first, whether or not either is installed.
            _integrations =
            [
                BuildInfo(Family737, "PMDG 737", installed),
                BuildInfo(Family777, "PMDG 777", installed)
            ];
        }
        // Raised after the lock is released, so handlers do not run while holding it.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Fails without writing anything when Refresh found no options file for the family.
    /// </summary>
    public PmdgEnableResult Enable(string familyId)
    {
        List<string> paths;
        lock (_lock)
        {
            if (!_optionsTargets.TryGetValue(familyId, out var targets) || targets.Count == 0)
                return new PmdgEnableResult(false, "Launch the PMDG aircraft once so it can create its options file.");
            // Paths are copied so the slow file rewrites happen outside the lock.
            paths = targets.Select(t => t.OptionsPath).ToList();
        }
        try
        {
            // The first file that throws stops the loop; files already rewritten stay enabled and
            // the catch reports the error.
            foreach (var path in paths)
                EnableBroadcast(path);
            // Clearing suppression means that if setup is needed again the prompt is shown.
            _preferences.Remove(familyId);
            // Refresh rereads every file, so the returned name and IsEnabled reflect the new
            // state; an unknown id falls back to "PMDG".
            Refresh();
            var family = Integrations.FirstOrDefault(i => i.FamilyId == familyId)?.DisplayName ?? "PMDG";
            return new PmdgEnableResult(true, $"{family} integration enabled. Load or reload the aircraft once.");
        }
        catch (Exception ex)
        {
            // Refreshing on failure too keeps any partly applied change visible.
            Refresh();
            return new PmdgEnableResult(false, $"Could not enable PMDG integration: {ex.Message}");
        }
    }

    /// <summary>
    /// Enables each family needing setup in turn and returns the first failure as is, leaving
    /// earlier families enabled.
    /// </summary>
    public PmdgEnableResult EnableAllRequired()
    {
        // Snapshot taken before enabling, because each Enable call refreshes Integrations.
        var required = Integrations.Where(i => i.NeedsSetup).ToList();
        if (required.Count == 0) return new PmdgEnableResult(true, "PMDG integration is already enabled.");
        foreach (var integration in required)
        {
            var result = Enable(integration.FamilyId);
            if (!result.Success) return result;
        }
        // With both families the message starts "PMDG 737 and PMDG 777 integration enabled."
        var names = string.Join(" and ", required.Select(i => i.DisplayName));
        return new PmdgEnableResult(true, $"{names} integration enabled. Load or reload the aircraft once.");
    }

    /// <summary>
    /// Returns the family's info only while it needs setup; passing false for respectSuppression
    /// ignores a suppressed prompt. For example "B38M" maps to pmdg737.
    /// </summary>
    public PmdgIntegrationInfo? SetupRequiredForAircraft(string aircraftType, bool respectSuppression = true)
    {
        var family = FamilyIdForAircraftType(aircraftType);
        return family is null ? null : Integrations.FirstOrDefault(i => i.FamilyId == family && i.NeedsSetup && (!respectSuppression || !i.IsPromptSuppressed));
    }

    public void SuppressPrompt(string familyId)
    {
        // Overwrites any earlier preference; Refresh then updates IsPromptSuppressed and raises
        // Changed.
        _preferences[familyId] = new PmdgIntegrationPreference { SuppressPrompt = true };
        Refresh();
    }

    /// <summary>
    /// Called only from Refresh while the lock is held; reads every options file to fill IsEnabled.
    /// </summary>
    private PmdgIntegrationInfo BuildInfo(string familyId, string displayName, HashSet<string> installed)
    {
        _optionsTargets.TryGetValue(familyId, out var sourceTargets);
        // Sorted by profile then path so the target order is stable between refreshes.
        var targets = (sourceTargets ?? [])
            .Select(target => new PmdgIntegrationTargetInfo
            {
                ProfileName = target.ProfileName,
                OptionsPath = target.OptionsPath,
                IsEnabled = IsBroadcastEnabled(target.OptionsPath)
            })
            .OrderBy(target => target.ProfileName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(target => target.OptionsPath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var enabledCount = targets.Count(target => target.IsEnabled);
        // A family counts as enabled only when it has targets and all are enabled: two targets
        // with one enabled gives IsEnabled false and EnabledOptionsFileCount 1.
        var allEnabled = targets.Length > 0 && enabledCount == targets.Length;
        var suppressed = _preferences.TryGetValue(familyId, out var pref) && pref.SuppressPrompt;
        return new PmdgIntegrationInfo
        {
            FamilyId = familyId,
            DisplayName = displayName,
            IsInstalled = installed.Contains(familyId),
            HasOptionsFile = targets.Length > 0,
            OptionsFileCount = targets.Length,
            EnabledOptionsFileCount = enabledCount,
            Targets = targets,
            IsEnabled = allEnabled,
            IsPromptSuppressed = suppressed
        };
    }

    /// <summary>
    /// Null arguments fall back to the current user's roaming and local application data folders.
    /// Roots come out in a fixed order: 2020 roaming, 2024 roaming, then Microsoft.* local
    /// packages.
    /// </summary>
    internal static IReadOnlyList<PmdgPackageRoot> CandidatePackageRoots(
        string? applicationData = null, string? localApplicationData = null)
    {
        applicationData ??= Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        localApplicationData ??= Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roots = new List<PmdgPackageRoot>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Deduplicates by full path, so when two labels name the same folder the first one added
        // keeps its label.
        static bool AddRoot(string path, string profile, ref List<PmdgPackageRoot> roots, ref HashSet<string> seen)
        {
            var full = Path.GetFullPath(path);
            if (!seen.Add(full)) return false;
            roots.Add(new PmdgPackageRoot(full, profile));
            return true;
        }

        // Adds the folder plus a fixed set of Community, Official, store and StreamedPackages
        // subfolders; "MSFS 2020" with Community gives the label "MSFS 2020 Community".
        void AddStorePaths(string path, string profile)
        {
            AddRoot(path, profile, ref roots, ref seen);
            AddRoot(Path.Combine(path, "Community"), profile + " Community", ref roots, ref seen);
            AddRoot(Path.Combine(path, "Community2024"), profile + " Community 2024", ref roots, ref seen);
            AddRoot(Path.Combine(path, "Official"), profile + " Official", ref roots, ref seen);
            AddRoot(Path.Combine(path, "Official", "OneStore"), profile + " Official Store", ref roots, ref seen);
            AddRoot(Path.Combine(path, "Official", "Steam"), profile + " Official Steam", ref roots, ref seen);
            AddRoot(Path.Combine(path, "Official2020"), profile + " Official 2020", ref roots, ref seen);
            AddRoot(Path.Combine(path, "Official2020", "OneStore"), profile + " Official 2020 Store", ref roots, ref seen);
            AddRoot(Path.Combine(path, "Official2020", "Steam"), profile + " Official 2020 Steam", ref roots, ref seen);
            AddRoot(Path.Combine(path, "Official2024"), profile + " Official 2024", ref roots, ref seen);
            AddRoot(Path.Combine(path, "Official2024", "OneStore"), profile + " Official 2024 Store", ref roots, ref seen);
            AddRoot(Path.Combine(path, "Official2024", "Steam"), profile + " Official 2024 Steam", ref roots, ref seen);
            AddRoot(Path.Combine(path, "StreamedPackages"), profile + " Streamed packages", ref roots, ref seen);
        }

        // When UserCfg.opt names an installed packages path, that folder gets the same subfolder
        // layout with a "configured package store" label.
        bool AddConfiguredStorePaths(string userCfgPath, string profileName)
        {
            if (!TryReadInstalledPackagesPath(userCfgPath, out var configured)) return false;
            AddStorePaths(configured, profileName + " configured package store");
            return true;
        }

        var msfs2020 = Path.Combine(applicationData, "Microsoft Flight Simulator");
        AddStorePaths(Path.Combine(msfs2020, "Packages"), "MSFS 2020");
        AddConfiguredStorePaths(Path.Combine(msfs2020, "UserCfg.opt"), "MSFS 2020");

        var msfs2024 = Path.Combine(applicationData, "Microsoft Flight Simulator 2024");
        AddStorePaths(Path.Combine(msfs2024, "Packages"), "MSFS 2024");
        AddConfiguredStorePaths(Path.Combine(msfs2024, "UserCfg.opt"), "MSFS 2024");
        // WASM folders are added directly rather than with the store subfolder layout.
        AddRoot(Path.Combine(msfs2024, "WASM", "MSFS2024"), "MSFS 2024 native", ref roots, ref seen);
        AddRoot(Path.Combine(msfs2024, "WASM", "MSFS2020"), "MSFS 2024 compatibility", ref roots, ref seen);

        var localPackages = Path.Combine(localApplicationData, "Packages");
        // A failure while listing local packages keeps every root already added.
        try
        {
            if (Directory.Exists(localPackages))
            {
                foreach (var package in Directory.EnumerateDirectories(localPackages, "Microsoft.*", SearchOption.TopDirectoryOnly))
                {
                    var name = Path.GetFileName(package);
                    // Only package names containing FlightSimulator or Limitless are used;
                    // Limitless selects the 2024 store label, any other match the 2020 one.
                    if (!name.Contains("FlightSimulator", StringComparison.OrdinalIgnoreCase) &&
                        !name.Contains("Limitless", StringComparison.OrdinalIgnoreCase)) continue;
                    var localState = Path.Combine(package, "LocalState");
                    var edition = name.Contains("Limitless", StringComparison.OrdinalIgnoreCase) ? "MSFS 2024 Store" : "MSFS 2020 Store";
                    AddStorePaths(Path.Combine(localState, "Packages"), edition);
                    // For these packages UserCfg.opt is read from LocalCache, not LocalState.
                    AddConfiguredStorePaths(Path.Combine(package, "LocalCache", "UserCfg.opt"), edition);
                    AddRoot(Path.Combine(localState, "WASM", "MSFS2024"), "MSFS 2024 Store native", ref roots, ref seen);
                    AddRoot(Path.Combine(localState, "WASM", "MSFS2020"), "MSFS 2024 Store compatibility", ref roots, ref seen);
                }
            }
        }
        catch
        {
            // A locked roaming directory should not suppress the traditional store roots.
        }

        return roots;
    }

    /// <summary>
    /// The first line with a usable value wins. Both `InstalledPackagesPath "D:\Sim"` and
    /// `InstalledPackagesPath = D:\Sim` yield the full path of D:\Sim.
    /// </summary>
    internal static bool TryReadInstalledPackagesPath(string userCfgPath, out string installedPackagesPath)
    {
        installedPackagesPath = string.Empty;
        try
        {
            if (!File.Exists(userCfgPath)) return false;
            foreach (var rawLine in File.ReadLines(userCfgPath))
            {
                var line = rawLine.Trim();
                // The key comes from nameof of the out parameter and is matched without regard to
                // case.
                if (!line.StartsWith(nameof(installedPackagesPath), StringComparison.OrdinalIgnoreCase)) continue;
                var value = line.Substring(nameof(installedPackagesPath).Length);
                // The key must be followed by whitespace or '=', so a longer key that merely
                // starts with the same text is skipped.
                if (value.Length == 0 || !char.IsWhiteSpace(value[0]) && value[0] != '=') continue;
                value = value.TrimStart();
                if (value.Length == 0) continue;
                if (value[0] == '=') value = value[1..].TrimStart();
                if (value.Length == 0) continue;
                // A matching pair of quotes is removed once; otherwise any stray quotes at either
                // end are trimmed.
                var configured = value.Length >= 2 && value[0] == '"' && value[^1] == '"'
                    ? value[1..^1]
                    : value.Trim('"');
                if (string.IsNullOrWhiteSpace(configured)) continue;
                // Environment variables are expanded before the path is made absolute; an invalid
                // path throws and ends in the catch with false.
                installedPackagesPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(configured.Trim()));
                return true;
            }
        }
        catch
        {
            // Ignore malformed simulator configuration and use standard package roots.
        }
        // Guarantees an empty out value on every failure path.
        installedPackagesPath = string.Empty;
        return false;
    }

    /// <summary>
    /// Matches on lowercase prefixes: "pmdg-aircraft-738" gives pmdg737 with 737_Options.ini, while
    /// "pmdg-aircraft-77w-liveries" is rejected as a livery.
    /// </summary>
    private static bool TryGetPackageFamily(string? packageName, out string family, out string optionsName)
    {
        var lower = (packageName ?? string.Empty).ToLowerInvariant();
        family = optionsName = string.Empty;
        if (lower.Contains("-liveries", StringComparison.Ordinal) || lower.EndsWith("_cvt_", StringComparison.Ordinal))
            return false;
        if (lower.StartsWith("pmdg-aircraft-73", StringComparison.Ordinal))
        {
            family = Family737;
            optionsName = "737_Options.ini";
            return true;
        }
        if (lower.StartsWith("pmdg-aircraft-77", StringComparison.Ordinal))
        {
            family = Family777;
            optionsName = "777_Options.ini";
            return true;
        }
        return false;
    }

    /// <summary>
    /// Each call rebuilds the root list and may scan every installed package.
    /// </summary>
    internal static bool IsKnownPmdg737Title(string? title)
        => LooksLikeModular737Title(title) || IsKnownPmdgTitle(title, Family737, CandidatePackageRoots());

    internal static bool IsKnownPmdg777Title(string? title)
        => IsKnownPmdgTitle(title, Family777, CandidatePackageRoots());

    internal static bool IsKnownPmdg777Title(string? title, IReadOnlyList<PmdgPackageRoot> packageRoots)
        => IsKnownPmdgTitle(title, Family777, packageRoots);

    /// <summary>
    /// First tries cheap text checks, "PMDG" plus "737" or "NG3", or plus "777" or "77W". Otherwise
    /// it compares the title, ignoring case, with every title line in the family's aircraft.cfg
    /// files under SimObjects, searched recursively.
    /// </summary>
    private static bool IsKnownPmdgTitle(string? title, string family, IReadOnlyList<PmdgPackageRoot> packageRoots)
    {
        var trimmed = title?.Trim() ?? string.Empty;
        if (trimmed.Length == 0) return false;
        var looksPmdg = trimmed.Contains("PMDG", StringComparison.OrdinalIgnoreCase);
        if (family == Family737 && looksPmdg && (trimmed.Contains("737", StringComparison.OrdinalIgnoreCase) || trimmed.Contains("NG3", StringComparison.OrdinalIgnoreCase))) return true;
        if (family == Family777 && looksPmdg && (trimmed.Contains("777", StringComparison.OrdinalIgnoreCase) || trimmed.Contains("77W", StringComparison.OrdinalIgnoreCase))) return true;

        foreach (var root in packageRoots)
        {
            try
            {
                if (!Directory.Exists(root.Path)) continue;
                foreach (var package in Directory.EnumerateDirectories(root.Path, "pmdg-aircraft-*", SearchOption.TopDirectoryOnly))
                {
                    if (!TryGetPackageFamily(Path.GetFileName(package), out var packageFamily, out _) || packageFamily != family) continue;
                    var simObjects = Path.Combine(package, "SimObjects");
                    if (!Directory.Exists(simObjects)) continue;
                    foreach (var cfg in Directory.EnumerateFiles(simObjects, "aircraft.cfg", SearchOption.AllDirectories))
                    {
                        foreach (var line in File.ReadLines(cfg))
                        {
                            if (TryReadAircraftTitle(line, out var packageTitle) &&
                                string.Equals(packageTitle, trimmed, StringComparison.OrdinalIgnoreCase)) return true;
                        }
                    }
                }
            }
            catch { /* Ignore locked or uninstalled simulator community directories. */ }
        }
        return false;
    }

    /// <summary>
    /// Keeps the text after the first '=', drops a ';' comment, then trims whitespace and quotes:
    /// `title = "PMDG 737-800" ; x` gives PMDG 737-800.
    /// </summary>
    private static bool TryReadAircraftTitle(string line, out string title)
    {
        title = string.Empty;
        var trimmed = line.Trim();
        if (!trimmed.StartsWith("title", StringComparison.OrdinalIgnoreCase)) return false;
        var equals = trimmed.IndexOf('=');
        if (equals < 0) return false;
        var value = trimmed[(equals + 1)..];
        var comment = value.IndexOf(';');
        if (comment >= 0) value = value[..comment];
        title = value.Trim().Trim('"');
        return title.Length > 0;
    }

    /// <summary>
    /// Needs a "737-800" prefix, a body marker and an engine marker: "737-800 PAX BW" matches, but
    /// "737-800 PAX" does not, because " PAX " needs a trailing space and there is no engine
    /// marker.
    /// </summary>
    private static bool LooksLikeModular737Title(string? title)
    {
        var upper = title?.Trim().ToUpperInvariant() ?? string.Empty;
        if (!upper.StartsWith("737-800", StringComparison.Ordinal)) return false;
        var hasModularBody = upper.Contains(" PAX ", StringComparison.Ordinal) ||
            upper.StartsWith("737-800BCF ", StringComparison.Ordinal) ||
            upper.StartsWith("737-800BDSF ", StringComparison.Ordinal) ||
            upper.Contains(" BBJ", StringComparison.Ordinal) ||
            upper.Contains(" BB2", StringComparison.Ordinal);
        var hasModularEngine = upper.Contains(" BW", StringComparison.Ordinal) ||
            upper.Contains(" SSW", StringComparison.Ordinal);
        return hasModularBody && hasModularEngine;
    }

    /// <summary>
    /// Tracks the current [section]; the first EnableDataBroadcast key inside [SDK] decides, and
    /// only the exact value "1" counts as enabled. A missing key or a read error gives false.
    /// </summary>
    internal static bool IsBroadcastEnabled(string path)
    {
        try
        {
            var section = string.Empty;
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1].Trim();
                else if (section.Equals("SDK", StringComparison.OrdinalIgnoreCase))
                {
                    var parts = line.Split('=', 2);
                    if (parts.Length == 2 && parts[0].Trim().Equals("EnableDataBroadcast", StringComparison.OrdinalIgnoreCase))
                        return parts[1].Trim() == "1";
                }
            }
        }
        catch { /* Readable enough for the UI to show disabled; enabling reports a real write failure. */ }
        return false;
    }

    /// <summary>
    /// Does nothing when the setting is already 1; read and write errors propagate to Enable.
    /// </summary>
    internal static void EnableBroadcast(string path)
    {
        var original = File.ReadAllText(path);
        if (IsBroadcastEnabled(path)) return;
        // Keeps the file's own line ending: CRLF if it appears anywhere, LF otherwise.
        var newline = original.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var lines = original.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').ToList();
        var sdk = lines.FindIndex(line => line.Trim().Equals("[SDK]", StringComparison.OrdinalIgnoreCase));
        // Without an [SDK] section, trailing blank lines are dropped and one blank line, the
        // header and the setting are appended.
        if (sdk < 0)
        {
            while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
            lines.Add(string.Empty);
            lines.Add("[SDK]");
            lines.Add("EnableDataBroadcast=1");
        }
        else
        {
            // The section ends at the next header line or at the end of the file; a missing key is
            // inserted just before that point.
            var nextSection = lines.FindIndex(sdk + 1, line => line.Trim().StartsWith('[') && line.Trim().EndsWith(']'));
            if (nextSection < 0) nextSection = lines.Count;
            var setting = -1;
            for (var i = sdk + 1; i < nextSection; i++)
            {
                var parts = lines[i].Split('=', 2);
                if (parts.Length == 2 && parts[0].Trim().Equals("EnableDataBroadcast", StringComparison.OrdinalIgnoreCase))
                { setting = i; break; }
            }
            if (setting >= 0) lines[setting] = "EnableDataBroadcast=1";
            else lines.Insert(nextSection, "EnableDataBroadcast=1");
        }
        // The backup is created only once, so it keeps the copy from before the first rewrite.
        var backup = path + ".melsavio-backup";
        if (!File.Exists(backup)) File.Copy(path, backup, false);
        var temp = path + ".melsavio.tmp";
        // Written without a BOM, using the detected line ending and exactly one trailing newline.
        File.WriteAllText(temp, string.Join(newline, lines).TrimEnd('\r', '\n') + newline, new UTF8Encoding(false));
        // No backup name is passed because the backup already exists; finally removes the temp
        // file if Replace left it behind.
        try { File.Replace(temp, path, null, true); }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { /* Backup retains the original. */ } }
    }

    private static bool Is737(string code) => code is "B736" or "B737" || code is "B738" or "B739" or "B38M" or "B39M" || code.Contains("737", StringComparison.Ordinal);
    private static bool Is777(string code) => code is "B772" or "B773" or "B77L" or "B77W" || code is "B778" or "B779" || code.Contains("777", StringComparison.Ordinal);

    /// <summary>
    /// Strips everything but letters and digits and uppercases: "b77w" becomes B77W and maps to
    /// pmdg777, "737-800" becomes 737800 and maps to pmdg737, and A320 gives null. 777 is tested
    /// before 737.
    /// </summary>
    internal static string? FamilyIdForAircraftType(string aircraftType)
    {
        var code = new string((aircraftType ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return Is777(code) ? Family777 : Is737(code) ? Family737 : null;
    }

    /// <summary>
    /// One options file found for a family, with the label of the root it was found under.
    /// </summary>
    private sealed record PmdgOptionsTarget(string ProfileName, string OptionsPath);

    private sealed class PmdgIntegrationPreference
    {
        public bool SuppressPrompt { get; set; }
    }
}

/// <summary>
/// A candidate package folder and its label; the label becomes the ProfileName of the targets found
/// under it.
/// </summary>
internal readonly record struct PmdgPackageRoot(string Path, string ProfileName);

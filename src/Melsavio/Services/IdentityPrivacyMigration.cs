/*
 * Removes retired personal-identity fields from local JSON copies (user stores, auth session
 * caches, admin analytics caches), and deletes login HTML artifacts and browser cache directories
 * under each known data root. The work runs in two phases. A preflight discovers candidate files
 * per root, reads each one under an exclusive lock and builds in-memory rewrite, delete and purge
 * plans, collecting every error instead of stopping. The apply phase runs only when the preflight
 * produced no errors. It re-reads each file to confirm it is unchanged, replaces it through a
 * temporary file and a rename, and verifies the result, then deletes auth caches, purges directory
 * trees and finally writes a per-root marker. Byte limits bound each single read and the total
 * held by all plans.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Melsavio.Services;

/// <summary>
/// Holds no mutable static state; the shared regexes, sets and options are read-only after type
/// initialization.
/// </summary>
internal static class IdentityPrivacyMigration
{
    /// <summary>
    /// Matches staging directories such as "data.migrating-" plus 32 hex digits, which is a Guid in
    /// "N" format; these are scanned like the main "data" directory.
    /// </summary>
    private static readonly Regex DataStageDirectoryPattern = new("^data\\.migrating-[0-9a-f]{32}$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches "users.json.&lt;32 hex&gt;.tmp" with no leading dot; copies matched here are treated
    /// as non-authoritative in IsNonAuthoritativeUserStoreCandidate.
    /// </summary>
    private static readonly Regex PersistedUserTempPattern = new("^users\\.json\\.[0-9a-f]{32}\\.tmp$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Accepts one or more leading dots and one or more ".&lt;32 hex&gt;.privacy-migrating"
    /// suffixes, so temporaries left by an interrupted WriteAtomically are still found:
    /// "users.json" leaves ".users.json.&lt;hex&gt;.privacy-migrating", and a rewrite of that
    /// leftover leaves "..users.json.&lt;hex&gt;.privacy-migrating.&lt;hex&gt;.privacy-migrating",
    /// which also matches.
    /// </summary>
    private static readonly Regex UserPrivacyTempPattern = new(
        "^\\.+users\\.json(?:\\.bak|\\.corrupt|\\.[0-9a-f]{32}\\.tmp)?(?:\\.[0-9a-f]{32}\\.privacy-migrating)+$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// The leading dot is optional here, so both "auth-session.json.&lt;hex&gt;.migrating" and
    /// ".auth-session.json.&lt;hex&gt;.migrating" are auth candidates.
    /// </summary>
    private static readonly Regex AuthMigrationTempPattern = new("^\\.?auth-session\\.json\\.[0-9a-f]{32}\\.migrating$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Same leading-dot and repeated-suffix shape as the user-store privacy pattern, applied to
    /// auth sessions and their ".migrating" copies.
    /// </summary>
    private static readonly Regex AuthPrivacyTempPattern = new(
        "^\\.+auth-session\\.json(?:\\.[0-9a-f]{32}\\.migrating)?(?:\\.[0-9a-f]{32}\\.privacy-migrating)+$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Admin-only temporaries need the leading dot and may carry the ".dev-v1" infix, e.g.
    /// ".auth-session.dev-v1.json.&lt;hex&gt;.tmp".
    /// </summary>
    private static readonly Regex AdminAuthGuidTempPattern = new(
        "^\\.auth-session(?:\\.dev-v1)?\\.json\\.[0-9a-f]{32}\\.tmp$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex AdminAuthPrivacyTempPattern = new(
        "^\\.+auth-session(?:\\.dev-v1)?\\.json(?:\\.[0-9a-f]{32}\\.(?:tmp|migrating))?(?:\\.[0-9a-f]{32}\\.privacy-migrating)+$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Only the dotted Guid form is matched here; the plain "analytics-cache.json.tmp" name is
    /// handled by an exact comparison in IsAdminAnalyticsCacheCandidateName.
    /// </summary>
    private static readonly Regex AdminCacheGuidTempPattern = new(
        "^\\.analytics-cache\\.json\\.[0-9a-f]{32}\\.tmp$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex AdminCachePrivacyTempPattern = new(
        "^\\.+analytics-cache\\.json(?:\\.tmp|\\.[0-9a-f]{32}\\.tmp)?(?:\\.[0-9a-f]{32}\\.privacy-migrating)+$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Login HTML temporaries, with or without a leading dot, ending in ".tmp" or ".migrating".
    /// </summary>
    private static readonly Regex LoginAuthTempPattern = new(
        "^\\.?login-auth\\.html\\.[0-9a-f]{32}\\.(?:tmp|migrating)$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex LoginAuthPrivacyTempPattern = new(
        "^\\.+login-auth\\.html(?:\\.[0-9a-f]{32}\\.(?:tmp|migrating))?(?:\\.[0-9a-f]{32}\\.privacy-migrating)+$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Applied to raw login HTML text, not to JSON keys. Separators are optional and matching
    /// ignores case, so "firstName", "first_name" and "FIRST-NAME" all match between word
    /// boundaries; the bare word "name" is not part of this list.
    /// </summary>
    private static readonly Regex LegacyLoginIdentityMarkerPattern = new(
        "\\b(?:first[_-]?name|last[_-]?name|full[_-]?name|display[_-]?name|auth[_-]?display[_-]?name|given[_-]?name|family[_-]?name|surname|legal[_-]?name|pilot[_-]?name|photo[_-]?url)\\b",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Staged purge directories that match this name are added to every purge plan, whether or not
    /// the marker exists.
    /// </summary>
    private static readonly Regex WebViewPurgeDirectoryPattern = new("^\\.WebView2\\.[0-9a-f]{32}\\.privacy-purge$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private const string GuidFilePart = "[0-9a-f]{32}";
    /// <summary>
    /// The marker lives directly in each data root. It counts as present only when its trimmed
    /// UTF-8 text equals WebViewPurgeMarkerValue by ordinal comparison.
    /// </summary>
    private const string WebViewPurgeMarkerName = ".identity-privacy-webview-purge-v1";
    private const string WebViewPurgeMarkerValue = "Melsavio identity privacy WebView purge v1";
    /// <summary>
    /// Lookups use the key after NormalizeIdentityField strips '_' and '-', and the set ignores
    /// case, so "first_name", "First-Name" and "FIRSTNAME" all hit "firstName". Unlike the login
    /// HTML pattern, this set includes the bare key "name".
    /// </summary>
    private static readonly HashSet<string> RetiredIdentityFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "firstName", "lastName", "fullName", "displayName", "authDisplayName", "givenName", "familyName", "surname",
        "legalName", "name", "pilotName", "photoUrl"
    };
    /// <summary>
    /// Every rewrite re-serializes the whole document with indentation, so the builders return null
    /// for unchanged input rather than reformatting files that hold no identity fields.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// This entropy is passed to both Unprotect and Protect; a payload protected with other entropy
    /// fails to decrypt, and that auth cache is then planned for deletion.
    /// </summary>
    private static readonly byte[] AuthSessionEntropy =
        Encoding.UTF8.GetBytes("Melsavio.FirebaseAuthSession.v1");

    // A legitimate local JSON file is far below this bound.
    // This prevents an attacker-created users.json or auth-session.json from forcing
    // one unbounded allocation during the one-time identity privacy preflight.
    internal const long MaxIdentityCandidateBytes = 64L * 1024 * 1024;
    // Bound the live preflight's original+replacement bytes.
    internal const long MaxPreparedRewriteBytes = 256L * 1024 * 1024;

    /// <summary>
    /// FilesRewritten counts completed rewrites plus auth-cache deletions; purged login artifacts
    /// and directories are not counted. On failure it holds only the work finished before the
    /// exception.
    /// </summary>
    internal sealed record Result(
        bool Succeeded,
        int FilesScanned,
        int FilesRewritten,
        IReadOnlyList<string> Errors);

    /// <summary>
    /// Original is kept so the apply phase can confirm nothing changed since the preflight;
    /// Attributes and LastWriteUtc are restored onto the replacement after the rename.
    /// </summary>
    private sealed record RewritePlan(
        string Path,
        byte[] Original,
        byte[] Replacement,
        FileAttributes Attributes,
        DateTime LastWriteUtc);

    /// <summary>
    /// Original is compared again just before deletion, so a cache rewritten by another owner after
    /// the preflight aborts the run instead of being removed.
    /// </summary>
    private sealed record AuthCacheDeletePlan(
        string Path,
        byte[] Original);

    /// <summary>
    /// WriteMarker is true only when the root lacked a valid marker. Files are the login HTML
    /// artifacts to delete, and Directories are the cache trees to remove recursively.
    /// </summary>
    private sealed record RegenerableCachePurgePlan(
        string Root,
        string MarkerPath,
        bool WriteMarker,
        IReadOnlyList<string> Files,
        IReadOnlyList<string> Directories);

    /// <summary>
    /// Production entry point: no hook, and roots come from AppPaths.KnownIdentityDataRoots.
    /// </summary>
    internal static Result Run()
    {
        return RunForRoots(AppPaths.KnownIdentityDataRoots, null);
    }

    /// <summary>
    /// The hook receives one running index across rewrite plans and then auth-cache delete plans,
    /// together with the path, before each re-read, so a test can alter a file and trigger the
    /// changed-during-migration abort.
    /// </summary>
    internal static Result RunForTests(
        IEnumerable<string> roots,
        Action<int, string>? beforeRewrite = null)
    {
        return RunForRoots(roots, beforeRewrite);
    }

    /// <summary>
    /// Plans from every root are gathered before anything is written, so a preflight error in any
    /// root prevents writes in all roots.
    /// </summary>
    private static Result RunForRoots(IEnumerable<string> roots, Action<int, string>? beforeRewrite)
    {
        var errors = new List<string>();
        var plans = new List<RewritePlan>();
        var authCacheDeletes = new List<AuthCacheDeletePlan>();
        var regenerableCachePurges = new List<RegenerableCachePurgePlan>();
        var scanned = 0;
        long preparedBytes = 0;

        // Roots arrive deduplicated and sorted case-insensitively, which keeps the order of plans
        // and errors stable between runs.
        foreach (var root in NormalizeRoots(roots, errors))
        {
            // A missing root is skipped without an error; a root that exists but is a file or a
            // reparse point records an error and fails the run.
            if (!IsSafePhysicalDirectory(root, "identity data root", errors))
                continue;

            // Snapshot of the plan count, compared after discovery to tell whether this root
            // yielded any identity rewrite or auth deletion.
            var plansAtRootStart = plans.Count + authCacheDeletes.Count;
            DiscoverRootCandidates(root, errors, out var rootAuthPaths, out var dataDirectories);
            foreach (var path in rootAuthPaths)
            {
                PrepareAuthSessionPlan(path, plans, authCacheDeletes, errors, ref scanned, ref preparedBytes);
            }

            foreach (var dataDirectory in dataDirectories)
            {
                // An unusable integrity key path has already been recorded as an error, so
                // skipping the directory here still fails the run before the apply phase.
                if (!ValidateIntegrityKeyPaths(dataDirectory, errors))
                    continue;

                foreach (var path in DiscoverUserStoreCandidates(dataDirectory, errors))
                {
                    PrepareUserStorePlan(path, dataDirectory, plans, errors,
                        ref scanned, ref preparedBytes);
                }
            }

            DiscoverAdminCandidates(root, errors, out var adminAuthPaths,
                out var adminAnalyticsCachePaths);
            foreach (var path in adminAuthPaths)
            {
                PrepareAuthSessionPlan(path, plans, authCacheDeletes, errors, ref scanned, ref preparedBytes);
            }

            foreach (var path in adminAnalyticsCachePaths)
            {
                PrepareAnalyticsCachePlan(path, plans, errors, ref scanned, ref preparedBytes);
            }

            // The flag is true when this root produced at least one rewrite or delete plan; found
            // identity data forces a full browser-cache purge even if the marker says one already
            // happened.
            PrepareRegenerableCachePurge(
                root, plans.Count + authCacheDeletes.Count > plansAtRootStart,
                regenerableCachePurges, errors);
        }

        // Any preflight error means no file is touched, so FilesRewritten is reported as 0.
        if (errors.Count > 0)
            return new Result(false, scanned, 0, errors);
        // Each plan is added to this list once its replacement is written, so a later failure can
        // report how many files were already changed.
        var rewritten = new List<RewritePlan>();
        var deleted = 0;
        try
        {
            // The order is: rewrites, then auth deletes, then purges, then markers. The markers
            // come last, so an exception in an earlier step leaves the marker unwritten and the
            // next run repeats the strict purge.
            for (var index = 0; index < plans.Count; index++)
            {
                var plan = plans[index];
                beforeRewrite?.Invoke(index, plan.Path);

                // Re-read under the final exclusive lock. A concurrent owner may have changed
                // the file while the complete bounded preflight was running.
                if (!SameBytes(ReadExclusively(plan.Path), plan.Original))
                    throw new IOException(plan.Path + ": identity copy changed during privacy migration");

                // Attributes and timestamp come from the preflight; only files without ReadOnly
                // reach a rewrite plan.
                WriteAtomically(plan.Path, plan.Replacement, plan.Attributes, plan.LastWriteUtc);
                // Recorded before the verification read, because the destination has already been
                // replaced even if the check below throws.
                rewritten.Add(plan);

                // Fail closed even when NTFS cannot be restamped with its previous timestamp.
                if (!SameBytes(ReadExclusively(plan.Path), plan.Replacement))
                    throw new IOException(plan.Path + ": replacement could not be verified");
            }

            for (var index = 0; index < authCacheDeletes.Count; index++)
            {
                var plan = authCacheDeletes[index];
                // Indices continue after the rewrite plans, so with 3 rewrites the first deletion
                // is reported as index 3.
                beforeRewrite?.Invoke(plans.Count + index, plan.Path);
                if (!SameBytes(ReadExclusively(plan.Path), plan.Original))
                    throw new IOException(plan.Path + ": auth cache changed during privacy migration");
                // Attributes are read again because the path may have been swapped for a directory
                // or link since the preflight.
                var attributes = File.GetAttributes(plan.Path);
                if ((attributes & FileAttributes.Directory) != 0 ||
                    (attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException(plan.Path + ": auth cache became unsafe during privacy migration");
                // File.Delete fails on a read-only file, so the flag is cleared first and every
                // other attribute is left as it was.
                if ((attributes & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(plan.Path,
                        attributes & ~FileAttributes.ReadOnly);
                File.Delete(plan.Path);
                // Checks both kinds of entry, so a directory created at the same path still counts
                // as a failed deletion.
                if (File.Exists(plan.Path) || Directory.Exists(plan.Path))
                    throw new IOException(plan.Path + ": auth cache could not be deleted");
                deleted++;
            }

            foreach (var plan in regenerableCachePurges)
                ApplyRegenerableCacheDeletes(plan);

            // Markers are written only after every purge plan has finished deleting.
            foreach (var plan in regenerableCachePurges.Where(plan => plan.WriteMarker))
                WritePurgeMarker(plan.MarkerPath);
        }
        catch (Exception ex)
        {
            // Only the exception message is recorded; the messages thrown in the apply phase start
            // with the path themselves.
            errors.Add(ex.Message);
            return new Result(false, scanned, rewritten.Count + deleted, errors);
        }

        // Success reports all planned rewrites and deletions; with no plans at all it returns true
        // with zero files rewritten.
        return new Result(true, scanned, plans.Count + authCacheDeletes.Count, Array.Empty<string>());
    }

    /// <summary>
    /// Follows a two-stage pattern. A failure in the first stage (reading) is always an error,
    /// while in the second stage a parse or decryption failure turns into a deletion plan and any
    /// other failure is an error. An empty file skips parsing and is planned for deletion at once.
    /// </summary>
    private static void PrepareAuthSessionPlan(
        string path,
        ICollection<RewritePlan> plans,
        ICollection<AuthCacheDeletePlan> authCacheDeletes,
        ICollection<string> errors, ref int scanned, ref long preparedBytes)
    {
        byte[] original;
        FileAttributes attributes;
        try
        {
            // Counted before any check, so files that later fail still appear in FilesScanned.
            scanned++;
            attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.Directory) != 0 || (attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("auth session is not a safe regular file");
            original = ReadExclusively(path);
            // A zero-byte session holds nothing to scrub or refresh, so it is deleted; the delete
            // plan adds 0 bytes to the budget.
            if (original.Length == 0)
            {
                AddAuthCacheDeletePlan(authCacheDeletes, path, original, ref preparedBytes);
                return;
            }
        }
        catch (Exception ex)
        {
            errors.Add(path + ": " + ex.Message);
            return;
        }

        try
        {
            var replacement = BuildAuthSessionReplacement(original);
            // Null means neither the outer object nor any decrypted payload held a retired field,
            // so the file stays untouched.
            if (replacement == null)
                return;
            // Checked only after a change is known to be needed, so a read-only session that is
            // already clean passes the preflight.
            if ((attributes & FileAttributes.ReadOnly) != 0)
                throw new UnauthorizedAccessException("auth session is read-only");
            AddRewritePlan(plans, path, original, replacement,
                attributes, File.GetLastWriteTimeUtc(path), ref preparedBytes);
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or FormatException
            or System.Security.Cryptography.CryptographicException)
        {
            // An unreadable auth session cache cannot be refreshed. Remove it rather than
            // preserving unmanaged credentials.
            try
            {
                // Only the byte-budget check can throw here; the message is then recorded as an
                // ordinary preflight error.
                AddAuthCacheDeletePlan(authCacheDeletes, path, original, ref preparedBytes);
            }
            catch (Exception @unsafe)
            {
                errors.Add(path + ": " + @unsafe.Message);
            }
            return;
        }
        catch (Exception ex)
        {
            // Reached by budget overflows, read-only files and I/O failures such as reading the
            // timestamp; these become errors, not deletions.
            errors.Add(path + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Unlike auth sessions, an empty or unparseable user store is an error, never a deletion, so
    /// any damaged user store blocks the whole migration.
    /// </summary>
    private static void PrepareUserStorePlan(
        string path,
        string dataDirectory,
        ICollection<RewritePlan> plans,
        ICollection<string> errors, ref int scanned, ref long preparedBytes)
    {
        byte[] original;
        FileAttributes attributes;
        try
        {
            scanned++;
            attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.Directory) != 0 || (attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("user-store copy is not a safe regular file");
            original = ReadExclusively(path);
            if (original.Length == 0)
                throw new InvalidDataException("user-store copy is empty");
        }
        catch (Exception ex)
        {
            errors.Add(path + ": " + ex.Message);
            return;
        }

        try
        {
            // Integrity failures are tolerated only for copies
            // IsNonAuthoritativeUserStoreCandidate classifies as diagnostic or temporary.
            var replacement = BuildReplacement(path, dataDirectory, original,
                IsNonAuthoritativeUserStoreCandidate(path, dataDirectory));
            if (replacement == null)
                return;
            if ((attributes & FileAttributes.ReadOnly) != 0)
                throw new UnauthorizedAccessException("user-store copy is read-only");
            AddRewritePlan(plans, path, original, replacement,
                attributes, File.GetLastWriteTimeUtc(path), ref preparedBytes);
        }
        catch (Exception ex)
        {
            errors.Add(path + ": " + ex.Message);
        }
    }

    /// <summary>
    /// An empty, unparseable or wrongly shaped analytics cache becomes an error and is never
    /// deleted.
    /// </summary>
    private static void PrepareAnalyticsCachePlan(
        string path,
        ICollection<RewritePlan> plans,
        ICollection<string> errors, ref int scanned, ref long preparedBytes)
    {
        byte[] original;
        FileAttributes attributes;
        try
        {
            scanned++;
            attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.Directory) != 0 ||
                (attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Admin analytics cache is not a safe regular file");
            original = ReadExclusively(path);
            if (original.Length == 0)
                throw new InvalidDataException("Admin analytics cache is empty");
        }
        catch (Exception ex)
        {
            errors.Add(path + ": " + ex.Message);
            return;
        }

        try
        {
            var replacement = BuildAnalyticsCacheReplacement(original);
            if (replacement == null)
                return;
            if ((attributes & FileAttributes.ReadOnly) != 0)
                throw new UnauthorizedAccessException("Admin analytics cache is read-only");
            AddRewritePlan(plans, path, original, replacement,
                attributes, File.GetLastWriteTimeUtc(path), ref preparedBytes);
        }
        catch (Exception ex)
        {
            errors.Add(path + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Only top-level keys of the object are scrubbed, and the result is re-serialized with
    /// indentation even when nothing was removed.
    /// </summary>
    internal static string ScrubUserObjectJson(string json)
    {
        var parsed = JsonNode.Parse(json) as JsonObject
            ?? throw new InvalidDataException("career payload is not a JSON object");
        RemoveDirectIdentityFields(parsed);
        return parsed.ToJsonString(JsonOptions);
    }

    /// <summary>
    /// Runs the same top-level removal as ScrubUserObjectJson first, then the extra keys below; for
    /// example "profile_photo_url" normalizes to "profilephotourl" and is removed.
    /// </summary>
    internal static string ScrubCloudCareerObjectJson(string json)
    {
        var parsed = JsonNode.Parse(json) as JsonObject ??
            throw new InvalidDataException("cloud career payload is not a JSON object");
        RemoveDirectIdentityFields(parsed);
        // profilePhotoUrl can encode service/provider identifiers. SimBrief alias and
        // VATSIM CID are direct personal identifiers, so none of these survive in
        // the career sync document.
        foreach (var key in parsed.Select(pair => pair.Key).Where(key =>
            string.Equals(NormalizeIdentityField(key), "profilephotourl", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(NormalizeIdentityField(key), "simbriefalias", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(NormalizeIdentityField(key), "vatsimcid", StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            // The matching keys were copied to an array first, because removing entries from a
            // JsonObject while enumerating it would break the enumeration.
            parsed.Remove(key);
        }
        return parsed.ToJsonString(JsonOptions);
    }

    /// <summary>
    /// Tests top-level keys only; nested objects are not searched. Invalid JSON throws from the
    /// parser.
    /// </summary>
    internal static bool ContainsRetiredIdentityField(string json)
    {
        var parsed = JsonNode.Parse(json) as JsonObject
            ?? throw new InvalidDataException("career payload is not a JSON object");
        return parsed.Any(pair => IsRetiredIdentityField(pair.Key));
    }

    /// <summary>
    /// Handles two shapes. A signed envelope such as {"v":1,"mac":"…","data":"{\"id\":{…}}"} keeps
    /// the user dictionary as a JSON string in "data" and is retagged after scrubbing; any other
    /// object is treated as the user dictionary itself.
    /// </summary>
    private static byte[]? BuildReplacement(
        string path, string dataDirectory, byte[] original, bool allowInvalidIntegrity)
    {
        JsonObject root;
        using (var stream = new MemoryStream(original, false))
            root = JsonNode.Parse(stream) as JsonObject
                ?? throw new InvalidDataException("user-store copy is not a JSON object");

        if (TryReadEnvelope(root, out var version, out var mac, out var data))
        {
            // Only version 1 is understood; any other number fails the preflight instead of being
            // rewritten blind.
            if (version != 1)
                throw new InvalidDataException($"unsupported save-envelope version {version}");
            var scrubbed = ScrubUserDictionaryJson(data, out var changed);
            if (!changed)
                return null;
            // Runs only when a field was actually removed; if SaveIntegrity reports failure,
            // authoritative copies fail the preflight.
            if (!SaveIntegrity.TryRetagForDataDirectory(dataDirectory, data, mac, scrubbed, out var replacementMac))
            {
                if (!allowInvalidIntegrity)
                    throw new InvalidDataException("signed user-store copy failed integrity verification");

                // A non-authoritative diagnostic copy must not stop the migration.
                // Scrub the inner user fields, but keep the existing signature.
                replacementMac = mac;
            }

            // Writes back under the envelope's existing key spelling, so a document that used
            // "Data" keeps "Data" rather than gaining a second key.
            SetCaseInsensitive(root, "data", scrubbed);
            SetCaseInsensitive(root, "mac", replacementMac);
            return Encoding.UTF8.GetBytes(root.ToJsonString(JsonOptions));
        }

        // No valid envelope: each top-level value must be a user object.
        var scrubbedRoot = ScrubUserDictionaryObject(root, out var changedDirectly);
        if (!changedDirectly)
            return null;
        return Encoding.UTF8.GetBytes(scrubbedRoot.ToJsonString(JsonOptions));
    }

    /// <summary>
    /// A protected session has top-level fields plus "ProtectedData", a Base64 blob protected for
    /// the current user. Both layers are scrubbed, and the blob is re-protected only when its inner
    /// JSON changed. Any other object is scrubbed at top level only.
    /// </summary>
    private static byte[]? BuildAuthSessionReplacement(byte[] original)
    {
        JsonObject root;
        using (var stream = new MemoryStream(original, false))
            root = JsonNode.Parse(stream) as JsonObject
                ?? throw new InvalidDataException("auth session is not a JSON object");

        if (TryGetCaseInsensitive(root, "ProtectedData", out var protectedNode))
        {
            // Outer fields are removed before validation; if validation or decryption then throws,
            // the caller discards this object and plans a deletion.
            var changed = RemoveDirectIdentityFields(root);
            if (protectedNode is not JsonValue protectedValue ||
                !protectedValue.TryGetValue<string>(out var protectedPayload) ||
                string.IsNullOrWhiteSpace(protectedPayload))
                throw new InvalidDataException("protected auth session has no valid payload");
            if (!TryGetCaseInsensitive(root, "Version", out var versionNode) ||
                versionNode is not JsonValue versionValue ||
                !versionValue.TryGetValue<int>(out var version) || version != 1)
                throw new InvalidDataException("protected auth session has an unsupported version");

            byte[] protectedBytes;
            try
            {
                protectedBytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(protectedPayload), AuthSessionEntropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
            }
            catch (Exception ex)
            {
                // Wrapped as InvalidDataException so the caller's exception filter treats a
                // decryption or Base64 failure as an unreadable cache to delete.
                throw new InvalidDataException("protected auth session could not be decrypted", ex);
            }

            var scrubbed = ScrubIdentityObjectJson(
                Encoding.UTF8.GetString(protectedBytes), "protected auth session", out var nestedChanged);
            // Either layer changing requires a rewrite; a change only in the outer object keeps
            // the existing ciphertext untouched.
            if (!nestedChanged && !changed)
                return null;
            if (nestedChanged)
            {
                var rewritten = System.Security.Cryptography.ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(scrubbed), AuthSessionEntropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // Protect output differs from run to run, so a rewritten blob never matches the
                // old one byte for byte even when its content is the same.
                SetCaseInsensitive(root, "ProtectedData", Convert.ToBase64String(rewritten));
            }
            return Encoding.UTF8.GetBytes(root.ToJsonString(JsonOptions));
        }

        var scrubbedRoot = ScrubIdentityObject(root, out var rootChanged);
        if (!rootChanged)
            return null;
        return Encoding.UTF8.GetBytes(scrubbedRoot.ToJsonString(JsonOptions));
    }

    /// <summary>
    /// Returns null when no record in any scrubbed array lost a field; shape errors throw
    /// InvalidDataException.
    /// </summary>
    private static byte[]? BuildAnalyticsCacheReplacement(byte[] original)
    {
        JsonObject root;
        using (var stream = new MemoryStream(original, false))
        {
            root = JsonNode.Parse(stream) as JsonObject
                ?? throw new InvalidDataException("Admin analytics cache is not a JSON object");
        }

        ScrubAnalyticsCacheObject(root, out var changed);
        if (!changed)
            return null;
        return Encoding.UTF8.GetBytes(root.ToJsonString(JsonOptions));
    }

    /// <summary>
    /// Always returns re-serialized JSON and discards the changed flag; the shape rules and
    /// exceptions are those of ScrubAnalyticsCacheObject.
    /// </summary>
    internal static string ScrubAnalyticsCacheObjectJson(string json)
    {
        var root = JsonNode.Parse(json) as JsonObject
            ?? throw new InvalidDataException("Admin analytics cache is not a JSON object");
        ScrubAnalyticsCacheObject(root, out _);
        return root.ToJsonString(JsonOptions);
    }

    /// <summary>
    /// Mutates root in place and returns the same instance. Missing "Profiles" or "Daily" throws,
    /// while "Feedback" and "FeedbackItems" are scrubbed only when present; keys are matched
    /// ignoring case.
    /// </summary>
    private static JsonObject ScrubAnalyticsCacheObject(JsonObject root, out bool changed)
    {
        changed = false;
        // Existing identity-bearing records must be scrubbed. Other cache arrays are
        // preserved verbatim; feedback arrays, when present, are scrubbed like profiles.
        foreach (var requiredCollection in new[] { "Profiles", "Daily" })
        {
            if (!TryGetCaseInsensitive(root, requiredCollection, out var collection))
                throw new InvalidDataException("Admin analytics cache is missing the " +
                    requiredCollection + " records");
            // The |= operator evaluates every array, so each collection is scrubbed even after an
            // earlier one already reported a change.
            changed |= ScrubIdentityRecordArray(collection, requiredCollection);
        }

        foreach (var optionalCollection in new[] { "Feedback", "FeedbackItems" })
        {
            if (TryGetCaseInsensitive(root, optionalCollection, out var collection))
                changed |= ScrubIdentityRecordArray(collection, optionalCollection);
        }
        return root;
    }

    /// <summary>
    /// A null or non-array value throws, and so does any element that is not an object; only each
    /// row's top-level keys are scrubbed.
    /// </summary>
    private static bool ScrubIdentityRecordArray(
        JsonNode? node,
        string propertyName)
    {
        if (node is not JsonArray array)
            throw new InvalidDataException("Admin analytics cache " + propertyName + " value is not an array");
        var changed = false;
        for (var index = 0; index < array.Count; index++)
        {
            if (array[index] is not JsonObject row)
                throw new InvalidDataException(
                    $"Admin analytics cache {propertyName}[{index}] is not an object");
            changed |= RemoveDirectIdentityFields(row);
        }
        return changed;
    }

    /// <summary>
    /// Parses, scrubs the top level in place and re-serializes; the description is used only in the
    /// error message.
    /// </summary>
    private static string ScrubIdentityObjectJson(string json, string description, out bool changed)
    {
        var parsed = JsonNode.Parse(json) as JsonObject
            ?? throw new InvalidDataException(description + " payload is not a JSON object");
        ScrubIdentityObject(parsed, out changed);
        return parsed.ToJsonString(JsonOptions);
    }

    private static JsonObject ScrubIdentityObject(JsonObject root, out bool changed)
    {
        changed = RemoveDirectIdentityFields(root);
        return root;
    }

    /// <summary>
    /// The envelope's "data" string is parsed as JSON, scrubbed and serialized back into a string
    /// for re-embedding.
    /// </summary>
    private static string ScrubUserDictionaryJson(string json, out bool changed)
    {
        var parsed = JsonNode.Parse(json) as JsonObject
            ?? throw new InvalidDataException("signed user-store data is not a JSON object");
        return ScrubUserDictionaryObject(parsed, out changed).ToJsonString(JsonOptions);
    }

    /// <summary>
    /// Each dictionary value must be a user object; a single entry that is a string or null fails
    /// the whole file.
    /// </summary>
    private static JsonObject ScrubUserDictionaryObject(JsonObject root, out bool changed)
    {
        changed = false;
        foreach (var pair in root)
        {
            if (pair.Value is not JsonObject user)
                throw new InvalidDataException("user-store entry '" + pair.Key + "' is not a JSON object");
            if (RemoveDirectIdentityFields(user))
                changed = true;
        }
        return root;
    }

    /// <summary>
    /// Keys are collected into an array before removal because a JsonObject cannot be modified
    /// while it is being enumerated; the return value is true when at least one key was removed.
    /// </summary>
    private static bool RemoveDirectIdentityFields(JsonObject user)
    {
        var removed = user.Select(pair => pair.Key).Where(IsRetiredIdentityField).ToArray();
        foreach (var key in removed)
            user.Remove(key);
        return removed.Length > 0;
    }

    private static bool IsRetiredIdentityField(string key)
    {
        // Example: "auth_display-name" normalizes to "authdisplayname", which equals
        // "authDisplayName" ignoring case, so it is retired.
        return RetiredIdentityFields.Contains(NormalizeIdentityField(key));
    }

    private static string NormalizeIdentityField(string key)
    {
        // Accept the admin cache's JSON, camelCase, and PascalCase projections. Do not
        // whitelist this project's documented spelling; providers and older builds can
        // emit equivalent names with different separators or capitalization.
        return new string(key.Where(ch => ch is not ('_' or '-')).ToArray());
    }

    /// <summary>
    /// Returns false, meaning "not an envelope", when "mac" is missing, not a string or blank, or
    /// when "data" is missing or not a string. Once both are present, a missing or non-integer "v"
    /// throws instead of falling back to the dictionary shape.
    /// </summary>
    private static bool TryReadEnvelope(JsonObject root, out int version, out string mac, out string data)
    {
        version = 0;
        mac = string.Empty;
        data = string.Empty;
        if (!TryGetCaseInsensitive(root, "mac", out var macNode) ||
            macNode is not JsonValue macValue ||
            !macValue.TryGetValue<string>(out mac!) || string.IsNullOrWhiteSpace(mac))
            return false;
        if (!TryGetCaseInsensitive(root, "data", out var dataNode) ||
            dataNode is not JsonValue dataValue ||
            !dataValue.TryGetValue<string>(out data!) || data is null)
            return false;
        if (!TryGetCaseInsensitive(root, "v", out var versionNode) ||
            versionNode is not JsonValue versionValue ||
            !versionValue.TryGetValue<int>(out version))
            throw new InvalidDataException("signed user-store envelope has no valid version");
        return true;
    }

    /// <summary>
    /// Returns the first key that matches ignoring case, in document order. A JSON null value still
    /// returns true with a null node, which callers then reject through their type patterns.
    /// </summary>
    private static bool TryGetCaseInsensitive(
        JsonObject obj, string name, out JsonNode? node)
    {
        foreach (var pair in obj)
        {
            if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                node = pair.Value;
                return true;
            }
        }

        node = null;
        return false;
    }

    /// <summary>
    /// Replaces the value under the first key that matches ignoring case, or adds the key with the
    /// given spelling when there is none.
    /// </summary>
    private static void SetCaseInsensitive(JsonObject obj, string name, JsonNode? value)
    {
        var key = obj.Select(pair => pair.Key)
            .FirstOrDefault(candidate => string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase));
        obj[key ?? name] = value;
    }

    /// <summary>
    /// A null sequence is treated as empty and blank entries are skipped. GetFullPath failures
    /// become errors, and paths that differ only in case collapse into one root.
    /// </summary>
    private static IEnumerable<string> NormalizeRoots(IEnumerable<string> roots, List<string> errors)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(root))
                continue;
            try
            {
                result.Add(Path.GetFullPath(root));
            }
            catch (Exception ex)
            {
                errors.Add(root + ": " + ex.Message);
            }
        }
        return result.OrderBy(path => path, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing path returns false without an error, so absent optional directories are skipped.
    /// An existing non-directory or reparse point records an error.
    /// </summary>
    private static bool IsSafePhysicalDirectory(string path, string description, ICollection<string> errors)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0)
            {
                errors.Add(path + ": " + description + " is not a safe physical directory");
                return false;
            }
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
        catch (Exception ex)
        {
            errors.Add(path + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Scans only the root's top level. Children named "data" and staging directories must
    /// themselves pass the directory check. An enumeration failure records an error but still
    /// returns whatever was collected before it.
    /// </summary>
    private static void DiscoverRootCandidates(
        string root,
        ICollection<string> errors,
        out IReadOnlyList<string> authPaths,
        out IReadOnlyList<string> dataDirectories)
    {
        var authCandidates = new List<string>();
        var dataCandidates = new List<string>();
        try
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(root, "*", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(entry);
                if (IsAuthSessionCandidateName(name))
                    authCandidates.Add(entry);
                if (string.Equals(name, "data", StringComparison.OrdinalIgnoreCase) ||
                    DataStageDirectoryPattern.IsMatch(name))
                {
                    if (IsSafePhysicalDirectory(entry, "user-store directory", errors))
                        dataCandidates.Add(entry);
                }
            }
        }
        catch (Exception ex)
        {
            errors.Add(root + ": identity candidate discovery failed: " + ex.Message);
        }

        authPaths = authCandidates.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        dataDirectories = dataCandidates.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Lists only the top level of the data directory; subfolders are not searched for user-store
    /// copies.
    /// </summary>
    private static IReadOnlyList<string> DiscoverUserStoreCandidates(
        string dataDirectory,
        ICollection<string> errors)
    {
        var candidates = new List<string>();
        try
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(
                dataDirectory, "*", SearchOption.TopDirectoryOnly))
            {
                if (IsUserStoreCandidateName(Path.GetFileName(entry)))
                    candidates.Add(entry);
            }
        }
        catch (Exception ex)
        {
            errors.Add(dataDirectory + ": user-store candidate discovery failed: " + ex.Message);
        }
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Looks only inside the root's "Admin" child. If that directory is absent, both lists come
    /// back empty and no error is recorded.
    /// </summary>
    private static void DiscoverAdminCandidates(
        string root,
        ICollection<string> errors,
        out IReadOnlyList<string> authPaths,
        out IReadOnlyList<string> analyticsCachePaths)
    {
        var administratorData = Path.Combine(root, "Admin");
        var authCandidates = new List<string>();
        var analyticsCandidates = new List<string>();
        if (!IsSafePhysicalDirectory(administratorData, "Admin data directory", errors))
        {
            authPaths = authCandidates;
            analyticsCachePaths = analyticsCandidates;
            return;
        }

        try
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(
                administratorData, "*", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(entry);
                if (IsAdminAuthCandidateName(name))
                    authCandidates.Add(entry);
                if (IsAdminAnalyticsCacheCandidateName(name))
                    analyticsCandidates.Add(entry);
            }
        }
        catch (Exception ex)
        {
            errors.Add(administratorData + ": Admin identity candidate discovery failed: " + ex.Message);
        }

        authPaths = authCandidates.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        analyticsCachePaths = analyticsCandidates.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Plans the deletion of login HTML artifacts and browser caches for one root. Staged purge
    /// directories and login artifacts are always included. The live "WebView2" directory is
    /// included only when the marker is absent, identity plans were found for this root, or a login
    /// artifact still contains a retired name token. No plan is added when the marker exists and
    /// nothing was found.
    /// </summary>
    private static void PrepareRegenerableCachePurge(
        string root,
        bool forceActiveWebViewPurge,
        ICollection<RegenerableCachePurgePlan> plans,
        ICollection<string> errors)
    {
        var markerPath = Path.Combine(root, WebViewPurgeMarkerName);
        var markerEstablished = false;
        try
        {
            var attributes = File.GetAttributes(markerPath);
            if ((attributes & FileAttributes.Directory) != 0 ||
                (attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("WebView privacy-purge marker is not a safe regular file");
            var marker = ReadExclusively(markerPath);
            markerEstablished = string.Equals(
                Encoding.UTF8.GetString(marker).Trim(), WebViewPurgeMarkerValue,
                StringComparison.Ordinal);
            // A read-only marker is an error only when it must be rewritten; a valid read-only
            // marker is accepted.
            if (!markerEstablished && (attributes & FileAttributes.ReadOnly) != 0)
                throw new UnauthorizedAccessException("WebView privacy-purge marker is read-only");
        }
        catch (FileNotFoundException)
        {
            // A missing marker is normal on a first run and makes the purge strict.
            markerEstablished = false;
        }
        catch (DirectoryNotFoundException)
        {
            markerEstablished = false;
        }
        catch (Exception ex)
        {
            errors.Add(markerPath + ": " + ex.Message);
            return;
        }

        var authArtifacts = new List<string>();
        var webViewDirectories = new List<string>();
        try
        {
            // Materialized once because the entries are scanned twice, first for login artifacts
            // and then for cache directories.
            var rootEntries = Directory.EnumerateFileSystemEntries(
                root, "*", SearchOption.TopDirectoryOnly).ToArray();
            var containsLegacyLoginAuth = false;
            foreach (var entry in rootEntries)
            {
                if (IsLoginAuthArtifactName(Path.GetFileName(entry)))
                {
                    ValidatePurgeFile(root, entry);
                    // Each artifact is read under an exclusive lock; a file held open by another
                    // process throws and fails this root's preflight.
                    containsLegacyLoginAuth |= LoginAuthContainsRetiredIdentityMarker(entry);
                    authArtifacts.Add(entry);
                }
            }

            // For example, a marker that is present, no identity plans and login HTML mentioning
            // "display_name" still yields a strict purge that includes "WebView2".
            var strictWebViewPurge = !markerEstablished || forceActiveWebViewPurge ||
                containsLegacyLoginAuth;
            foreach (var entry in rootEntries)
            {
                var name = Path.GetFileName(entry);
                if (IsLoginAuthArtifactName(name))
                    continue;

                // Login artifact names were skipped above, so no entry can land in both lists.
                if (WebViewPurgeDirectoryPattern.IsMatch(name) ||
                    (strictWebViewPurge && string.Equals(name, "WebView2", StringComparison.OrdinalIgnoreCase)))
                {
                    ValidatePurgeDirectoryTree(root, entry);
                    webViewDirectories.Add(entry);
                }
            }
        }
        catch (Exception ex)
        {
            errors.Add(root + ": regenerable identity-cache preflight failed: " + ex.Message);
            return;
        }

        if (markerEstablished && authArtifacts.Count == 0 && webViewDirectories.Count == 0)
            return;
        // Directories are ordered longest path first, then alphabetically; files are ordered
        // alphabetically.
        plans.Add(new RegenerableCachePurgePlan(
            root, markerPath, !markerEstablished,
            authArtifacts.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray(),
            webViewDirectories
                .OrderByDescending(path => path.Length)
                .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray()));
    }

    /// <summary>
    /// Decodes the bytes as UTF-8 and reports whether any retired name token appears anywhere in
    /// the text.
    /// </summary>
    private static bool LoginAuthContainsRetiredIdentityMarker(string path)
    {
        var bytes = ReadExclusively(path);
        var text = Encoding.UTF8.GetString(bytes);
        return LegacyLoginIdentityMarkerPattern.IsMatch(text);
    }

    /// <summary>
    /// Every path is re-checked against the root and re-classified at deletion time, because the
    /// preflight ran earlier.
    /// </summary>
    private static void ApplyRegenerableCacheDeletes(RegenerableCachePurgePlan plan)
    {
        foreach (var file in plan.Files)
        {
            EnsureStrictlyWithinRoot(plan.Root, file);
            var attributes = File.GetAttributes(file);
            if ((attributes & FileAttributes.Directory) != 0 ||
                (attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException(file + ": login authentication artifact became unsafe during purge");
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
            File.Delete(file);
            if (File.Exists(file) || Directory.Exists(file))
                throw new IOException(file + ": login authentication artifact could not be deleted");
        }

        foreach (var directory in plan.Directories)
            DeletePurgeDirectoryTree(plan.Root, directory);
    }

    /// <summary>
    /// Rejects paths outside the root, directories and reparse points; only the path is checked,
    /// the content is not read.
    /// </summary>
    private static void ValidatePurgeFile(string root, string path)
    {
        EnsureStrictlyWithinRoot(root, path);
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.Directory) != 0 || (attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException(path + ": login authentication artifact is not a safe regular file");
    }

    /// <summary>
    /// Walks the whole tree and throws on the first reparse point or out-of-root entry, so a purge
    /// never plans to follow a link out of the cache.
    /// </summary>
    private static void ValidatePurgeDirectoryTree(string root, string path)
    {
        EnsureStrictlyWithinRoot(root, path);
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException(path + ": WebView2 cache is not a safe physical directory");

        foreach (var entry in Directory.EnumerateFileSystemEntries(
            path, "*", SearchOption.TopDirectoryOnly))
        {
            EnsureStrictlyWithinRoot(root, entry);
            var entryAttributes = File.GetAttributes(entry);
            if ((entryAttributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException(entry + ": WebView2 cache contains a reparse point");
            if ((entryAttributes & FileAttributes.Directory) != 0)
                ValidatePurgeDirectoryTree(root, entry);
        }
    }

    /// <summary>
    /// Deletes bottom-up: children first, then the directory itself with a non-recursive delete,
    /// which throws if new entries appeared in the meantime.
    /// </summary>
    private static void DeletePurgeDirectoryTree(string root, string path)
    {
        EnsureStrictlyWithinRoot(root, path);
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException(path + ": WebView2 cache became unsafe during purge");

        foreach (var entry in Directory.EnumerateFileSystemEntries(
            path, "*", SearchOption.TopDirectoryOnly))
        {
            EnsureStrictlyWithinRoot(root, entry);
            var entryAttributes = File.GetAttributes(entry);
            if ((entryAttributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException(entry + ": WebView2 cache contains a reparse point");
            if ((entryAttributes & FileAttributes.Directory) != 0)
            {
                DeletePurgeDirectoryTree(root, entry);
            }
            else
            {
                // Read-only files and directories are cleared first because the deletes would
                // otherwise fail on them.
                if ((entryAttributes & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(entry, entryAttributes & ~FileAttributes.ReadOnly);
                File.Delete(entry);
            }
        }

        var directoryAttributes = File.GetAttributes(path);
        if ((directoryAttributes & FileAttributes.ReadOnly) != 0)
            File.SetAttributes(path, directoryAttributes & ~FileAttributes.ReadOnly);
        Directory.Delete(path, false);
        if (Directory.Exists(path) || File.Exists(path))
            throw new IOException(path + ": WebView2 cache could not be deleted");
    }

    /// <summary>
    /// Both paths are normalized by GetFullPath, and the root loses any trailing separator. With
    /// root "C:\App", "C:\App\x" passes, while "C:\AppOther\x" fails because the prefix must end in
    /// a separator, and "C:\App" itself is also refused.
    /// </summary>
    private static void EnsureStrictlyWithinRoot(string root, string path)
    {
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var pathFull = Path.GetFullPath(path);
        if (!pathFull.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(pathFull, rootFull, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Refusing identity-cache operation outside app-owned root: " + pathFull);
    }

    /// <summary>
    /// Writes the marker through a temporary sibling created with CreateNew, flushed to disk, then
    /// renamed over the destination, so a reader sees either the old marker or the full new text.
    /// </summary>
    private static void WritePurgeMarker(string destination)
    {
        var directory = Path.GetDirectoryName(destination) ??
            throw new IOException("WebView privacy-purge marker has no parent directory");
        var temporary = Path.Combine(directory,
            "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            var bytes = Encoding.UTF8.GetBytes(WebViewPurgeMarkerValue);
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // The temporary still exists only if the write or the rename failed; cleanup errors
            // are ignored so the original exception is the one that propagates.
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
        }
    }

    /// <summary>
    /// Missing key files are allowed; a key path that is a directory or reparse point, or that
    /// cannot be inspected, is an error. Both paths are checked so every problem is reported at
    /// once.
    /// </summary>
    private static bool ValidateIntegrityKeyPaths(string dataDirectory, ICollection<string> errors)
    {
        var valid = true;
        foreach (var keyPath in new[]
        {
            Path.Combine(dataDirectory, ".integrity"),
            Path.Combine(dataDirectory, ".integrity.bak")
        })
        {
            try
            {
                var attributes = File.GetAttributes(keyPath);
                if ((attributes & FileAttributes.Directory) != 0 || (attributes & FileAttributes.ReparsePoint) != 0)
                {
                    errors.Add(keyPath + ": save-integrity key is not a safe regular file");
                    valid = false;
                }
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            catch (Exception ex)
            {
                errors.Add(keyPath + ": " + ex.Message);
                valid = false;
            }
        }
        return valid;
    }

    /// <summary>
    /// Root-level auth sessions: the exact file name, its ".migrating" copies and privacy
    /// temporaries of either.
    /// </summary>
    private static bool IsAuthSessionCandidateName(string name)
    {
        return string.Equals(name, "auth-session.json", StringComparison.OrdinalIgnoreCase) ||
            AuthMigrationTempPattern.IsMatch(name) ||
            AuthPrivacyTempPattern.IsMatch(name);
    }

    /// <summary>
    /// The admin directory also accepts the ".dev-v1" session and its dotted ".tmp" temporaries.
    /// </summary>
    private static bool IsAdminAuthCandidateName(string name)
    {
        return string.Equals(name, "auth-session.json", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "auth-session.dev-v1.json", StringComparison.OrdinalIgnoreCase) ||
            AuthMigrationTempPattern.IsMatch(name) ||
            AdminAuthGuidTempPattern.IsMatch(name) ||
            AdminAuthPrivacyTempPattern.IsMatch(name);
    }

    private static bool IsAdminAnalyticsCacheCandidateName(string name)
    {
        return string.Equals(name, "analytics-cache.json", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "analytics-cache.json.tmp", StringComparison.OrdinalIgnoreCase) ||
            AdminCacheGuidTempPattern.IsMatch(name) ||
            AdminCachePrivacyTempPattern.IsMatch(name);
    }

    private static bool IsLoginAuthArtifactName(string name)
    {
        return string.Equals(name, "login-auth.html", StringComparison.OrdinalIgnoreCase) ||
            LoginAuthTempPattern.IsMatch(name) ||
            LoginAuthPrivacyTempPattern.IsMatch(name);
    }

    /// <summary>
    /// "users.json.bak" is a candidate here but is not treated as non-authoritative below, so its
    /// signature must verify.
    /// </summary>
    private static bool IsUserStoreCandidateName(string name)
    {
        return string.Equals(name, "users.json", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "users.json.bak", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "users.json.corrupt", StringComparison.OrdinalIgnoreCase) ||
            PersistedUserTempPattern.IsMatch(name) ||
            UserPrivacyTempPattern.IsMatch(name);
    }

    /// <summary>
    /// Corrupt copies, even with leading dots, Guid temporaries, privacy temporaries and every file
    /// inside a staging directory count as diagnostic copies whose signature may fail.
    /// </summary>
    private static bool IsNonAuthoritativeUserStoreCandidate(string path, string dataDirectory)
    {
        var fileName = Path.GetFileName(path);
        return fileName.TrimStart('.').StartsWith("users.json.corrupt", StringComparison.OrdinalIgnoreCase) ||
            PersistedUserTempPattern.IsMatch(fileName) ||
            UserPrivacyTempPattern.IsMatch(fileName) ||
            DataStageDirectoryPattern.IsMatch(Path.GetFileName(dataDirectory));
    }

    /// <summary>
    /// Rejects replacements over the per-file limit and any plan that would push the running total
    /// over MaxPreparedRewriteBytes; the total grows only after the plan is accepted.
    /// </summary>
    private static void AddRewritePlan(
        ICollection<RewritePlan> plans, string path, byte[] original, byte[] replacement,
        FileAttributes attributes, DateTime lastWriteUtc, ref long preparedBytes)
    {
        if (replacement.Length > MaxIdentityCandidateBytes)
            throw new InvalidDataException(
                $"identity replacement exceeds the {MaxIdentityCandidateBytes} byte safety limit");
        if (!FitsPreparedRewriteBudget(preparedBytes, original.Length, replacement.Length))
            throw new InvalidDataException(
                $"identity rewrite plan exceeds the {MaxPreparedRewriteBytes} byte safety limit");

        plans.Add(new RewritePlan(path, original, replacement, attributes, lastWriteUtc));
        preparedBytes += original.LongLength + replacement.LongLength;
    }

    private static void AddAuthCacheDeletePlan(
        ICollection<AuthCacheDeletePlan> plans, string path, byte[] original, ref long preparedBytes)
    {
        // A deletion holds only its original bytes, so it is charged with a replacement size of 0.
        if (!FitsPreparedRewriteBudget(preparedBytes, original.LongLength, 0))
            throw new InvalidDataException(
                $"identity rewrite plan exceeds the {MaxPreparedRewriteBytes} byte safety limit");
        plans.Add(new AuthCacheDeletePlan(path, original));
        preparedBytes += original.LongLength;
    }

    /// <summary>
    /// Each value is capped at 64 MiB before any arithmetic, so the subtractions cannot overflow.
    /// Example: with 200 MiB already prepared, a 30 MiB original and a 30 MiB replacement leave 256
    /// − 30 − 30 = 196 MiB, which is less than 200, so the plan is refused.
    /// </summary>
    internal static bool FitsPreparedRewriteBudget(
        long preparedBytes, long originalBytes, long replacementBytes)
    {
        if (preparedBytes < 0 || originalBytes < 0 || replacementBytes < 0 ||
            originalBytes > MaxIdentityCandidateBytes || replacementBytes > MaxIdentityCandidateBytes)
            return false;
        return originalBytes <= MaxPreparedRewriteBytes - replacementBytes &&
            preparedBytes <= MaxPreparedRewriteBytes - originalBytes - replacementBytes;
    }


    /// <summary>
    /// FileShare.None makes the read fail while any other handle is open. The length check runs
    /// before allocation, and the cast to int is within range because the cap is 64 MiB.
    /// </summary>
    private static byte[] ReadExclusively(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
        if (stream.Length > MaxIdentityCandidateBytes)
            throw new IOException(
                $"identity candidate exceeds the {MaxIdentityCandidateBytes} byte safety limit");
        var bytes = new byte[(int)stream.Length];
        // Throws if the file is shorter than its reported length at read time, instead of
        // returning a zero-padded buffer.
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// The temporary sits in the destination's own directory, so the final Move is a rename on the
    /// same volume; CreateNew refuses to reuse an existing name.
    /// </summary>
    private static void WriteAtomically(
        string destination, byte[] bytes, FileAttributes attributes, DateTime lastWriteUtc)
    {
        var directory = Path.GetDirectoryName(destination) ?? throw new IOException("user-store copy has no parent directory");
        // For "users.json" this yields ".users.json.<32 hex>.privacy-migrating", the shape matched
        // by UserPrivacyTempPattern and the other privacy patterns if a run stops here.
        var temporary = Path.Combine(directory, "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N") + ".privacy-migrating");
        try
        {
            using (var stream = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, destination, overwrite: true);
            // These are restamps, not recovery requirements. A synchronized or otherwise
            // protected containing directory may refuse metadata writes after the
            // replacement already succeeded. Never turn that outcome into a false
            // migration failure; the caller verifies content bytes afterward.
            try { File.SetAttributes(destination, attributes & ~FileAttributes.ReparsePoint); } catch { }
            // Plans exist only for files without ReadOnly, so the attributes restored just above
            // do not make this timestamp write fail.
            try { File.SetLastWriteTimeUtc(destination, lastWriteUtc); }
            catch { }
        }
        finally
        {
            // Once the rename succeeds the temporary no longer exists; otherwise it is removed
            // here and any cleanup error is ignored.
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
        }
    }

    /// <summary>
    /// The length is compared first because FixedTimeEquals returns false for arrays of different
    /// lengths; equal-length arrays are compared in time that does not depend on where they differ.
    /// </summary>
    private static bool SameBytes(byte[] left, byte[] right)
    {
        return left.Length == right.Length &&
            System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(left, right);
    }
}

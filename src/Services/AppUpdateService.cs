/*
 * Wraps a Velopack UpdateManager that checks for, downloads and applies app releases. It keeps the
 * last check result and the downloaded (staged) release in fields that the update operations read.
 * CheckNowAsync, DownloadInBackgroundAsync and DownloadAndRestartAsync each hold a one-slot
 * semaphore while checking or downloading, so those steps never overlap. The two download paths
 * first run a check when none has found a release yet. Status and progress changes reach listeners
 * through UpdateChanged. GetPolicyAsync reads a policy file from the same feed, over HTTP or from
 * disk.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Velopack;

namespace Melsavio.Services;

/// <summary>
/// App updates through Velopack's <see cref="UpdateManager"/>. The release feed (an http(s)
/// URL or a local folder) comes from the <c>UpdateFeedUrl</c> setting of
/// <c>backend.config.json</c> beside the executable, or the environment variable
/// <c>MELSAVIO_UPDATE_FEED_URL</c>. Without a feed, updates are not configured and every
/// operation reports so.
/// </summary>
public sealed class AppUpdateService : IAppUpdateService
{
    internal const string FeedVariable = "MELSAVIO_UPDATE_FEED_URL";
    internal const string PolicyFileName = "update-policy.json";
    internal const string NotConfiguredMessage = "App updates are not configured.";

    private readonly string _feed;
    private readonly UpdateManager? _manager;
    private readonly IHttpClientFactory? _httpClientFactory;
    /// <summary>
    /// One-slot lock shared by the three update operations. After construction, _update and _staged
    /// are only assigned while it is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Result of the last completed check: null until a check finds a newer release, and set back
    /// to null when a later check finds none.
    /// </summary>
    private UpdateInfo? _update;
    /// <summary>
    /// Release already downloaded and waiting to be applied. It is seeded from the manager's
    /// pending-restart package, so a download from an earlier run is reused.
    /// </summary>
    private VelopackAsset? _staged;

    public AppUpdateService(IHttpClientFactory? httpClientFactory = null)
        : this(ReadConfiguredFeed(), httpClientFactory)
    {
    }

    internal AppUpdateService(string? feed, IHttpClientFactory? httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
        // A whitespace-only feed trims to empty and counts as not configured.
        _feed = feed?.Trim() ?? string.Empty;
        if (_feed.Length == 0)
        {
            Status = NotConfiguredMessage;
            return;
        }
        try
        {
            _manager = new UpdateManager(_feed);
            _staged = _manager.UpdatePendingRestart;
        }
        catch (Exception exception)
        {
            // After this failure _manager stays null while IsConfigured stays true. IsInstalled is
            // then false, and CanUpdate later replaces this status with the not-installed message.
            Status = "App updates are unavailable: " + exception.Message;
        }
    }

    public event Action? UpdateChanged;

    public AppPackageUpdate PendingUpdate { get; private set; }
    public bool IsConfigured => _feed.Length > 0;
    public bool IsInstalled => _manager?.IsInstalled == true;
    public bool IsAvailable => PendingUpdate != null;
    public string Status { get; private set; } = string.Empty;
    public int DownloadProgress { get; private set; }

    /// <summary>
    /// Prefers the version the installed package reports and falls back to AppVersionInfo.Current
    /// for uninstalled copies or when the manager has no version.
    /// </summary>
    public string CurrentVersion =>
        (IsInstalled ? _manager!.CurrentVersion?.ToString() : null) ?? AppVersionInfo.Current;

    public bool HasStagedUpdate => _staged != null;

    public async Task CheckNowAsync(CancellationToken ct = default)
    {
        // When CanUpdate fails, it has already put the reason in Status and notified listeners.
        if (!CanUpdate()) return;
        // The token only cancels the wait for the gate; the check itself runs without it.
        await _gate.WaitAsync(ct);
        try
        {
            await CheckUnderGateAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> DownloadInBackgroundAsync(CancellationToken ct = default)
    {
        if (!CanUpdate()) return false;
        await _gate.WaitAsync(ct);
        try
        {
            if (_update == null) await CheckUnderGateAsync();
            if (_update == null) return false;
            // A release already staged with the target's version is not downloaded again. A failed
            // download throws out of this method after the gate is released.
            if (_staged == null || !IsSameRelease(_staged, _update.TargetFullRelease))
                await DownloadUnderGateAsync(ct);
            // True whenever a release is staged, including when the download was skipped because
            // it was already staged.
            return _staged != null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DownloadAndRestartAsync(CancellationToken ct = default)
    {
        // Unlike the other operations, this one throws rather than only setting Status, so the
        // caller learns why nothing happened.
        if (!IsConfigured) throw new InvalidOperationException(NotConfiguredMessage);
        if (!IsInstalled)
            throw new InvalidOperationException("Updates can only be applied to an installed copy of Melsavio.");
        // Runs before the gate is taken, so if this throws, no check or download starts.
        FlightUpdateSafety.Shared.CheckCanUpdate();

        VelopackAsset? target;
        await _gate.WaitAsync(ct);
        try
        {
            if (_update == null) await CheckUnderGateAsync();
            // With nothing newer on the feed but a staged release, the staged one is still
            // applied. Only when both are missing is the copy up to date.
            if (_update == null && _staged == null)
                throw new InvalidOperationException("Melsavio is up to date.");
            // _update can only be null here when _staged is set, so a download runs only for a
            // newer release whose version differs from the staged one.
            if (_update != null && (_staged == null || !IsSameRelease(_staged, _update.TargetFullRelease)))
                await DownloadUnderGateAsync(ct);
            // Captured under the gate so that the apply step below, which runs outside it, uses a
            // fixed release.
            target = _staged;
        }
        finally
        {
            _gate.Release();
        }

        if (target == null)
            throw new InvalidOperationException("The update could not be downloaded.");
        // The disposable from BeginUpdate spans the status change and the apply-and-restart call.
        using (FlightUpdateSafety.Shared.BeginUpdate())
        {
            SetStatus("Restarting to finish the update...");
            _manager!.ApplyUpdatesAndRestart(target);
        }
    }

    public void ApplyStagedOnExit()
    {
        // There is nothing to apply unless a staged release exists on an installed copy that has a
        // manager.
        if (_manager == null || _staged == null || !IsInstalled) return;
        try
        {
            // Velopack waits for this process to exit, then applies the update silently without
            // relaunching.
            _manager.WaitExitThenApplyUpdates(_staged, silent: true, restart: false);
        }
        catch
        {
            // the staged package stays for the next start
        }
    }

    /// <summary>
    /// Every failure except cancellation of ct returns AppUpdatePolicy.None. Its empty
    /// MinimumVersion does not parse, so RequiredAppUpdatePolicy treats it as no requirement.
    /// </summary>
    public async Task<AppUpdatePolicy> GetPolicyAsync(CancellationToken ct = default)
    {
        if (!IsConfigured) return AppUpdatePolicy.None;
        try
        {
            string json;
            // http and https feeds are fetched over the network. Anything else, including file
            // URIs and plain folder paths, is read from disk.
            if (Uri.TryCreate(_feed, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                var client = _httpClientFactory?.CreateClient() ?? new HttpClient();
                // The added trailing slash makes the file name resolve inside the feed folder. For
                // a feed ending in /releases, the request goes to /releases/update-policy.json
                // instead of replacing the releases segment.
                using var response = await client.GetAsync(new Uri(new Uri(_feed.TrimEnd('/') + "/"), PolicyFileName), ct);
                if (!response.IsSuccessStatusCode) return AppUpdatePolicy.None;
                json = await response.Content.ReadAsStringAsync(ct);
            }
            else
            {
                // A file URI becomes its local path; otherwise the feed text is used as the
                // folder. uri is null when the feed is not an absolute URI, hence the null check.
                var path = Path.Combine(uri?.IsFile == true ? uri.LocalPath : _feed, PolicyFileName);
                if (!File.Exists(path)) return AppUpdatePolicy.None;
                json = await File.ReadAllTextAsync(path, ct);
            }
            // Property names match case-insensitively, and a JSON null document deserializes to
            // null, which becomes None.
            return JsonSerializer.Deserialize<AppUpdatePolicy>(json,
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? AppUpdatePolicy.None;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancellation this caller requested escapes. Any other
            // OperationCanceledException falls to the catch below and yields None.
            throw;
        }
        catch
        {
            return AppUpdatePolicy.None;
        }
    }

    private bool CanUpdate()
    {
        if (!IsConfigured)
        {
            SetStatus(NotConfiguredMessage);
            return false;
        }
        if (!IsInstalled)
        {
            SetStatus("Updates apply to installed copies of Melsavio only.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Only called while the gate is held. Exceptions from the check propagate and leave _update
    /// and PendingUpdate as they were.
    /// </summary>
    private async Task CheckUnderGateAsync()
    {
        SetStatus("Checking for app updates...");
        _update = await _manager!.CheckForUpdatesAsync();
        if (_update == null)
        {
            PendingUpdate = null;
            // A release staged by an earlier download is still reported as ready even when the
            // feed offers nothing newer.
            SetStatus(_staged != null ? "An update is ready to install." : "Melsavio is up to date.");
            return;
        }

        var release = _update.TargetFullRelease;
        PendingUpdate = new AppPackageUpdate
        {
            Version = release.Version?.ToString() ?? string.Empty,
            CurrentVersion = CurrentVersion,
            Summary = string.IsNullOrWhiteSpace(release.NotesMarkdown)
                ? "A new version of Melsavio is available."
                : release.NotesMarkdown.Trim(),
            SizeLabel = AppPackageUpdate.FormatSize(release.Size),
            IsReadyToRestart = _staged != null && IsSameRelease(_staged, release),
        };
        SetStatus($"Version {PendingUpdate.Version} is available.");
    }

    private async Task DownloadUnderGateAsync(CancellationToken ct)
    {
        DownloadProgress = 0;
        SetStatus("Downloading the app update...");
        try
        {
            await _manager!.DownloadUpdatesAsync(_update!, progress =>
            {
                // Each progress report is clamped to 0–100 and notifies listeners.
                DownloadProgress = Math.Clamp(progress, 0, 100);
                UpdateChanged?.Invoke();
            }, ct);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failed download sets a status and then rethrows. Cancellation skips the status and
            // propagates, and in both cases _staged is left unchanged.
            SetStatus("The update could not be downloaded: " + exception.Message);
            throw;
        }
        // The target becomes the staged release only after the download finishes without throwing.
        _staged = _update!.TargetFullRelease;
        DownloadProgress = 100;
        if (PendingUpdate != null) PendingUpdate.IsReadyToRestart = true;
        SetStatus("The update is ready. Restart Melsavio to finish.");
    }

    private void SetStatus(string status)
    {
        Status = status;
        UpdateChanged?.Invoke();
    }

    /// <summary>
    /// Releases compare by version text alone, case-insensitively, so two assets without a version
    /// both yield null and count as the same.
    /// </summary>
    private static bool IsSameRelease(VelopackAsset a, VelopackAsset b) =>
        string.Equals(a.Version?.ToString(), b.Version?.ToString(), StringComparison.OrdinalIgnoreCase);

    private sealed class FeedSettings
    {
        public string UpdateFeedUrl { get; set; } = string.Empty;
    }

    /// <summary>The feed setting: the environment first, then backend.config.json.</summary>
    internal static string ReadConfiguredFeed()
    {
        var fromEnvironment = Environment.GetEnvironmentVariable(FeedVariable);
        // A non-whitespace environment value wins over the config file.
        if (!string.IsNullOrWhiteSpace(fromEnvironment)) return fromEnvironment.Trim();
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, LivePresenceBackendConfig.FileName);
            // A missing file, unreadable JSON or a missing setting all give an empty feed, which
            // leaves updates unconfigured.
            if (!File.Exists(path)) return string.Empty;
            return JsonSerializer.Deserialize<FeedSettings>(File.ReadAllText(path),
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true })?.UpdateFeedUrl?.Trim()
                   ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}

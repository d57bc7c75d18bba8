using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using Velopack.Locators;

namespace Melsavio.Services;

// Where the user found the app (discovery) and which channel delivered the
// installer (installer).
internal sealed record AcquisitionSource(
    [property: JsonPropertyName("discovery")] string Discovery,
    [property: JsonPropertyName("installer")] string Installer);

// Attributes an install to its source, read from the Mark of the Web of the
// setup that launched the app. The categories and their hosts come from the
// embedded source catalog.
internal static class InstallerAcquisition
{
    /// <summary>
    /// This file sits in the Velopack app root. Capture deletes and rewrites it on each install.
    /// </summary>
    private const string Marker = "acquisition-v1.json";
    private const string Unknown = "unknown";

    /// <summary>
    /// Loaded once, on first use. The "discovery" and "installer" kinds map each category name to
    /// its known hosts. A missing resource throws here, and every caller catches that.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Dictionary<string, string[]>>> Catalog = new(() =>
    {
        using var stream = typeof(InstallerAcquisition).Assembly
            .GetManifestResourceStream("Melsavio.AcquisitionSources.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string[]>>>(stream)!;
    });

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessBasicInformation
    {
        /// <summary>
        /// The field order must match the native basic-information layout, because ParentPid is
        /// read by position.
        /// </summary>
        public nint ExitStatus, PebBaseAddress, AffinityMask, BasePriority, ProcessId, ParentPid;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(
        nint process, int informationClass, out ProcessBasicInformation information, int size, out int returned);

    // The setup is the parent of the current process. Its source is classified
    // and stored next to the app; setups on network locations are skipped.
    internal static void Capture()
    {
        try
        {
            string? root = VelopackLocator.Current.RootAppDir;
            if (string.IsNullOrEmpty(root)) return;
            string marker = Path.Combine(root, Marker);
            // The old marker is removed first, so an install that cannot be classified leaves no
            // earlier result behind.
            File.Delete(marker);
            using var process = Process.GetCurrentProcess();
            // Information class 0 fills the basic-information struct. Any nonzero status is a
            // failure and ends the capture.
            if (NtQueryInformationProcess(
                    process.Handle, 0, out var basic, Marshal.SizeOf<ProcessBasicInformation>(), out _) != 0) return;
            using var parent = Process.GetProcessById(basic.ParentPid.ToInt32());
            string? setup = parent.MainModule?.FileName;
            // Only a local, fully qualified path passes. A null MainModule also stops here.
            if (setup == null || setup.StartsWith("\\\\", StringComparison.Ordinal)
                || !Path.IsPathFullyQualified(setup)
                || new DriveInfo(Path.GetPathRoot(setup)!).DriveType == DriveType.Network) return;
            var source = ReadZone(setup);
            // The marker is written only when classification yields a source.
            if (source != null) File.WriteAllText(marker, JsonSerializer.Serialize(source));
        }
        catch
        {
            // Acquisition is advisory; installing never notices.
        }
    }

    internal static AcquisitionSource? Read()
    {
        try
        {
            // Returns null when no locator is set or the root is empty.
            if (!VelopackLocator.IsCurrentSet || VelopackLocator.Current.RootAppDir is not { Length: > 0 } root)
                return null;
            using var stream = File.OpenRead(Path.Combine(root, Marker));
            // A marker over 256 bytes is rejected before it is parsed.
            if (stream.Length > 256) return null;
            var source = JsonSerializer.Deserialize<AcquisitionSource>(stream);
            // Both names must be category keys in the current catalog, otherwise the marker reads
            // as null.
            return source is { Discovery: { } discovery, Installer: { } installer }
                && Catalog.Value["discovery"].ContainsKey(discovery)
                && Catalog.Value["installer"].ContainsKey(installer) ? source : null;
        }
        catch
        {
            return null;
        }
    }

    // The Mark of the Web of a setup, read from its Zone.Identifier
    // alternate data stream.
    internal static AcquisitionSource? ReadZone(string setupPath)
    {
        // The wide sharing lets the read proceed while others hold the file. A setup without this
        // stream throws, and the caller catches it.
        using var stream = new FileStream(
            setupPath + ":Zone.Identifier", FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        // Empty or oversized streams are ignored.
        if (stream.Length > 16 * 1024 || stream.Length == 0) return null;
        using var reader = new StreamReader(stream);
        return Classify(reader.ReadToEnd());
    }

    // Reads HostUrl and ReferrerUrl from the [ZoneTransfer] section, e.g.:
    //   [ZoneTransfer]
    //   ZoneId=3
    //   HostUrl=https://downloads.skyapp.example/Melsavio-win-Setup.exe?js_via=fly-away
    //   ReferrerUrl=https://addons.skyapp.example/melsavio
    // Keys outside the section and non-http(s) URLs are ignored.
    internal static AcquisitionSource? Classify(string zone)
    {
        Uri? host = null, referrer = null;
        bool inSection = false;
        using var text = new StringReader(zone);
        for (string? line; (line = text.ReadLine()) != null;)
        {
            // Every bracketed line starts a new section, and only [ZoneTransfer] (any case)
            // enables reading.
            if (line.StartsWith('['))
            {
                inSection = line.Trim().Equals("[ZoneTransfer]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            int split = line.IndexOf('=');
            if (!inSection || split < 0) continue;
            // The value is everything after the first '=', trimmed.
            if (!Uri.TryCreate(line[(split + 1)..].Trim(), UriKind.Absolute, out var uri)
                || uri.Scheme is not ("https" or "http")) continue;
            if (string.IsNullOrEmpty(uri.Host)) continue;
            var key = line[..split];
            // If a key repeats, the last valid URL wins.
            if (string.Equals(key, "HostUrl", StringComparison.OrdinalIgnoreCase)) host = uri;
            if (string.Equals(key, "ReferrerUrl", StringComparison.OrdinalIgnoreCase)) referrer = uri;
        }
        if (host == null && referrer == null) return null;
        string? installer = HostCategory("installer", host);
        // This is the referrer's installer category, used as a fallback channel below.
        string? referral = HostCategory("installer", referrer);
        // A referrer outside the catalog is an 'other referral'; a missing
        // referrer or one on our own site says nothing about discovery.
        string discovery = HostCategory("discovery", referrer)
            ?? (referrer == null || IsMelsavio(referrer) ? Unknown : "other-referral");
        // GetLeftPart drops the query, so only scheme, host and path must match.
        if (host?.GetLeftPart(UriPartial.Path) == "https://downloads.skyapp.example/Melsavio-win-Setup.exe")
        {
            var query = HttpUtility.ParseQueryString(host.Query);
            string? via = query["js_via"];
            // js_via counts only when it names a known channel; otherwise the
            // referrer's channel, or the download host itself.
            installer = via is "melsavio-site" or "fly-away" or "flightsim-to" or "github" or "discord" or "avsim"
                ? via : referral ?? "melsavio-downloads";
            // On our own site, js_from names the discovery when the catalog
            // knows it.
            if (via == "melsavio-site"
                && query["js_from"] is { } from
                && Catalog.Value["discovery"].ContainsKey(from))
                discovery = from;
        }
        // A host outside every catalog is 'other-site'.
        installer ??= referral ?? (host == null ? Unknown : "other-site");
        return new(discovery, installer);
    }

    private static bool IsMelsavio(Uri uri)
    {
        // IdnHost compares Unicode names in their ASCII form, and trimming the trailing dot makes
        // "name." equal "name".
        string host = uri.IdnHost.TrimEnd('.');
        return host.Equals("skyapp.example", StringComparison.OrdinalIgnoreCase)
               || host.EndsWith(".skyapp.example", StringComparison.OrdinalIgnoreCase);
    }

    // The most specific known host wins. A host not in the kind's catalog
    // belongs to no category of that kind (null).
    private static string? HostCategory(string kind, Uri? uri)
    {
        if (uri == null) return null;
        string host = uri.IdnHost.TrimEnd('.');
        // Our own site is always the site's installer category.
        if (kind == "installer" && host is "skyapp.example" or "www.skyapp.example") return "melsavio-site";
        string? found = null;
        int length = 0;
        // The longest matching entry wins across all categories. For host x.y.z with entries y.z
        // and x.y.z, x.y.z decides. On equal length the first match is kept.
        foreach (var (name, hosts) in Catalog.Value[kind])
            foreach (string known in hosts)
                if (known.Length > length && (host.Equals(known, StringComparison.OrdinalIgnoreCase)
                    || host.EndsWith("." + known, StringComparison.OrdinalIgnoreCase)))
                    (found, length) = (name, known.Length);
        return found;
    }
}

/*
 * Connects the first-run walkthrough view model to a web page. Snapshot serializes the current
 * step, profile, hiring odds, audio and integration state into one JSON object for the page to
 * render. HandleAsync takes small JSON messages from the page and turns them into view-model
 * property changes or command runs. The logos are built once in the constructor, so every snapshot
 * reuses the same strings. The sample announcement length is cached by file path and write time,
 * so repeated snapshots do not reopen the audio file.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using NAudio.Wave;
using Melsavio.Converters;
using Melsavio.ViewModels;

namespace Melsavio.Services;

internal sealed class FtuxWebBridge
{
    private readonly FtuxViewModel _vm;
    /// <summary>
    /// These three fields form the cache for SampleDuration and are written only there.
    /// </summary>
    private string? _samplePath;
    private DateTime _sampleModified;
    private double _sampleDuration;
    private readonly string _airlineLogo;
    private readonly string _pilotCardLogo;
    private readonly string _offerLogo;

    public FtuxWebBridge(FtuxViewModel vm)
    {
        _vm = vm;
        // These defaults stay in place until the host sets the real viewport size. Each snapshot
        // passes them through unchanged.
        ViewportWidth = 1280;
        ViewportHeight = 720;
        _airlineLogo = Logo(_vm.AirlineLogoCode);
        _pilotCardLogo = Logo(_vm.AirlineLogoCode, true);
        _offerLogo = Logo(_vm.OfferLogoCode);
    }

    public double ViewportWidth { get; set; }
    public double ViewportHeight { get; set; }

    /// <summary>
    /// Returns the length in seconds of the file PaStore gives for 1, or 0 when the file is missing
    /// or unreadable. The cache fields are set and the duration is zeroed before the reader opens.
    /// If opening fails, later calls for the same unchanged file therefore return the cached 0
    /// instead of retrying.
    /// </summary>
    private double SampleDuration()
    {
        var path = PaStore.GetPath(1);
        try
        {
            if (!File.Exists(path)) return 0;
            var modified = File.GetLastWriteTimeUtc(path);
            if (path == _samplePath && modified == _sampleModified) return _sampleDuration;
            _samplePath = path; _sampleModified = modified; _sampleDuration = 0;
            using var reader = new AudioFileReader(path);
            return _sampleDuration = reader.TotalTime.TotalSeconds;
        }
        catch { return 0; }
    }

    public string Snapshot()
    {
        var loc = LocalizationService.Instance;
        // Texts that go through Translate are localized here. The member number and XP displays
        // have their fixed English prefix and suffix stripped, so only the bare values are sent.
        // The preview duration is the live player length while a preview plays, otherwise the
        // sample file length.
        return JsonSerializer.Serialize(new
        {
            step = _vm.StepIndex,
            language = loc.Language,
            width = ViewportWidth,
            height = ViewportHeight,
            pilot = _vm.PilotUsername,
            airline = _vm.AirlineName,
            rank = loc.Translate(_vm.RankDisplay),
            memberMeta = _vm.HasMemberNumber
                ? _vm.MemberNumberDisplay.Replace("Member #", string.Empty)
                : string.Empty,
            memberAction = loc.Translate(_vm.MemberNumberDisplay),
            xp = _vm.CurrentXpDisplay.Replace(" XP", string.Empty),
            flights = _vm.CompletedFlightsDisplay,
            pilotCardTheme = PilotCardTheme.ForLegs(_vm.CurrentAirlineCompletedLegs),
            reputation = _vm.ReputationDisplay,
            hasNextRank = _vm.HasNextRank,
            nextRank = loc.Translate(_vm.NextRankDisplay),
            nextRankXp = _vm.NextRankXp,
            airlineLogo = _airlineLogo,
            pilotCardLogo = _pilotCardLogo,
            offerAirline = _vm.OfferAirlineName,
            offerLogo = _offerLogo,
            odds = _vm.CurrentHiringOdds.Select(row => PreciseOdds(row.Probability)),
            pages = _vm.Pages.Select(page => new { title = page.Title, action = loc.Translate(page.Action!) }),
            pilotId = _vm.SimBriefPilotId,
            simBriefStatus = loc.Translate(_vm.SimBriefSetupMessage),
            simBriefBusy = _vm.IsSavingSimBrief,
            audioEnabled = _vm.CabinAnnouncementsEnabled,
            previewPlaying = _vm.IsPreviewPlaying,
            previewPosition = _vm.PreviewPositionSeconds,
            previewDuration = _vm.IsPreviewPlaying ? _vm.PreviewDurationSeconds : SampleDuration(),
            audioStatus = loc.Translate(_vm.AudioMessage),
            status = loc.Translate(_vm.ActionMessage),
            integrationBusy = _vm.IsIntegrationBusy,
            integrationStatus = loc.Translate(_vm.IntegrationMessage),
            integrations = _vm.PmdgIntegrations.Select(row => new
            {
                id = row.FamilyId,
                name = row.DisplayName,
                status = loc.Translate(row.Status),
                enabled = row.IsEnabled,
                canEnable = row.CanEnable,
                failed = row.HasError
            })
        });
    }

    /// <summary>
    /// For example, 0.996 gives 100%, 0.5 gives 50%, and 0.12345678 gives 12.3457%. A value of
    /// 0.00005 gives 0.0050%, 0.0000005 gives &lt; 0.0001%, and zero or negative gives 0%. From
    /// 0.0001 upward the output has at most four decimals without trailing zeros, and below that
    /// exactly four are forced. Invariant culture keeps a dot as the separator.
    /// </summary>
    internal static string PreciseOdds(double probability)
    {
        if (probability >= 0.995) return "100%";
        if (probability <= 0) return "0%";
        if (probability < 0.000001) return "< 0.0001%";
        var precise = probability * 100;
        var decimals = probability < 0.0001 ? "0.0000" : "0.####";
        return precise.ToString(decimals, CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Empty messages, messages over 512 characters, non-object roots and roots without a string
    /// type are dropped silently. Malformed JSON is swallowed. Only JsonException is caught, so
    /// failures inside awaited commands reach the caller. Most cases are guarded by the current
    /// step, and a message meant for another step does nothing.
    /// </summary>
    public async Task HandleAsync(string? message)
    {
        if (string.IsNullOrEmpty(message) || message.Length > 512) return;
        try
        {
            using var doc = JsonDocument.Parse(message);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("type", out var typeProp) ||
                typeProp.ValueKind != JsonValueKind.String) return;
            // When the property is absent, value stays a default element of Undefined kind.
            // StringValue and the audio guard both reject that kind.
            root.TryGetProperty("value", out var value);
            switch (typeProp.GetString())
            {
                case "back": ((ICommand)_vm.BackCommand).Execute(null); break;
                case "close": ((ICommand)_vm.SkipCommand).Execute(null); break;
                // Non-string ids and ids over 32 characters are ignored rather than truncated.
                case "simbrief" when _vm.IsSimBriefStep:
                    var pilotId = StringValue(value);
                    if (pilotId is not null && pilotId.Length <= 32)
                        _vm.SimBriefPilotId = pilotId;
                    break;
                case "simbriefAccount" when _vm.IsSimBriefStep:
                    ((ICommand)_vm.OpenSimBriefAccountCommand).Execute(null);
                    break;
                case "discord" when _vm.IsFirstStep:
                    ((ICommand)_vm.OpenDiscordCommand).Execute(null);
                    break;
                case "audio" when _vm.IsCabinAnnouncementsStep &&
                    (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False):
                    _vm.CabinAnnouncementsEnabled = value.GetBoolean();
                    break;
                case "previewAudio" when _vm.IsCabinAnnouncementsStep:
                    ((ICommand)_vm.PreviewAudioCommand).Execute(null);
                    break;
                case "refreshIntegrations" when _vm.IsStep3:
                    await _vm.RefreshIntegrationsCommand.ExecuteAsync(null);
                    break;
                case "enableIntegration" when _vm.IsStep3:
                    var integrationId = StringValue(value);
                    // Only ids already in the integration list are passed to the enable command.
                    if (integrationId is not null && _vm.PmdgIntegrations.Any(row => row.FamilyId == integrationId))
                        await _vm.EnablePmdgCommand.ExecuteAsync(integrationId);
                    break;
                // This case is accepted on every step. On the SimBrief step, the id in the message
                // is applied before the command runs, so the command sees the latest value.
                case "next":
                    if (_vm.IsSimBriefStep)
                    {
                        var nextPilotId = StringValue(value);
                        if (nextPilotId is not null && nextPilotId.Length <= 32) _vm.SimBriefPilotId = nextPilotId;
                    }
                    await _vm.NextCommand.ExecuteAsync(null);
                    break;
            }
        }
        catch (JsonException) { }
    }

    private static string? StringValue(JsonElement value) =>
        value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Two specific codes map to a fixed asset path, except for the pilot card variant. Any other
    /// resolved asset is either transformed for the pilot card or converted to a bitmap payload,
    /// and is returned as a PNG data URI. Unresolved codes and any failure fall back to an inline
    /// SVG data URI, so the result is never empty.
    /// </summary>
    internal static string Logo(string? code, bool pilotCard = false)
    {
        if (!pilotCard && (code == "KAL" || code == "KE")) return "assets/korean-air.svg";
        try
        {
            if (AirlineLogoAssetResolver.TryResolve(code, out var resolved))
            {
                // resolved is non-null after a true TryResolve. The stream is disposed once the
                // payload bytes are built.
                using var stream = resolved!.OpenRead();
                var payload = pilotCard
                    ? PilotCardLogo.Transform(stream, resolved.Code)
                    : AirlineIdToImageSourceConverter.CreateBitmapPayload(stream, false);
                return "data:image/png;base64," + Convert.ToBase64String(payload);
            }
        }
        catch { }
        return "data:image/svg+xml;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
            "<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 120 24'><path d='M8 17 15 3 21 17 15 14Z' fill='#c5dff7'/><text x='30' y='17' fill='#c5dff7' font-family='sans-serif' font-size='13'>Melsavio</text></svg>"));
    }
}

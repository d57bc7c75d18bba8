/*
 * Works out the sender, subject, body and logo to show for an inbox message. Catalog loads the
 * airline list by blocking on the service. Create passes each message to Resolve, which matches by
 * airline id first and otherwise by sender name. When the resolved airline name differs from the
 * raw sender, whole-word occurrences of the sender in the subject and body are rewritten to that
 * name. Senders starting with "Melsavio", and three fixed internal senders, skip resolution and
 * get no logo.
 */
using System.Text.RegularExpressions;
using Melsavio.Models;
using Melsavio.ViewModels;

namespace Melsavio.Services;

internal sealed record AirlineMessagePresentation(
    string Sender,
    string Subject,
    string Content,
    string Logo)
{
    internal static IReadOnlyList<Airline> Catalog(IAirlineService service)
    {
        // Any exception from the service gives an empty catalog, so resolution then finds nothing
        // instead of failing.
        try { return service.GetAllAirlinesAsync().GetAwaiter().GetResult(); }
        catch { return Array.Empty<Airline>(); }
    }

    internal static Airline? Resolve(
        IReadOnlyList<Airline> catalog,
        string? id,
        string? sender)
    {
        // A non-blank id wins outright: its result is returned even when null, with no fallback to
        // the sender name.
        if (!string.IsNullOrWhiteSpace(id))
            return AirlineService.ResolveAirlineIdentity(catalog, id);
        var name = sender?.Trim() ?? string.Empty;
        var alias = name switch
        {
            "ANA (All Nippon Airways)" => "ANA",
            "Japan Airlines (JAL)" => "JAL",
            _ => name
        };
        var exact = AirlineService.ResolveAirlineIdentity(catalog, alias);
        if (exact != null) return exact;
        // Two results are enough to tell a unique name from a duplicate; two airlines sharing a
        // name give null.
        var matches = catalog
            .Where(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    internal static AirlineMessagePresentation Create(
        InboxMessage message,
        IReadOnlyList<Airline> catalog,
        IAirlineLogoService logos)
    {
        if (message.From.StartsWith("Melsavio", StringComparison.OrdinalIgnoreCase)
            || message.From is "Chief Pilot" or "Flight Safety" or "Flight Training")
            return new AirlineMessagePresentation(
                message.From, message.Subject, message.Content, string.Empty);

        var airline = Resolve(catalog, message.AirlineId, message.From);
        var sender = airline?.Name ?? message.From;
        // With no resolved airline, the logo code comes from AirlineId, or from From when the id
        // is blank.
        var code = airline?.LogoCode ?? (string.IsNullOrWhiteSpace(message.AirlineId)
            ? message.From
            : message.AirlineId);
        string logo;
        try { logo = logos.GetAirlineLogoUri(code) ?? string.Empty; }
        catch { logo = string.Empty; }

        string Styled(string text)
        {
            if (airline == null
                || string.IsNullOrWhiteSpace(message.From)
                || string.Equals(sender, message.From, StringComparison.Ordinal))
                return text;
            // The lookarounds stop From from matching inside a longer word: "JAL" matches in "JAL
            // flight" but not in "JALX". The evaluator inserts sender literally, so a "$" in it is
            // not read as a substitution.
            var pattern = "(?<![\\p{L}\\p{N}_])"
                + Regex.Escape(message.From)
                + "(?![\\p{L}\\p{N}_])";
            return Regex.Replace(text, pattern, _ => sender);
        }

        return new AirlineMessagePresentation(
            sender, Styled(message.Subject), Styled(message.Content), logo);
    }
}

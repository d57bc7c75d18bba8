/*
 * Maps an aircraft type code to one of a fixed set of codes accepted by SimBrief, and returns an
 * empty string when nothing matches. Resolve normalizes the input and may swap a passenger type
 * for its freighter code. It then tries a direct hit in the Supported set, and after that one
 * reviewed fallback whose target must itself be in the set. IsSupported checks direct membership
 * only, and the two properties expose the set size and the fallback table through read-only types.
 */
namespace Melsavio.Services;

using System;
using System.Collections.Generic;

internal static class SimBriefAircraftTypeResolver
{
    /// <summary>
    /// The list is split on commas, and the set ignores case. Any code added here is returned
    /// unchanged by Resolve.
    /// </summary>
    private static readonly HashSet<string> Supported = new(
        """A20N,A21N,A225,A306,A30B,A30F,A310,A318,A319,A320,A321,A332,A333,A338,A339,A342,A343,A345,A346,A359,A35K,A388,A3ST,AEST,AT43,AT45,AT46,AT72,AT73,AT75,AT76,B190,B350,B36T,B38M,B461,B462,B463,B48F,B58T,B60T,B703,B712,B721,B722,B732,B733,B734,B735,B736,B737,B738,B739,B742,B744,B748,B74F,B752,B753,B75F,B762,B763,B764,B76F,B772,B77F,B77L,B77W,B788,B789,B78X,BBJ1,BBJ2,BBJ3,BCS1,BCS3,BE20,BE24,BE36,BE58,BE60,BE6G,BE9L,BT36,C160,C17,C172,C182,C208,C25A,C25B,C25C,C310,C337,C404,C414,C510,C525,C550,C56X,C680,C700,C750,C919,CL30,CL35,CL60,CONI,CONS,CRJ2,CRJ5,CRJ7,CRJ9,CRJX,DA42,DA62,DC10,DC3,DC6,DC85,DC86,DH8A,DH8B,DH8C,DH8D,DHC2,DHC6,DHC7,E135,E13L,E140,E145,E170,E175,E190,E195,E19L,E50P,E55P,EA50,EVAL,F100,F406,F50,F70,FA50,FA8X,GLF4,GLF6,H25B,HDJT,JS41,KODI,L101,LJ25,LJ35,LJ45,M600,MD11,MD1F,MD82,MD83,MD88,MD90,MU2,P06T,P180,P18E,P212,P46T,PA24,PA31,PA34,PA44,PC12,PC24,R182,R722,RJ1H,RJ70,RJ85,SF34,SF50,SH33,SH36,SR22,SR2T,STAR,SW4,T134,T154,TBM8,TBM9,YS11""".Split(','),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Reviewed canonical mappings to a nearby supported airframe.</summary>
    private static readonly IReadOnlyDictionary<string, string> ReviewedFallbacks =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["A148"] = "E170",
            ["A19N"] = "A319", // A319neo
            ["A38"] = "JS41",
            ["AJ27"] = "CRJ9",
            ["AN24"] = "F50",  // Antonov: 40-58 pax, twin.
            ["B39M"] = "B38M", // Max 10
            ["B773"] = "B77W",
            ["BN2P"] = "P212", // Islander: <=19 pax, <=1000 nm, twin.
            ["C402"] = "C404", // Cessna 402B
            ["C68A"] = "C680", // Citation Latitude
            ["D228"] = "DHC6", // D228: 10-36 pax, <1000 nm, twin.
            ["D328"] = "SF34", // DO328: 31-44 pax, <1000 nm, twin.
            ["DC93"] = "B712", // DC-9-30: 81-90 pax, 1001-2400 nm, twin.
            ["DHC3"] = "DHC2",
            ["E110"] = "B190",
            ["E120"] = "SF34", // Brasilia
            ["E290"] = "E190",
            ["E295"] = "E195", // E195-E2
            ["E35L"] = "E13L",
            ["E545"] = "CL35", // Praetor 500
            ["E550"] = "CL60", // Praetor 600
            ["E75L"] = "E175", // Long
            ["E75S"] = "E175", // Short
            ["GL5T"] = "GLF6", // Global
            ["GL7T"] = "GLF6", // Global 7500
            ["JS32"] = "JS41", // Melsavio 32; exact 31-45 seat band differs.
            ["L410"] = "DHC6", // L-410: 10-19 pax, <1000 nm, twin.
            ["LJ60"] = "LJ45", // Learjet 60
            ["MD81"] = "MD82", // MD-81
            ["MD87"] = "MD88", // MD-87
            ["SU95"] = "E190", // SSJ95LR
            ["T204"] = "B752", // Tu-204: 150-215 pax, 1001-2400 nm, capacity-matched twin.
        };

    internal static int SupportedCount => Supported.Count;

    internal static IReadOnlyDictionary<string, string> Fallbacks => ReviewedFallbacks;

    /// <summary>Resolve an ICAO/base type to its native SimBrief type, if any. Returns empty when unresolved.</summary>
    internal static string Resolve(string canonicalIcaoType, bool cargo = false)
    {
        // Null becomes empty before trimming. Uppercasing matters for the cargo switch below,
        // which compares case-sensitively, and it also fixes the case of the returned code.
        var canonical = (canonicalIcaoType ?? string.Empty).Trim().ToUpperInvariant();
        if (canonical.Length == 0) return string.Empty;
        // The cargo swap runs before any lookup. For example, Resolve(" b744 ", cargo: true)
        // normalizes to B744, becomes B74F, and returns B74F from the set. Types without a
        // freighter entry pass through unchanged.
        if (cargo)
        {
            canonical = canonical switch
            {
                "B77L" => "B77F",
                "B763" => "B76F",
                "B744" => "B74F",
                "B748" => "B48F",
                _ => canonical,
            };
        }

        // A direct hit wins over any fallback. For example, B773 is not in the set but maps to
        // B77W, which is, so B77W is returned. An unknown code, or a fallback whose target is
        // missing from the set, yields empty.
        if (Supported.Contains(canonical)) return canonical;
        return ReviewedFallbacks.TryGetValue(canonical, out var fallback) && Supported.Contains(fallback)
            ? fallback
            : string.Empty;
    }

    /// <summary>
    /// This only trims, with no cargo swap or fallback, so a code that Resolve would map still
    /// reports false here. Null or whitespace also gives false.
    /// </summary>
    internal static bool IsSupported(string? type) => !string.IsNullOrWhiteSpace(type)
        && Supported.Contains(type.Trim());
}

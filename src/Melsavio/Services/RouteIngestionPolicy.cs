/*
 * Decides whether observed or consumer flight routes may be ingested, using fixed static tables
 * keyed by airline designators and airport codes. Observed routes with IATA endpoints go through
 * IsEligibleObservedRoute. It normalizes its inputs and builds a direction-independent pair key.
 * It then applies, in order, one hard-coded airline/pair exclusion, the ContourAlias
 * published-pair check and a per-airline positioning flight-number floor; the first failing check
 * sets the reason and returns false. Consumer routes with ICAO endpoints are checked separately by
 * IsConsumerRouteQuarantined against directional airline|origin|destination keys.
 * CanonicalizeAirportIcao resolves airport identity from a small IATA override table, falling back
 * to ReviewedAirportCatalog.Current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melsavio.Data;

namespace Melsavio.Services;

/// <summary>
/// Holds no instance state. Every member reads only its arguments and the static tables below,
/// except CanonicalizeAirportIcao, which also calls ReviewedAirportCatalog.Current. No method here
/// adds to or removes from any table after type initialization.
/// </summary>
public static class RouteIngestionPolicy
{
    /// <summary>
    /// Floor shared by QXE, ENY, JIA, RPA and VTE in PositioningFlightNumberFloorForAirline; AAY,
    /// MXY, PDT and SKW use their own literal floors instead. With this value, ENY flight 8999
    /// counts as a schedule number and 9000 counts as positioning, because
    /// IsCareerScheduleFlightNumber treats numbers at or above the floor as non-schedule.
    /// </summary>
    public const int DefaultPositioningFlightNumberFloor = 9000;

    /// <summary>
    /// Override table consulted first by CanonicalizeAirportIcao. A hit here wins over any supplied
    /// ICAO and skips the catalog entirely. Two IATA keys can share one ICAO value, as the last two
    /// entries do, so the mapping is not reversible. Keys are compared ignoring case, and callers
    /// pass codes already trimmed and uppercased by NormalizeIata.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TrustedAirportIcaoByIata =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["PBI"] = "KPBI",
            ["BSL"] = "LFSB",
            ["MLH"] = "LFSB"
        };

    /// <summary>
    /// Airline designators tested by IsDatabaseExclusiveRouteAirline and exposed as
    /// DatabaseExclusiveRouteAirlineIcaos. Matching ignores case through the comparer. Because this
    /// is a set, a code listed twice is kept once without error. What callers do with membership is
    /// decided outside this class. Several codes here also have positioning floors, but the two
    /// lists are checked independently.
    /// </summary>
    private static readonly HashSet<string> DatabaseExclusiveRouteAirlines =
        new(
        [
            "KAP", "VTE", "MXY", "UCA", "GJS", "QXE", "PDT", "AAY", "EDV",
            "ENY", "JIA", "RPA", "SKW", "XUM", "AIH", "KAL", "AAR", "TWB",
            "APZ", "JNA", "JJA", "ABL", "ESR", "EOK", "ASV", "PTA", "ABR",
            "ACP", "ADY", "AEH", "AJB", "AKJ", "AKX", "AWK", "BDA", "BNE",
            "CLX", "DAC", "DAP", "DIG", "DWI", "EAI", "EFY", "FCM", "FDR",
            "GAP", "GBB", "GHN", "GTI", "ICV", "IHO", "IOS", "JES", "JNL",
            "JZA", "LCO", "LPE", "LRS", "MSM", "MSX", "NIA", "NMA", "NSE",
            "NVD", "PHA", "PNX", "PWF", "RLB", "RLX", "ROI", "ROJ", "SDA",
            "SEH", "SPQ", "SQP", "SRN", "TMN", "TNO", "TNZ", "TPA", "UGD",
            "VAG", "VFC"
        ], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Compared ordinally against the already-uppercased airline in IsEligibleObservedRoute, so it
    /// must stay uppercase to match anything. The pair set that follows stores keys in
    /// CanonicalRouteKey form, with the ordinally lower code first and "&gt;" between the codes.
    /// That makes each entry cover both flight directions: a flight from CLT to AOO builds
    /// "AOO&gt;CLT" and matches. An entry written with the higher code first would never match.
    /// </summary>
    const string ContourAlias = "VTE";
    public const string ContourRouteMapSource = "https://www.contourairlines.com/plan-and-book/items/route-map";

    // Route pairs listed on Contour's published route map (see ContourRouteMapSource).
    static readonly HashSet<string> ContourPublishedRoutePairs = new(
    [
        "ABQ>CNM", "AOO>CLT", "AOO>MYR", "BKW>CLT", "BKW>MYR", "BKW>PKB",
        "BNA>TBN", "BNA>TUP", "BNA>UIN", "BRL>ORD", "BWI>MCN", "CGI>DFW",
        "CGI>ORD", "CGI>PNS", "CLT>MSL", "CLT>OWB", "CLT>PKB", "CNM>DEN",
        "CNY>DEN", "CNY>PHX", "DEN>PGA", "DEN>RUI", "DEN>TSM", "DEN>VEL",
        "DFW>ELD", "DFW>IRK", "DFW>TBN", "DFW>TUP", "DOM>POS", "DOM>SJU",
        "DOM>STT", "FLL>MCN", "IAD>MCN", "IAD>PBG", "IRK>ORD", "LAS>MCE",
        "LAS>PGA", "LAX>MCE", "MBL>ORD", "MSL>PNS", "MWA>ORD", "MYR>PKB",
        "ORD>OWB", "ORD>UIN", "PGA>PHX", "PHX>SOW", "PHX>VEL", "POS>SJU",
        "POS>STT", "SJU>SXM", "STT>SXM"
    ], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys take the form AIRLINE|ORIGIN|DEST in ICAO codes, as built by ConsumerRouteKey, and are
    /// directional, unlike the pair keys above. A reverse sector is blocked only if it has its own
    /// entry, which is why many pairs appear twice. These use index initializers, so a duplicated
    /// key silently keeps the later reason instead of throwing. Reasons are free text, sometimes
    /// several tokens joined with "; ", and are returned unchanged to callers.
    /// </summary>
    private static readonly Dictionary<string, string> ConsumerRouteQuarantineReasons =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["AAL|KCLT|KMGM"] = "operating-carrier contamination: Piedmont-operated sector filed under American",
            ["AAL|KDFW|MMMY"] = "operating-carrier contamination: Envoy-operated sector filed under American",
            ["AAL|KDRO|KPHX"] = "operating-carrier contamination: SkyWest-operated sector filed under American",
            ["AAL|KMIA|KVPS"] = "operating-carrier contamination: Envoy-operated sector filed under American",
            ["AAL|KPIT|KORD"] = "operating-carrier contamination: Republic-operated sector filed under American",
            ["ASA|KBOI|KPDX"] = "operating-carrier contamination: regional-operated sector filed under Alaska",
            ["ASA|KSUN|KSEA"] = "operating-carrier contamination: Horizon-operated sector filed under Alaska",
            ["DAL|KATL|KSHV"] = "operating-carrier contamination: SkyWest-operated sector filed under Delta",
            ["DAL|KPIT|KCVG"] = "operating-carrier contamination: Republic-operated sector filed under Delta",
            ["UAL|KDEN|KMTJ"] = "operating-carrier contamination: SkyWest-operated sector filed under United",
            ["AEE|LGAV|LWSK"] = "operating-carrier contamination: Olympic-operated sector filed under Aegean",
            ["DAH|DAAV|DAAG"] = "operating-carrier contamination: Tassili-operated sector filed under Air Algerie",
            ["AIC|KSBD|VIDP"] = "ferry movement: not a consumer Air India schedule",
            ["SCX|KATL|KMSY"] = "charter or positioning movement: Sun Country 8201",
            ["SCX|KCAK|KMSP"] = "charter or positioning movement: Sun Country 9002",
            ["SCX|KSBN|KGPT"] = "charter or positioning movement: Sun Country 8138",
            ["SCX|KSFB|KGPT"] = "charter or positioning movement: Sun Country 8132",
            ["ENT|LEMD|SVMI"] = "unverified shared-code legacy route: no Enter Air operating evidence",
            ["ENT|SVMI|LEMD"] = "unverified shared-code legacy route: no Enter Air operating evidence",
            ["ENT|SPJC|SVMI"] = "unverified shared-code legacy route: no Enter Air operating evidence",
            ["ENT|KMUU|SBSV"] = "unverified shared-code legacy route: E4 alias has multiple operators",
            ["ENT|SBSV|KMUU"] = "unverified shared-code legacy route: E4 alias has multiple operators",
            ["PTA|RKSI|KLAX"] = "future service: Parata Los Angeles launch planned for 2027",
            ["PTA|KLAX|RKSI"] = "future service: Parata Los Angeles launch planned for 2027",
            ["PTA|RKSI|KLAS"] = "unverified service: no operating Parata Las Vegas schedule",
            ["PTA|KLAS|RKSI"] = "unverified service: no operating Parata Las Vegas schedule",
            ["ENT|SVMI|SPJC"] = "unverified shared-code legacy route: no Enter Air operating evidence",
            ["AFG|LTFM|LTAC"] = "operator_network_not_independently_confirmed",
            ["AIQ|RCKH|RJAA"] = "operator_network_not_independently_confirmed",
            ["AIQ|RCTP|RJCC"] = "operator_network_not_independently_confirmed",
            ["AIQ|RCTP|ROAH"] = "operator_network_not_independently_confirmed",
            ["AIQ|RJAA|RCKH"] = "operator_network_not_independently_confirmed",
            ["AIQ|RJCC|RCTP"] = "operator_network_not_independently_confirmed",
            ["AIQ|ROAH|RCTP"] = "operator_network_not_independently_confirmed",
            ["AIZ|LYBE|LBSF"] = "operator_network_not_independently_confirmed",
            ["BBG|LIME|LIRF"] = "operator_network_not_independently_confirmed",
            ["BDR|HECA|HSPN"] = "implausible_operated_schedule",
            ["BDR|HJJJ|HRYR"] = "operator_network_not_independently_confirmed",
            ["BDR|HJJJ|HUEN"] = "operator_network_not_independently_confirmed",
            ["BDR|HRYR|HJJJ"] = "operator_network_not_independently_confirmed",
            ["BDR|HUEN|HJJJ"] = "operator_network_not_independently_confirmed",
            ["BOV|SBGL|SBGR"] = "operator_network_not_independently_confirmed",
            ["BOV|SBGR|SBGL"] = "operator_network_not_independently_confirmed",
            ["CYP|LGIR|LLBG"] = "operator_network_not_independently_confirmed",
            ["CYP|LGRP|LLBG"] = "operator_network_not_independently_confirmed",
            ["CYP|LLBG|LGRP"] = "operator_network_not_independently_confirmed",
            ["DRK|FEFF|HUEN"] = "operator_network_not_independently_confirmed",
            ["DRK|HAAB|FEFF"] = "operator_network_not_independently_confirmed",
            ["DRK|HAAB|VIDP"] = "operator_network_not_independently_confirmed",
            ["DRK|HUEN|HAAB"] = "operator_network_not_independently_confirmed",
            ["DRK|VEGT|VHHH"] = "operator_network_not_independently_confirmed",
            ["DRK|VIDP|HAAB"] = "operator_network_not_independently_confirmed",
            ["DRU|CYUL|SKBO"] = "operator_network_not_independently_confirmed",
            ["DRU|CYYZ|MSLP"] = "operator_network_not_independently_confirmed",
            ["DRU|CYYZ|SKBO"] = "operator_network_not_independently_confirmed",
            ["DRU|KBOS|MSLP"] = "operator_network_not_independently_confirmed",
            ["DRU|KBOS|SKBO"] = "operator_network_not_independently_confirmed",
            ["DRU|KDFW|MSLP"] = "operator_network_not_independently_confirmed",
            ["DRU|KIAD|MGGT"] = "operator_network_not_independently_confirmed",
            ["DRU|KIAD|MROC"] = "operator_network_not_independently_confirmed",
            ["DRU|KIAD|MSLP"] = "operator_network_not_independently_confirmed",
            ["DRU|KIAD|SKBO"] = "operator_network_not_independently_confirmed",
            ["DRU|KIAH|MSLP"] = "operator_network_not_independently_confirmed",
            ["DRU|KJFK|MGGT"] = "operator_network_not_independently_confirmed",
            ["DRU|KJFK|MSLP"] = "operator_network_not_independently_confirmed",
            ["DRU|KJFK|SEGU"] = "operator_network_not_independently_confirmed",
            ["DRU|KJFK|SEQM"] = "operator_network_not_independently_confirmed",
            ["DRU|KJFK|SKBO"] = "operator_network_not_independently_confirmed",
            ["DRU|KJFK|SKRG"] = "operator_network_not_independently_confirmed",
            ["DRU|KLAX|MGGT"] = "operator_network_not_independently_confirmed",
            ["DRU|KLAX|MMMY"] = "operator_network_not_independently_confirmed",
            ["DRU|KLAX|MSLP"] = "operator_network_not_independently_confirmed",
            ["DRU|KMIA|MDSD"] = "operator_network_not_independently_confirmed",
            ["DRU|KMIA|MNMG"] = "operator_network_not_independently_confirmed",
            ["DRU|KMIA|MPTO"] = "operator_network_not_independently_confirmed",
            ["DRU|KMIA|MSLP"] = "operator_network_not_independently_confirmed",
            ["DRU|KMIA|SBEG"] = "operator_network_not_independently_confirmed",
            ["DRU|KMIA|SEGU"] = "operator_network_not_independently_confirmed",
            ["DRU|KMIA|SEQM"] = "operator_network_not_independently_confirmed",
            ["DRU|KMIA|SKBO"] = "operator_network_not_independently_confirmed",
            ["DRU|KMIA|SKBQ"] = "operator_network_not_independently_confirmed",
            ["DRU|KMIA|SKCG"] = "operator_network_not_independently_confirmed",
            ["DRU|KMIA|SKCL"] = "operator_network_not_independently_confirmed",
            ["DRU|KMIA|SKRG"] = "operator_network_not_independently_confirmed",
            ["DRU|MDSD|SEQM"] = "operator_network_not_independently_confirmed",
            ["DRU|MMSM|MROC"] = "operator_network_not_independently_confirmed",
            ["DRU|MROC|MGGT"] = "operator_network_not_independently_confirmed",
            ["DRU|MROC|MMMX"] = "operator_network_not_independently_confirmed",
            ["DRU|MROC|MSLP"] = "operator_network_not_independently_confirmed",
            ["DRU|MROC|SEQM"] = "operator_network_not_independently_confirmed",
            ["DRU|MROC|SKBO"] = "operator_network_not_independently_confirmed",
            ["DRU|MROC|SKCG"] = "operator_network_not_independently_confirmed",
            ["DRU|MROC|SKRG"] = "operator_network_not_independently_confirmed",
            ["DRU|MSLP|KBOS"] = "operator_network_not_independently_confirmed",
            ["DRU|MSLP|KDFW"] = "operator_network_not_independently_confirmed",
            ["DRU|MSLP|KIAD"] = "operator_network_not_independently_confirmed",
            ["DRU|MSLP|KIAH"] = "operator_network_not_independently_confirmed",
            ["DRU|MSLP|KJFK"] = "operator_network_not_independently_confirmed",
            ["DRU|MSLP|KLAX"] = "operator_network_not_independently_confirmed",
            ["DRU|MSLP|KMIA"] = "operator_network_not_independently_confirmed",
            ["DRU|MSLP|MGGT"] = "operator_network_not_independently_confirmed",
            ["DRU|MSLP|MHLM"] = "operator_network_not_independently_confirmed",
            ["DRU|MSLP|MMMX"] = "operator_network_not_independently_confirmed",
            ["DRU|MSLP|MNMG"] = "operator_network_not_independently_confirmed",
            ["DRU|MSLP|MPTO"] = "operator_network_not_independently_confirmed",
            ["DRU|MSLP|MROC"] = "operator_network_not_independently_confirmed",
            ["DRU|MSLP|SEGU"] = "operator_network_not_independently_confirmed",
            ["DRU|MSLP|SEQM"] = "operator_network_not_independently_confirmed",
            ["DRU|MSLP|SKBO"] = "operator_network_not_independently_confirmed",
            ["DRU|SEGU|SEQM"] = "operator_network_not_independently_confirmed",
            ["DRU|SGAS|SCEL"] = "operator_network_not_independently_confirmed",
            ["DRU|SGES|SBKP"] = "operator_network_not_independently_confirmed",
            ["DRU|SGES|SCEL"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|CYYZ"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|KBOS"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|KFLL"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|KIAD"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|KJFK"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|KMCO"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|KMIA"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|MDPC"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|MDSD"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|MGGT"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|MMMX"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|MMUN"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|MPTO"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|MROC"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|MSLP"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|SAEZ"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|SBEG"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|SBGL"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|SBGR"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|SCEL"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|SEQM"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|SGAS"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|SLLP"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|SPJC"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|SPZO"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|SUMU"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|TJSJ"] = "operator_network_not_independently_confirmed",
            ["DRU|SKBO|TNCC"] = "operator_network_not_independently_confirmed",
            ["DRU|SUMU|SAEZ"] = "operator_network_not_independently_confirmed",
            ["DRU|SUMU|SCEL"] = "operator_network_not_independently_confirmed",
            ["DTR|LFKF|LFMN"] = "operator_network_not_independently_confirmed",
            ["ENT|BIAR|LPPR"] = "operator_network_not_independently_confirmed",
            ["ENT|BIKF|BIAR"] = "operator_network_not_independently_confirmed",
            ["ENT|BIKF|LHBP"] = "operator_network_not_independently_confirmed",
            ["ENT|BIKF|LPFR"] = "operator_network_not_independently_confirmed",
            ["ENT|LHBP|BIKF"] = "operator_network_not_independently_confirmed",
            ["EVE|MDPC|LPPT"] = "operator_network_not_independently_confirmed",
            ["FHY|EDDV|HESN"] = "operator_network_not_independently_confirmed",
            ["FHY|EFOU|ESSA"] = "operator_network_not_independently_confirmed",
            ["FHY|EPKT|LBSF"] = "operator_network_not_independently_confirmed",
            ["FHY|HEGN|EDDH"] = "operator_network_not_independently_confirmed",
            ["FHY|HEGN|EDDL"] = "operator_network_not_independently_confirmed",
            ["FHY|LFPG|LWSK"] = "operator_network_not_independently_confirmed",
            ["FIA|HEGN|LJLJ"] = "operator_network_not_independently_confirmed",
            ["FIA|HEGN|LSZH"] = "operator_network_not_independently_confirmed",
            ["FIA|HESH|UDYZ"] = "operator_network_not_independently_confirmed",
            ["FIA|LFPG|UDYZ"] = "operator_network_not_independently_confirmed",
            ["FIA|OEJN|HLLB"] = "operator_network_not_independently_confirmed",
            ["FIA|OEJN|UZFF"] = "operator_network_not_independently_confirmed",
            ["FIA|OEJN|UZFN"] = "operator_network_not_independently_confirmed",
            ["FIA|USSS|UDYZ"] = "operator_network_not_independently_confirmed",
            ["FIA|UUWW|UDYZ"] = "operator_network_not_independently_confirmed",
            ["FIA|UWKD|UDYZ"] = "operator_network_not_independently_confirmed",
            ["FIA|UZFF|OEJN"] = "operator_network_not_independently_confirmed",
            ["FIA|UZFN|OEJN"] = "operator_network_not_independently_confirmed",
            ["FIA|VABB|VEBD"] = "operator_network_not_independently_confirmed",
            ["FIA|VABB|VOBL"] = "operator_network_not_independently_confirmed",
            ["FIA|VABB|VOCI"] = "operator_network_not_independently_confirmed",
            ["FIA|VAPO|VEBN"] = "operator_network_not_independently_confirmed",
            ["FIA|VAPO|VIDP"] = "operator_network_not_independently_confirmed",
            ["FIA|VEBD|VABB"] = "operator_network_not_independently_confirmed",
            ["FIA|VEBD|VOBL"] = "operator_network_not_independently_confirmed",
            ["FIA|VEBN|VAPO"] = "operator_network_not_independently_confirmed",
            ["FIA|VECC|VIDP"] = "operator_network_not_independently_confirmed",
            ["FIA|VECC|VOBL"] = "operator_network_not_independently_confirmed",
            ["FIA|VIDP|VAPO"] = "operator_network_not_independently_confirmed",
            ["FIA|VIDP|VECC"] = "operator_network_not_independently_confirmed",
            ["FIA|VIDP|VOBL"] = "operator_network_not_independently_confirmed",
            ["FIA|VOBL|VABB"] = "operator_network_not_independently_confirmed",
            ["FIA|VOBL|VEBD"] = "operator_network_not_independently_confirmed",
            ["FIA|VOBL|VECC"] = "operator_network_not_independently_confirmed",
            ["FIA|VOBL|VIDP"] = "operator_network_not_independently_confirmed",
            ["FIA|VOCI|VABB"] = "operator_network_not_independently_confirmed",
            ["FJW|FACT|FAOR"] = "operator_network_not_independently_confirmed",
            ["FJW|FAOR|FACT"] = "operator_network_not_independently_confirmed",
            ["FPO|EGJJ|LPMA"] = "operator_network_not_independently_confirmed",
            ["FPO|EKCH|EYKA"] = "operator_network_not_independently_confirmed; implausible_operated_schedule",
            ["FPO|ESOE|ESGG"] = "operator_network_not_independently_confirmed",
            ["FPO|EYKA|LKPR"] = "operator_network_not_independently_confirmed",
            ["FPO|LJLJ|EDDM"] = "operator_network_not_independently_confirmed",
            ["FPO|LPMA|EGJJ"] = "operator_network_not_independently_confirmed",
            ["IAE|RPVK|ZSOF"] = "operator_network_not_independently_confirmed",
            ["IAE|VVCR|ZSOF"] = "operator_network_not_independently_confirmed",
            ["IAE|ZSOF|RPVK"] = "operator_network_not_independently_confirmed",
            ["IAE|ZSOF|VVCR"] = "operator_network_not_independently_confirmed",
            ["IMX|EGBB|EIDW"] = "operator_network_not_independently_confirmed",
            ["IMX|EHBK|EGBB"] = "operator_network_not_independently_confirmed",
            ["IMX|EIDW|EHBK"] = "operator_network_not_independently_confirmed",
            ["IMX|MTCH|MBPV"] = "operator_network_not_independently_confirmed",
            ["IMX|NTMD|NTMU"] = "operator_network_not_independently_confirmed",
            ["JAV|LTFM|OAKB"] = "operator_network_not_independently_confirmed",
            ["JAV|OAKB|LTFM"] = "operator_network_not_independently_confirmed",
            ["JAV|OEJN|OAKB"] = "operator_network_not_independently_confirmed",
            ["KEM|DNEN|DNAA"] = "operator_network_not_independently_confirmed",
            ["KEM|DNEN|DNMM"] = "operator_network_not_independently_confirmed",
            ["KEM|FKKD|FKYS"] = "operator_network_not_independently_confirmed",
            ["KEM|FKYS|FKKD"] = "operator_network_not_independently_confirmed",
            ["KEM|FKYS|FKKL"] = "operator_network_not_independently_confirmed",
            ["KEM|FQBR|FQMA"] = "operator_network_not_independently_confirmed",
            ["KEM|FQIN|FQMA"] = "operator_network_not_independently_confirmed",
            ["KEM|FQIN|FQVL"] = "operator_network_not_independently_confirmed",
            ["KEM|FQMA|FQBR"] = "operator_network_not_independently_confirmed",
            ["KEM|FQMA|FQPB"] = "operator_network_not_independently_confirmed",
            ["KEM|FQMA|FQQL"] = "operator_network_not_independently_confirmed",
            ["KEM|FQMA|FQVL"] = "operator_network_not_independently_confirmed",
            ["KEM|FQNC|FQMA"] = "operator_network_not_independently_confirmed",
            ["KEM|FQPB|FQMA"] = "operator_network_not_independently_confirmed",
            ["KEM|FQPB|HTDA"] = "operator_network_not_independently_confirmed",
            ["KEM|FQQL|FQMA"] = "operator_network_not_independently_confirmed",
            ["KEM|FQVL|FQIN"] = "operator_network_not_independently_confirmed",
            ["KEM|FQVL|FQMA"] = "operator_network_not_independently_confirmed",
            ["KEM|HTDA|FQPB"] = "operator_network_not_independently_confirmed",
            ["KEM|TAPA|TNCM"] = "operator_network_not_independently_confirmed",
            ["KRP|EHAM|LIRF"] = "operator_network_not_independently_confirmed",
            ["KRP|LEMD|LFKJ"] = "operator_network_not_independently_confirmed",
            ["KRP|LIRF|EHAM"] = "operator_network_not_independently_confirmed",
            ["LAA|DTTA|HLLB"] = "implausible_operated_schedule",
            ["LAA|DTTA|HLMS"] = "implausible_operated_schedule",
            ["LAA|DTTX|HLLM"] = "implausible_operated_schedule",
            ["LBT|DAAG|LFLL"] = "operator_network_not_independently_confirmed",
            ["LBT|DAAG|LFML"] = "operator_network_not_independently_confirmed",
            ["LBT|DAAG|LFMT"] = "operator_network_not_independently_confirmed",
            ["LBT|DAAG|LFPG"] = "operator_network_not_independently_confirmed",
            ["LBT|DAAG|LFPO"] = "operator_network_not_independently_confirmed",
            ["LBT|DAAG|LTFM"] = "operator_network_not_independently_confirmed",
            ["LBT|DAOO|LFMT"] = "operator_network_not_independently_confirmed",
            ["LBT|LFPG|DAAG"] = "operator_network_not_independently_confirmed",
            ["LBT|LJLJ|LYBE"] = "operator_network_not_independently_confirmed",
            ["LBT|LRTR|LRCL"] = "operator_network_not_independently_confirmed",
            ["LCT|MMTC|MMCS"] = "implausible_operated_schedule",
            ["LIL|LGAV|LLBG"] = "operator_network_not_independently_confirmed",
            ["LIL|UGSB|LLBG"] = "operator_network_not_independently_confirmed",
            ["LMU|KYIP|KLRD"] = "operator_network_not_independently_confirmed",
            ["MAC|EGSS|EIDW"] = "operator_network_not_independently_confirmed",
            ["MAI|DTTA|OEMA"] = "operator_network_not_independently_confirmed",
            ["MAI|OEMA|DTTA"] = "operator_network_not_independently_confirmed",
            ["MSA|LIPO|LIEO"] = "implausible_operated_schedule",
            ["RON|PTRO|VVDN"] = "operator_network_not_independently_confirmed",
            ["RON|YBBN|YPDN"] = "operator_network_not_independently_confirmed",
            ["RON|YPDN|YBBN"] = "operator_network_not_independently_confirmed",
            ["RPB|MKJS|MPTO"] = "operator_network_not_independently_confirmed",
            ["RPB|MPPA|MUHA"] = "operator_network_not_independently_confirmed",
            ["RPB|MUHA|MKJS"] = "operator_network_not_independently_confirmed",
            ["RPB|MUHA|MPPA"] = "operator_network_not_independently_confirmed",
            ["SEY|OMAA|OTHH"] = "operator_network_not_independently_confirmed",
            ["SEY|OTHH|OMAA"] = "operator_network_not_independently_confirmed",
            ["SOL|NVSS|NVVV"] = "operator_network_not_independently_confirmed",
            ["SOL|NVVV|NVSS"] = "operator_network_not_independently_confirmed",
            ["STT|KBOI|KJAC"] = "operator_network_not_independently_confirmed",
            ["STT|KBOI|KOTH"] = "operator_network_not_independently_confirmed",
            ["STT|KBOI|KSUN"] = "operator_network_not_independently_confirmed",
            ["STT|KBUR|KHDN"] = "operator_network_not_independently_confirmed",
            ["STT|KGTF|KSFF"] = "operator_network_not_independently_confirmed",
            ["STT|KHDN|KBUR"] = "operator_network_not_independently_confirmed",
            ["STT|KHVR|KSFF"] = "operator_network_not_independently_confirmed",
            ["STT|KJAC|KBOI"] = "operator_network_not_independently_confirmed",
            ["STT|KOTH|KSUN"] = "operator_network_not_independently_confirmed",
            ["STT|KRNO|KBOI"] = "operator_network_not_independently_confirmed",
            ["STT|KSDL|KOTH"] = "operator_network_not_independently_confirmed",
            ["STT|KSFF|KBOI"] = "operator_network_not_independently_confirmed",
            ["STT|KSFF|KGTF"] = "operator_network_not_independently_confirmed",
            ["STT|KSUN|KOTH"] = "operator_network_not_independently_confirmed",
            ["STT|PHKO|PHNL"] = "operator_network_not_independently_confirmed",
            ["STT|PHMK|PHNL"] = "operator_network_not_independently_confirmed",
            ["STT|PHNL|PHMK"] = "operator_network_not_independently_confirmed",
            ["STT|PHNL|PHNY"] = "operator_network_not_independently_confirmed",
            ["STT|PHNL|PHOG"] = "operator_network_not_independently_confirmed",
            ["STT|PHNY|PHKO"] = "operator_network_not_independently_confirmed",
            ["STT|PHNY|PHNL"] = "operator_network_not_independently_confirmed",
            ["STT|VYDW|VYYY"] = "operator_network_not_independently_confirmed",
            ["STT|VYHL|VYMD"] = "operator_network_not_independently_confirmed",
            ["STT|VYKL|VYYY"] = "operator_network_not_independently_confirmed",
            ["STT|VYMD|VYHL"] = "operator_network_not_independently_confirmed",
            ["STT|VYMD|VYKL"] = "operator_network_not_independently_confirmed",
            ["STT|VYMD|VYMK"] = "operator_network_not_independently_confirmed",
            ["STT|VYMK|VYMD"] = "operator_network_not_independently_confirmed",
            ["STT|VYMM|VYYY"] = "operator_network_not_independently_confirmed",
            ["STT|VYTL|VYMD"] = "operator_network_not_independently_confirmed",
            ["STT|VYTL|VYYY"] = "operator_network_not_independently_confirmed",
            ["STT|VYYY|VYDW"] = "operator_network_not_independently_confirmed",
            ["STT|VYYY|VYKL"] = "operator_network_not_independently_confirmed",
            ["STT|VYYY|VYMK"] = "operator_network_not_independently_confirmed",
            ["STT|VYYY|VYMM"] = "operator_network_not_independently_confirmed",
            ["STT|VYYY|VYTL"] = "operator_network_not_independently_confirmed",
            ["SWM|HECA|OESK"] = "operator_network_not_independently_confirmed",
            ["SWM|OEHL|HECA"] = "operator_network_not_independently_confirmed",
            ["SWM|OERR|HECA"] = "operator_network_not_independently_confirmed",
            ["SWM|OESK|HECA"] = "operator_network_not_independently_confirmed",
            ["SWM|OMDB|VIAR"] = "operator_network_not_independently_confirmed",
            ["SWM|OMDB|VIDP"] = "operator_network_not_independently_confirmed",
            ["SWM|OMDB|VIJP"] = "operator_network_not_independently_confirmed",
            ["SWM|VAPO|VEBN"] = "operator_network_not_independently_confirmed",
            ["SWM|VAPO|VIDP"] = "operator_network_not_independently_confirmed",
            ["SWM|VEBD|VIDP"] = "operator_network_not_independently_confirmed",
            ["SWM|VEBN|VAPO"] = "operator_network_not_independently_confirmed",
            ["SWM|VECC|VIDP"] = "operator_network_not_independently_confirmed",
            ["SWM|VIAR|OMDB"] = "operator_network_not_independently_confirmed",
            ["SWM|VIDP|OMDB"] = "operator_network_not_independently_confirmed",
            ["SWM|VIDP|VAPO"] = "operator_network_not_independently_confirmed",
            ["SWM|VIDP|VEBD"] = "operator_network_not_independently_confirmed",
            ["SWM|VIDP|VECC"] = "operator_network_not_independently_confirmed",
            ["SWM|VIDP|VISR"] = "operator_network_not_independently_confirmed",
            ["SWM|VIJP|OMDB"] = "operator_network_not_independently_confirmed",
            ["SWM|VISR|VIDP"] = "operator_network_not_independently_confirmed",
            ["SWU|EBBR|LFTH"] = "operator_network_not_independently_confirmed",
            ["SWU|EDDB|LZPP"] = "operator_network_not_independently_confirmed",
            ["SWU|LFTH|EBBR"] = "operator_network_not_independently_confirmed",
            ["SWU|LHDC|EDDM"] = "operator_network_not_independently_confirmed",
            ["SWU|LZPP|EDDB"] = "operator_network_not_independently_confirmed",
            ["TDR|BIKF|LJLJ"] = "operator_network_not_independently_confirmed",
            ["TDR|LGAV|LLBG"] = "operator_network_not_independently_confirmed",
            ["TDR|LGIR|LGSR"] = "operator_network_not_independently_confirmed",
            ["TDR|LGKP|LJLJ"] = "operator_network_not_independently_confirmed",
            ["TDR|LGRP|LGKP"] = "operator_network_not_independently_confirmed",
            ["TDR|LGSR|LJLJ"] = "operator_network_not_independently_confirmed",
            ["TDR|LIRF|LICJ"] = "operator_network_not_independently_confirmed",
            ["TDR|LJLJ|BIKF"] = "operator_network_not_independently_confirmed",
            ["TDR|LJLJ|HEGN"] = "operator_network_not_independently_confirmed",
            ["TDR|LJLJ|LGIR"] = "operator_network_not_independently_confirmed",
            ["TDR|LJLJ|LGRP"] = "operator_network_not_independently_confirmed",
            ["TDR|LJLJ|LTAI"] = "operator_network_not_independently_confirmed",
            ["TDR|LTAI|LJLJ"] = "operator_network_not_independently_confirmed",
            ["TDR|LYTV|LLBG"] = "operator_network_not_independently_confirmed",
            ["TDR|UGSB|LLBG"] = "operator_network_not_independently_confirmed",
            ["TFL|GCFV|GCRR"] = "operator_network_not_independently_confirmed",
            ["TFL|GVBA|GVAC"] = "operator_network_not_independently_confirmed",
            ["TFL|GVSV|GVAC"] = "operator_network_not_independently_confirmed",
            ["TFL|HTZA|HKMO"] = "operator_network_not_independently_confirmed",
            ["TFL|LTAI|LGKP"] = "operator_network_not_independently_confirmed",
            ["TFL|MDPC|TNCC"] = "operator_network_not_independently_confirmed",
            ["TFL|MKJS|MMUN"] = "operator_network_not_independently_confirmed",
            ["TOK|RJBE|RJSN"] = "operator_network_not_independently_confirmed",
            ["TOK|RJCO|RJSN"] = "operator_network_not_independently_confirmed",
            ["TOK|RJGG|RJSN"] = "operator_network_not_independently_confirmed",
            ["TOK|RJSN|RJBE"] = "operator_network_not_independently_confirmed",
            ["TOK|RJSN|RJCO"] = "operator_network_not_independently_confirmed",
            ["TOK|RJSN|RJGG"] = "operator_network_not_independently_confirmed",
            ["TQN|HCMH|HCMM"] = "operator_network_not_independently_confirmed",
            ["TQN|HCMM|HCMH"] = "operator_network_not_independently_confirmed",
            ["TQN|HDAM|HAAB"] = "provider operator collision: Taquan floatplanes serve Southeast Alaska",
            ["TQN|HDAM|OYAA"] = "operator_network_not_independently_confirmed",
            ["TQN|HDAM|OYSN"] = "operator_network_not_independently_confirmed",
            ["TQN|HJJJ|HKJK"] = "operator_network_not_independently_confirmed; implausible_operated_schedule",
            ["TQN|HKJK|HJJJ"] = "operator_network_not_independently_confirmed",
            ["TQN|HKJK|HTDA"] = "operator_network_not_independently_confirmed",
            ["TQN|HKJK|HUEN"] = "operator_network_not_independently_confirmed",
            ["TQN|HTDA|HKJK"] = "operator_network_not_independently_confirmed",
            ["TQN|HUEN|HKJK"] = "operator_network_not_independently_confirmed",
            ["TQN|OLBA|OSDI"] = "operator_network_not_independently_confirmed",
            ["TQN|OSDI|OLBA"] = "operator_network_not_independently_confirmed; implausible_operated_schedule",
            ["TQN|OYAA|HDAM"] = "operator_network_not_independently_confirmed",
            ["TQN|OYSN|HDAM"] = "operator_network_not_independently_confirmed",
            ["TSC|SKCG|SKRG"] = "operator_network_not_independently_confirmed",
            ["TSC|SKRG|SKCG"] = "operator_network_not_independently_confirmed",
            ["TUI|BKPR|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|DAAG|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|DAOO|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|DTNH|EGBB"] = "operator_network_not_independently_confirmed",
            ["TUI|DTNH|EGCC"] = "operator_network_not_independently_confirmed",
            ["TUI|DTNH|EGKK"] = "operator_network_not_independently_confirmed",
            ["TUI|DTNH|EGNX"] = "operator_network_not_independently_confirmed",
            ["TUI|DTTJ|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|BKPR"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|DAAG"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|DAOO"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|DTTJ"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|GCLP"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|GCRR"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|GMAD"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|GMFO"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|GMME"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|GMMN"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|GMMW"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|GMMX"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|GMTA"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|GMTT"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|HEGN"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|HEMA"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|HESH"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|LATI"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|LEAL"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|LEAM"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|LEIB"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|LGIR"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|LGRP"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|LTAI"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|LTAU"] = "operator_network_not_independently_confirmed",
            ["TUI|EBBR|LTBY"] = "operator_network_not_independently_confirmed",
            ["TUI|EGBB|LCLK"] = "operator_network_not_independently_confirmed",
            ["TUI|EHAM|LGIR"] = "operator_network_not_independently_confirmed",
            ["TUI|EHAM|LTAI"] = "operator_network_not_independently_confirmed",
            ["TUI|EHRD|LTAI"] = "operator_network_not_independently_confirmed",
            ["TUI|ESSA|LCLK"] = "operator_network_not_independently_confirmed",
            ["TUI|ESSA|LGSA"] = "operator_network_not_independently_confirmed",
            ["TUI|GCFV|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|GCLP|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|GCTS|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|GMAD|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|GMAD|EGBB"] = "operator_network_not_independently_confirmed",
            ["TUI|GMAD|GMMX"] = "operator_network_not_independently_confirmed",
            ["TUI|GMME|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|GMMN|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|GMMW|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|GMMX|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|GMMX|EGBB"] = "operator_network_not_independently_confirmed",
            ["TUI|GMTN|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|GMTT|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|GVBA|GVAC"] = "operator_network_not_independently_confirmed",
            ["TUI|HEGN|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|HEGN|EGBB"] = "operator_network_not_independently_confirmed",
            ["TUI|HEGN|EGCC"] = "operator_network_not_independently_confirmed",
            ["TUI|HEGN|EGFF"] = "operator_network_not_independently_confirmed",
            ["TUI|HEGN|EGNX"] = "operator_network_not_independently_confirmed",
            ["TUI|HESH|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|HESH|EGBB"] = "operator_network_not_independently_confirmed",
            ["TUI|HESH|EGCC"] = "operator_network_not_independently_confirmed",
            ["TUI|HESH|EGKK"] = "operator_network_not_independently_confirmed",
            ["TUI|HESH|EGNT"] = "operator_network_not_independently_confirmed",
            ["TUI|LEAL|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|LEAM|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|LEIB|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|LEPA|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|LGIR|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|LGKO|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|LGKO|EGBB"] = "operator_network_not_independently_confirmed",
            ["TUI|LGRP|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|LGRP|EGBB"] = "operator_network_not_independently_confirmed",
            ["TUI|LGSA|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|LPMA|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|LTAI|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|LTAI|EHAM"] = "operator_network_not_independently_confirmed",
            ["TUI|LTAU|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|LTBJ|EBBR"] = "operator_network_not_independently_confirmed",
            ["TUI|LTBS|EGBB"] = "operator_network_not_independently_confirmed",
            ["TUI|LTBY|EBBR"] = "operator_network_not_independently_confirmed",
            ["TWI|EDDH|EDDB"] = "operator_network_not_independently_confirmed",
            ["TWI|KEYW|KFLL"] = "operator_network_not_independently_confirmed",
            ["TWI|KFLL|KEYW"] = "operator_network_not_independently_confirmed",
            ["TWI|KFLL|MYAM"] = "operator_network_not_independently_confirmed",
            ["TWI|KFLL|MYCC"] = "operator_network_not_independently_confirmed",
            ["TWI|LSZH|EDDP"] = "operator_network_not_independently_confirmed",
            ["TWI|LSZH|EDDV"] = "operator_network_not_independently_confirmed",
            ["TWI|MYAM|KFLL"] = "operator_network_not_independently_confirmed",
            ["TWI|MYCC|KFLL"] = "operator_network_not_independently_confirmed",
            ["VKG|ENVA|EKCH"] = "implausible_operated_schedule",
            ["VKG|GCLP|LEPA"] = "operator_network_not_independently_confirmed",
            ["VKG|GCLP|LGIR"] = "operator_network_not_independently_confirmed",
            ["VKG|GCLP|LGSA"] = "operator_network_not_independently_confirmed",
            ["VKG|GCTS|LEPA"] = "operator_network_not_independently_confirmed",
            ["VKG|GCTS|LGRP"] = "operator_network_not_independently_confirmed",
            ["VKG|GVAC|LEPA"] = "operator_network_not_independently_confirmed",
            ["VKG|GVAC|LGSA"] = "operator_network_not_independently_confirmed",
            ["VKG|LPFR|GCTS"] = "operator_network_not_independently_confirmed",
        };

    /// <summary>
    /// Counts reflect distinct entries after duplicate collapsing, since both collections drop or
    /// overwrite repeated keys.
    /// </summary>
    public static int ContourPublishedRoutePairCount => ContourPublishedRoutePairs.Count;
    public static int ConsumerRouteQuarantineCount => ConsumerRouteQuarantineReasons.Count;
    /// <summary>
    /// Returns the dictionary's live key collection rather than a snapshot; enumeration order is
    /// not guaranteed to follow the declaration order above.
    /// </summary>
    internal static IReadOnlyCollection<string> ConsumerRouteQuarantineKeys => ConsumerRouteQuarantineReasons.Keys;
    /// <summary>
    /// Exposes the same set instance typed as read-only, so Contains on it ignores case but, unlike
    /// IsDatabaseExclusiveRouteAirline, does not trim surrounding whitespace.
    /// </summary>
    public static IReadOnlySet<string> DatabaseExclusiveRouteAirlineIcaos => DatabaseExclusiveRouteAirlines;

    /// <summary>
    /// Null, empty or whitespace-only input returns false before any lookup. Otherwise the code is
    /// trimmed, and case is ignored by the set's comparer, so " skw " matches "SKW".
    /// </summary>
    public static bool IsDatabaseExclusiveRouteAirline(string? airlineIcao) =>
        !string.IsNullOrWhiteSpace(airlineIcao) &&
        DatabaseExclusiveRouteAirlines.Contains(airlineIcao.Trim());

    /// <summary>
    /// Exact, directional lookup of a consumer route by ICAO codes. For example, ("aal", " kclt",
    /// "KMGM") normalizes to "AAL|KCLT|KMGM", which is listed, so it returns true with that reason;
    /// the reverse KMGM to KCLT has no entry and returns false. A null or blank code becomes an
    /// empty segment, such as "AAL||KMGM", which matches no entry.
    /// </summary>
    public static bool IsConsumerRouteQuarantined(
        string airlineIcao,
        string originIcao,
        string destIcao,
        out string quarantineReason)
    {
        // Normalization happens inside ConsumerRouteKey, so callers may pass any case or padding.
        var key = ConsumerRouteKey(airlineIcao, originIcao, destIcao);
        if (ConsumerRouteQuarantineReasons.TryGetValue(key, out var reason))
        {
            quarantineReason = reason;
            return true;
        }

        // Set to empty rather than null on a miss so callers can use the out value without a null
        // check.
        quarantineReason = string.Empty;
        return false;
    }

    /// <summary>
    /// Returns the trusted ICAO for IATA codes with a known identity; otherwise the supplied
    /// ICAO is canonicalized through the reviewed airport catalog.
    /// </summary>
    public static string CanonicalizeAirportIcao(string? suppliedIcao, string? airportIata)
    {
        // A null or blank IATA code becomes the empty string, which is absent from the override
        // table, so such calls always fall through to the catalog with an empty IATA argument.
        var iata = NormalizeIata(airportIata);
        // An override ignores suppliedIcao completely: IATA "mlh" normalizes to "MLH" and returns
        // "LFSB" whatever ICAO the source sent.
        if (TrustedAirportIcaoByIata.TryGetValue(iata, out var trustedIcao))
            return trustedIcao;

        // Missing ICAO is passed on as the empty string, never null; present values are trimmed
        // and uppercased to match the forms used by the other keys in this class.
        var supplied = string.IsNullOrWhiteSpace(suppliedIcao) ? string.Empty : suppliedIcao.Trim().ToUpperInvariant();
        // For codes without an override, the result is whatever the catalog returns for this
        // ICAO/IATA pair; this method adds no further fallback of its own.
        return ReviewedAirportCatalog.Current.CanonicalSourceIcao(supplied, iata);
    }

    /// <summary>
    /// Extracts the numeric part of a flight identifier after the carrier prefix.
    /// Returns 0 when the identifier is empty, too short, or not purely numeric after the prefix.
    /// </summary>
    public static int ParseFlightNumber(string? flightIdentifier, int carrierPrefixLength)
    {
        // A negative prefix length would make the slice below throw, so it is rejected here along
        // with null or blank identifiers. A prefix length of zero parses the whole trimmed
        // identifier.
        if (string.IsNullOrWhiteSpace(flightIdentifier) || carrierPrefixLength < 0)
            return 0;

        // Only outer whitespace is removed; a space inside the identifier later fails the digit
        // test. An identifier no longer than the prefix, such as "SKW" with prefix length 3, has
        // no number part and yields 0.
        var trimmed = flightIdentifier.Trim();
        if (trimmed.Length <= carrierPrefixLength)
            return 0;
        // The carrier prefix is skipped by length alone, without checking its characters:
        // "SKW5123" with prefix length 3 leaves "5123".
        var digits = trimmed[carrierPrefixLength..];
        // Any non-digit after the prefix, such as in "SKW51A", makes the whole identifier yield 0
        // rather than a partial number.
        if (digits.Length == 0 || digits.Any(ch => !char.IsDigit(ch)))
            return 0;
        // Leading zeros are dropped, so "SKW0042" gives 42. Values too large for an int, and digit
        // characters int.TryParse does not accept, also give 0. Because "SKW0000" also parses to
        // 0, callers cannot tell a literal zero from an unparsable identifier.
        return int.TryParse(digits, out var flightNumber) ? flightNumber : 0;
    }

    /// <summary>
    /// Airlines whose positioning/charter movements use flight numbers at or above a
    /// per-airline floor. The floor is reviewed per network rather than applied as one
    /// blanket cutover.
    /// </summary>
    public static int? PositioningFlightNumberFloorForAirline(string? airlineIcao) =>
        airlineIcao?.Trim().ToUpperInvariant() switch
        {
            "AAY" => 4000,
            "MXY" => 6000,
            "PDT" => 8000,
            "QXE" => DefaultPositioningFlightNumberFloor,
            "ENY" => DefaultPositioningFlightNumberFloor,
            "JIA" => DefaultPositioningFlightNumberFloor,
            "RPA" => DefaultPositioningFlightNumberFloor,
            "SKW" => 8000,
            "VTE" => DefaultPositioningFlightNumberFloor,
            _ => null
        };

    /// <summary>
    /// Returns true when the number should count as a regular schedule flight. Zero or negative
    /// numbers, which ParseFlightNumber uses for unknown, always count. Airlines with no floor also
    /// always count; the floor lookup trims and uppercases the code and yields null for null or
    /// unlisted airlines. Otherwise only numbers strictly below the floor count. For example,
    /// ("AAY", 3999) is true, ("AAY", 4000) is false, ("SKW", 8000) is false, and ("UAL", 9999) is
    /// true because UAL has no floor.
    /// </summary>
    public static bool IsCareerScheduleFlightNumber(string? airlineIcao, int flightNumber) =>
        flightNumber <= 0 ||
        PositioningFlightNumberFloorForAirline(airlineIcao) is not { } floor ||
        flightNumber < floor;

    /// <summary>
    /// Apply airline-family evidence to a cached route. The KAP/BDL-PBI pair is a reported
    /// prefix-only movement and is quarantined.
    /// </summary>
    public static bool IsEligibleObservedRoute(
        string? airlineIcao,
        string? originIata,
        string? destIata,
        out string quarantineReason) =>
        IsEligibleObservedRoute(
            airlineIcao,
            originIata,
            destIata,
            lowestPositiveFlightNumber: null,
            out quarantineReason);

    /// <summary>
    /// Runs the checks in a fixed order and returns at the first failure, so a route that fails
    /// several checks reports only the earliest reason. The order is the single hard-coded
    /// airline/pair exclusion, then the ContourAlias map check, then the flight-number floor.
    /// Airlines matching none of these rules always pass. The shorter overload passes a null flight
    /// number, so for its callers the floor check never runs.
    /// </summary>
    public static bool IsEligibleObservedRoute(
        string? airlineIcao,
        string? originIata,
        string? destIata,
        int? lowestPositiveFlightNumber,
        out string quarantineReason)
    {
        // Initialized first so every true result carries an empty reason, never null.
        quarantineReason = string.Empty;
        // Uppercasing lets the ordinal comparisons below match input in any case. A null or blank
        // airline becomes empty, which triggers no airline-specific check and has no positioning
        // floor, so such routes are always accepted.
        var airline = string.IsNullOrWhiteSpace(airlineIcao) ? string.Empty : airlineIcao.Trim().ToUpperInvariant();
        var origin = NormalizeIata(originIata);
        var dest = NormalizeIata(destIata);
        // The key does not depend on direction: an origin of PBI and a destination of BDL both
        // give "BDL>PBI". A missing endpoint stays empty inside the key, for example ">PBI", and
        // matches no listed pair.
        var routeKey = CanonicalRouteKey(origin, dest);

        // Because routeKey is canonical, this exclusion applies to KAP flights in either direction
        // between BDL and PBI.
        if (string.Equals(airline, "KAP", StringComparison.Ordinal) &&
            string.Equals(routeKey, "BDL>PBI", StringComparison.Ordinal))
        {
            quarantineReason = "probable invalid movement: Cape Air supplied only a carrier prefix on BDL-PBI";
            return false;
        }

        // Contour routes must appear on its published route map; both
        // endpoints need an IATA code for that check.
        if (string.Equals(airline, ContourAlias, StringComparison.Ordinal))
        {
            // Only the length is checked, not the characters. An empty endpoint, or a four-letter
            // ICAO code passed where IATA is expected, fails here before the pair lookup can run.
            if (origin.Length != 3 || dest.Length != 3)
            {
                quarantineReason = "Contour route is missing an IATA endpoint needed for the published-network check";
                return false;
            }

            // Example: a VTE flight from MYR to AOO builds "AOO>MYR", which is listed, so it
            // continues to the floor check; a DEN to LAS flight builds "DEN>LAS", which is not
            // listed, and is rejected.
            if (!ContourPublishedRoutePairs.Contains(routeKey))
            {
                quarantineReason = "probable charter or positioning flight: not listed on Contour's published route map";
                return false;
            }
        }

        // When the lowest positive flight number on the route is already at or
        // above the airline's positioning floor, the whole route is treated as
        // charter or positioning.
        if (lowestPositiveFlightNumber is > 0 &&
            !IsCareerScheduleFlightNumber(airline, lowestPositiveFlightNumber.Value))
        {
            // Reached only when a positive lowest number is supplied and lies at or above the
            // airline's floor. For example, SKW with a lowest number of 8100 meets floor 8000 and
            // is rejected with "...begins at 8100". A VTE route that passed the map check can
            // still fail here against floor 9000. A null or zero number skips this check entirely.
            quarantineReason =
                $"probable positioning/charter movement: all numbered evidence begins at {lowestPositiveFlightNumber.Value}";
            return false;
        }

        // Passing means only that none of the rules above fired; it does not consult the consumer
        // quarantine table, which callers check separately.
        return true;
    }

    /// <summary>
    /// Only trims and uppercases; length and characters are not validated here, so validity checks
    /// such as the three-letter test live with the callers.
    /// </summary>
    private static string NormalizeIata(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();

    /// <summary>
    /// Same normalization as NormalizeIata. It is kept separate so ICAO and IATA handling can be
    /// told apart at each call site.
    /// </summary>
    private static string NormalizeIcao(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();

    /// <summary>
    /// Keeps origin and destination in the order given, unlike CanonicalRouteKey, which is why the
    /// consumer table needs separate entries for each direction.
    /// </summary>
    private static string ConsumerRouteKey(string airlineIcao, string originIcao, string destIcao) =>
        $"{NormalizeIcao(airlineIcao)}|{NormalizeIcao(originIcao)}|{NormalizeIcao(destIcao)}";

    private static string CanonicalRouteKey(string originIata, string destIata)
    {
        // Ordinal comparison keeps the ordering culture-independent; for uppercase ASCII codes it
        // is plain alphabetical order, so "PBI" and "BDL" give "BDL>PBI". Equal endpoints give
        // "X>X", and an empty endpoint sorts first, as in ">PBI".
        return string.CompareOrdinal(originIata, destIata) <= 0
            ? originIata + ">" + destIata
            : destIata + ">" + originIata;
    }
}

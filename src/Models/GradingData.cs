using System;
using System.Collections.Generic;
using System.Linq;

namespace Melsavio.Models
{
    /// <summary>
    /// Status values are compared as literal strings ("Pending", "Passed", "Failed", "N/A") in this
    /// file. Changing one string breaks PassedCount, GradedCount and ActualDisplay together.
    /// </summary>
    public class Metric
    {
        public string Name { get; set; } = string.Empty;
        public string SimVarName { get; set; } = string.Empty; // SimConnect variable name
        public double Threshold { get; set; }
        public string Unit { get; set; } = string.Empty;       // "°", "kts", "G", "ft"
        public bool IsMax { get; set; } = true; // true for Max, false for Min
        public string Status { get; set; } = "Pending"; // Pending, Passed, Failed

        public bool IsBoolCheck { get; set; } = false; // True for boolean checks like overspeed
        public bool ExpectedValue { get; set; } = false; // For boolean checks, what's the expected value (false = never)
        public FlightPhase Phase { get; set; } = FlightPhase.General; // Phase this metric was recorded in

        public double ActualValue { get; set; } = 0;

        public string DisplayThreshold { get; set; } = string.Empty;

        /// <summary>Actual measured value with its unit; empty when untested. Whole numbers ≥100 to suppress float noise.</summary>
        public string ActualDisplay
        {
            get
            {
                // "no data" / n-a / boolean metrics don't have a numeric actual.
                if (Status is "Pending" or "N/A" || IsBoolCheck)
                    return string.Empty;

                // Values of 100 or more drop the decimal, and smaller ones keep at most one
                // decimal place. For example 1234.6 gives "1235", -650.4 gives "-650", 12.34 gives
                // "12.3", and 3.0 gives "3" because "0.#" drops a trailing zero.
                string num = Math.Abs(ActualValue) >= 100
                    ? Math.Round(ActualValue).ToString("0")
                    : Math.Round(ActualValue, 1).ToString("0.#");

                if (string.IsNullOrEmpty(Unit))
                    return num;

                // The degree sign sits directly against the number ("24°"), while other units get
                // a space ("2.3 G").
                return Unit == "°" ? num + "°" : num + " " + Unit;
            }
        }

        /// <summary>What the row's right-hand text reads: the actual followed by its limit,
        /// just the bracketed threshold when there's no actual,
        /// and just the actual when there's no threshold to bracket.</summary>
        public string ResultDisplay
        {
            get
            {
                string actual = ActualDisplay;
                // With no actual but a threshold of "<20°", the result is "(<20°)". With both, it
                // is "18.5°  (limit <20°)", and the double space is part of the format.
                if (string.IsNullOrEmpty(actual))
                    return string.IsNullOrEmpty(DisplayThreshold) ? string.Empty : "(" + DisplayThreshold + ")";

                return string.IsNullOrEmpty(DisplayThreshold)
                    ? actual
                    : actual + "  (limit " + DisplayThreshold + ")";
            }
        }

        /// <summary>What the failed-in-phase banner names as the missed limit.
        /// Numeric metrics read as &quot;limit X&quot;; bool metrics read as &quot;expected X&quot; so the
        /// reader can tell what state was required. Empty for metrics with no threshold.</summary>
        public string FailDetail
        {
            get
            {
                // For a bool metric with threshold "Never" this gives "expected Never". For the G
                // metric it gives "limit <2.75 G".
                if (string.IsNullOrEmpty(DisplayThreshold)) return string.Empty;
                return IsBoolCheck ? "expected " + DisplayThreshold : "limit " + DisplayThreshold;
            }
        }
    }

    public class PhaseConfig
    {
        public FlightPhase Phase { get; set; }
        public double Weight { get; set; }
        public List<Metric> Metrics { get; set; } = new();

        /// <summary>
        /// Percentage score for this phase.
        /// </summary>
        public double Score { get; set; }

        /// <summary>
        /// "Pending" and "N/A" metrics count toward TotalCount but never toward PassedCount or
        /// GradedCount.
        /// </summary>
        public int PassedCount => Metrics.Count(m => m.Status == "Passed");
        public int GradedCount => Metrics.Count(m => m.Status is "Passed" or "Failed");
        public int TotalCount => Metrics.Count;

        // A phase with no graded metrics — nothing recorded, e.g. a flight missing its CSV data —
        // contributes nothing to the overall score; it is net-neutral, not a 0 that drags it down.
        public bool HasGradedMetrics => GradedCount > 0;

        // The score shown for this phase — "N/A" while nothing is graded, so a dead-zero phase
        // reads as "no data" instead of looking like a 0% performance.
        public string ScoreDisplay => HasGradedMetrics ? $"{Score:F0}%" : "N/A";

        /// <summary>Human-readable phase name for UI (FlightPhase.ToString() alone is silently wrong for TaxiOut/LandingTaxi).</summary>
        public string DisplayName => Phase switch
        {
            FlightPhase.TaxiOut => "Taxi-out",
            FlightPhase.LandingTaxi => "Landing & Taxi",
            _ => Phase.ToString()
        };

        /// <summary>Subtitle line under the score. Empty phases say so plainly; otherwise shows the
        /// passed/graded fraction and the phase's rubric weight.</summary>
        public string MetaLine
        {
            get
            {
                if (!HasGradedMetrics)
                    return "No telemetry   ·   excluded from score";
                // Example: "3/5 passed   ·   10% rubric weight". The weight is formatted with F0.
                return $"{PassedCount}/{GradedCount} passed   ·   {Weight:F0}% rubric weight";
            }
        }
    }

    public class RankConfig
    {
        public PilotRank Rank { get; set; }
        public double TotalScore { get; set; } // 0-100%
        public string AirlineAccess { get; set; } = string.Empty;
        public List<PhaseConfig> Phases { get; set; } = new();

        /// <summary>Sum of the weights of phases that actually have graded metrics — the
        /// denominator the overall score divides by. Empty phases drop out of it entirely.</summary>
        public double GradedWeight => Phases.Where(p => p.HasGradedMetrics).Sum(p => p.Weight);

        /// <summary>
        /// This reads each phase's Score as already set and computes nothing per phase. Example:
        /// General scores 80 at weight 20 and Descent scores 60 at weight 20, with every other
        /// phase ungraded. The total is (1600 + 1200) / 40 = 70. When no phase is graded, the
        /// divisor is 0 and the total is 0.
        /// </summary>
        public void CalculateTotalScore()
        {
            // Score is a weighted mean *over the graded phases only* — a phase with no graded
            // metrics (nothing recorded) is dropped from the average and its weight redistributed.
            // Dividing the full Σ(score·weight) by GradedWeight, rather than just summing the
            // contributions, is what renormalises the phases that could be graded; without it a
            // flight missing a phase is driven well below what the pilot earned.
            var graded = Phases.Where(p => p.HasGradedMetrics).ToList();
            // Because the divisor is the graded weight sum, phase weights act as relative shares
            // and need not total 100.
            double denom = GradedWeight;
            TotalScore = denom > 0
                ? graded.Sum(p => p.Score * p.Weight) / denom
                : 0;
        }
    }

    /// <summary>
    /// Rank configs are built as a chain: Base → Junior FO → FO → Senior FO → Captain → Chief. Each
    /// builder edits the previous rank's result, so a change low in the chain carries into every
    /// higher rank unless a later step overrides it.
    /// </summary>
    public static class GradingConfigs
    {
        private static RankConfig CreateBaseConfig()
        {
            // Every rank passes through the Junior builder's ApplyThresholds, so the General
            // pitch, bank and G values and the landing rate and landing G set here are always
            // overwritten. The Ascent, Cruise and Descent pitch limits are not touched there and
            // keep these base values for all ranks.
            return new RankConfig
            {
                Rank = PilotRank.JuniorFirstOfficer,
                AirlineAccess = "1-star airlines",
                Phases = new List<PhaseConfig>
                {
                    new PhaseConfig
                    {
                        // The rank builders address phases by list index (0 General, 2 Ascent, 3
                        // Cruise, 4 Descent, 5 LandingTaxi). Reordering this list silently changes
                        // which phase gets reweighted. The base weights are 20+10+10+5+20+35 =
                        // 100.
                        Phase = FlightPhase.General,
                        Weight = 20,
                        Metrics = new List<Metric>
                        {
                            new Metric { Name = "Max Pitch Angle", SimVarName = "PLANE_PITCH_DEGREES", Threshold = 25, Unit = "°", DisplayThreshold = "+/- 25°" },
                            new Metric { Name = "Max Bank Angle", SimVarName = "PLANE_BANK_DEGREES", Threshold = 40, Unit = "°", DisplayThreshold = "+/- 40°" },
                            new Metric { Name = "Max G Force", SimVarName = "G_FORCE", Threshold = 2.75, Unit = "G", DisplayThreshold = "<2.75 G" },
                            new Metric { Name = "Overspeed", SimVarName = "OVERSPEED_WARNING", IsBoolCheck = true, ExpectedValue = false, DisplayThreshold = "Never" },
                            new Metric { Name = "Stall", SimVarName = "STALL_WARNING", IsBoolCheck = true, ExpectedValue = false, DisplayThreshold = "Never" },
                            new Metric { Name = "Pause duration", SimVarName = "PAUSE_STATE", IsBoolCheck = true, ExpectedValue = false, DisplayThreshold = "Up to 5 min" },
                            new Metric { Name = "Slew / teleport (not used)", SimVarName = "SLEW_ACTIVE", IsBoolCheck = true, ExpectedValue = false, DisplayThreshold = "Not used" },
                            new Metric { Name = "IAS >260 below 10,000ft (<15 sec)", SimVarName = "BELOW_10K_OVERSPEED_DURATION", Threshold = 15, Unit = "sec", DisplayThreshold = "<15 sec continuously" }
                        }
                    },
                    new PhaseConfig
                    {
                        Phase = FlightPhase.TaxiOut,
                        Weight = 10,
                        Metrics = new List<Metric>
                        {
                            new Metric { Name = "Navigation lights (on)", SimVarName = "LIGHT_NAV_ON", IsBoolCheck = true, ExpectedValue = true, DisplayThreshold = "On" },
                            new Metric { Name = "Beacon lights (on)", SimVarName = "LIGHT_BEACON_ON", IsBoolCheck = true, ExpectedValue = true, DisplayThreshold = "On" },
                            new Metric { Name = "Taxi lights (used while taxiing)", SimVarName = "LIGHT_TAXI_ON", IsBoolCheck = true, ExpectedValue = true, DisplayThreshold = "Used while taxiing" },
                            new Metric { Name = "Transponder (on)", SimVarName = "TRANSPONDER_STATE", Threshold = 3, IsMax = false, DisplayThreshold = "On" },
                            new Metric { Name = "Flaps (set)", SimVarName = "FLAPS_HANDLE_INDEX", Threshold = 1, IsMax = false, DisplayThreshold = "Set" },
                            new Metric { Name = "Max taxi speed (≤35 kt)", SimVarName = "GROUND_VELOCITY", Threshold = 35, Unit = "kts", DisplayThreshold = "≤35 kt" }
                        }
                    },
                    new PhaseConfig
                    {
                        Phase = FlightPhase.Ascent,
                        Weight = 10,
                        Metrics = new List<Metric>
                        {
                            new Metric { Name = "Landing lights (on)", SimVarName = "LIGHT_LANDING_ON", IsBoolCheck = true, ExpectedValue = true, DisplayThreshold = "On" },
                            new Metric { Name = "Strobe lights (on)", SimVarName = "LIGHT_STROBE_ON", IsBoolCheck = true, ExpectedValue = true, DisplayThreshold = "On" },
                            new Metric { Name = "Max pitch angle (<25°)", SimVarName = "PLANE_PITCH_DEGREES", Threshold = 25, Unit = "°", DisplayThreshold = "<25°" },
                            new Metric { Name = "Gear (retracted)", SimVarName = "GEAR_HANDLE_POSITION", IsBoolCheck = true, ExpectedValue = false, DisplayThreshold = "Retracted" },
                            new Metric { Name = "Landing lights (off above 10,000 ft)", SimVarName = "LANDING_LIGHT_ALTITUDE_CHECK", IsBoolCheck = true, ExpectedValue = true, DisplayThreshold = "Off above 10,000 ft" }
                        }
                    },
                    new PhaseConfig
                    {
                        Phase = FlightPhase.Cruise,
                        Weight = 5,
                        Metrics = new List<Metric>
                        {
                            new Metric { Name = "Max pitch angle (<20°)", SimVarName = "PLANE_PITCH_DEGREES", Threshold = 20, Unit = "°", DisplayThreshold = "<20°" }
                        }
                    },
                    new PhaseConfig
                    {
                        Phase = FlightPhase.Descent,
                        Weight = 20,
                        Metrics = new List<Metric>
                        {
                            new Metric { Name = "Max pitch angle (initial) (<20°)", SimVarName = "PLANE_PITCH_DEGREES", Threshold = 20, Unit = "°", DisplayThreshold = "<20°" },
                            new Metric { Name = "Landing light (on below 10,000ft)", SimVarName = "LANDING_LIGHT_ALTITUDE_CHECK", IsBoolCheck = true, ExpectedValue = true, DisplayThreshold = "On below 10,000ft" },
                            new Metric { Name = "Max pitch angle (final) (<20°)", SimVarName = "PLANE_PITCH_DEGREES", Threshold = 20, Unit = "°", DisplayThreshold = "<20°" },
                            new Metric { Name = "Flaps (deployed)", SimVarName = "FLAPS_HANDLE_INDEX", Threshold = 1, IsMax = false, DisplayThreshold = "Deployed" },
                            new Metric { Name = "Landing gear (down)", SimVarName = "GEAR_HANDLE_POSITION", IsBoolCheck = true, ExpectedValue = true, DisplayThreshold = "Down" },
                            new Metric { Name = "Spoilers (armed)", SimVarName = "SPOILERS_ARMED", IsBoolCheck = true, ExpectedValue = true, DisplayThreshold = "Armed" },
                            new Metric { Name = "Max IAS (final) (<220 kts)", SimVarName = "AIRSPEED_INDICATED", Threshold = 220, Unit = "kts", DisplayThreshold = "<220 kts" }
                        }
                    },
                    new PhaseConfig
                    {
                        Phase = FlightPhase.LandingTaxi,
                        Weight = 35,
                        Metrics = new List<Metric>
                        {
                            new Metric { Name = "Landing rate (<600 fpm)", SimVarName = "VERTICAL_SPEED", Threshold = -600, IsMax = false, Unit = "fpm", DisplayThreshold = "<600 fpm" },
                            new Metric { Name = "Landing G-force (<1.75 G)", SimVarName = "G_FORCE", Threshold = 1.75, Unit = "G", DisplayThreshold = "<1.75 G" },
                            new Metric { Name = "Landing light (off)", SimVarName = "LIGHT_LANDING_ON", IsBoolCheck = true, ExpectedValue = false, DisplayThreshold = "Off" },
                            new Metric { Name = "Taxi light (off)", SimVarName = "LIGHT_TAXI_ON", IsBoolCheck = true, ExpectedValue = false, DisplayThreshold = "Off" },
                            new Metric { Name = "Flaps (up)", SimVarName = "FLAPS_HANDLE_INDEX", Threshold = 0, Unit = "", DisplayThreshold = "Up" },
                            new Metric { Name = "Spoilers (down)", SimVarName = "SPOILERS_HANDLE_POSITION", Threshold = 0, Unit = "", DisplayThreshold = "Down" },
                            new Metric { Name = "Max taxi speed (≤35 kt)", SimVarName = "GROUND_VELOCITY", Threshold = 35, Unit = "kts", DisplayThreshold = "≤35 kt" }
                        }
                    }
                }
            };
        }

        private static RankConfig CreateFirstOfficerConfig()
        {
            RankConfig config = CreateJuniorFirstOfficerConfig();
            config.Rank = PilotRank.FirstOfficer;
            config.AirlineAccess = "1-2 star airlines";

            // Adjust weights for First Officer (descent heavier)
            config.Phases[0].Weight = 15;  // General (was 20)
            // First Officer weights are 15+10+10+5+25+35 = 100.
            config.Phases[4].Weight = 25;  // Descent (was 20)

            // First Officer slightly more precise
            ApplyThresholds(config, pitch: 23, bank: 36, g: 2.55, landingRateFpm: 550, landingG: 1.68);

            return config;
        }

        private static RankConfig CreateJuniorFirstOfficerConfig()
        {
            RankConfig config = CreateBaseConfig();
            config.Rank = PilotRank.JuniorFirstOfficer;

            // Junior FO: 2.65 G general, 1.72 G landing
            ApplyThresholds(config, pitch: 24, bank: 38, g: 2.65, landingRateFpm: 575, landingG: 1.72);

            return config;
        }

        private static RankConfig CreateSeniorFirstOfficerConfig()
        {
            RankConfig config = CreateFirstOfficerConfig();
            config.Rank = PilotRank.SeniorFirstOfficer;

            // Adjust weights for Senior First Officer
            config.Phases[3].Weight = 10;  // Cruise (was 5)
            // Senior FO weights total 95. The total score divides by the graded weight sum, so
            // this still yields a 0–100 score.
            config.Phases[5].Weight = 25;  // Landing & Taxi (was 35)

            // Senior FO — 2.45/1.65
            ApplyThresholds(config, pitch: 22, bank: 35, g: 2.45, landingRateFpm: 500, landingG: 1.65);

            return config;
        }

        private static RankConfig CreateCaptainConfig()
        {
            RankConfig config = CreateSeniorFirstOfficerConfig();
            config.Rank = PilotRank.Captain;
            config.AirlineAccess = "1-5 star airlines";

            // Adjust weights for Captain (precision matters more)
            config.Phases[0].Weight = 10;  // General (was 15)
            // Captain weights are 10+10+15+10+25+25 = 95.
            config.Phases[2].Weight = 15;  // Ascent (was 10)
            config.Phases[5].Weight = 25;  // Landing & Taxi

            // Captain — rubric thresholds: 2.25 general, 1.55 landing
            ApplyThresholds(config, pitch: 20, bank: 33, g: 2.25, landingRateFpm: 400, landingG: 1.55);

            return config;
        }

        private static RankConfig CreateChiefConfig()
        {
            RankConfig config = CreateCaptainConfig();
            config.Rank = PilotRank.Chief;

            // Chief Pilot — rubric thresholds: 2.15 general, 1.50 landing
            ApplyThresholds(config, pitch: 19, bank: 32, g: 2.15, landingRateFpm: 350, landingG: 1.50);

            return config;
        }

        /// <summary>
        /// Metrics are matched by SimVarName only inside the General and LandingTaxi phases.
        /// G_FORCE appears in both, and the phase check is what keeps the general and landing
        /// limits apart. General metric names have no number in them and stay as they are. The
        /// landing names embed the limit, so they are rewritten along with it.
        /// </summary>
        private static void ApplyThresholds(
            RankConfig c,
            double pitch, double bank, double g,
            double landingRateFpm, double landingG)
        {
            foreach (var phaseCfg in c.Phases)
            {
                if (phaseCfg.Phase == FlightPhase.General)
                {
                    foreach (var m in phaseCfg.Metrics)
                    {
                        if (m.SimVarName == "PLANE_PITCH_DEGREES")
                        {
                            m.Threshold = pitch;
                            // The "0" and "0.00" formats only affect the displayed text. For
                            // example, a pitch of 22.5 would keep 22.5 as the threshold while
                            // showing a whole number.
                            m.DisplayThreshold = $"+/- {pitch:0}°";
                        }
                        else if (m.SimVarName == "PLANE_BANK_DEGREES")
                        {
                            m.Threshold = bank;
                            m.DisplayThreshold = $"+/- {bank:0}°";
                        }
                        else if (m.SimVarName == "G_FORCE")
                        {
                            m.Threshold = g;
                            m.DisplayThreshold = $"<{g:0.00} G";
                        }
                    }
                }
                else if (phaseCfg.Phase == FlightPhase.LandingTaxi)
                {
                    foreach (var m in phaseCfg.Metrics)
                    {
                        if (m.SimVarName == "VERTICAL_SPEED")
                        {
                            // The landing rate is stored negative whatever sign is passed, so 550
                            // becomes -550. The displayed "<550 fpm" uses the value as passed.
                            m.Threshold = -Math.Abs(landingRateFpm);
                            m.DisplayThreshold = $"<{landingRateFpm:0} fpm";
                            m.Name = $"Landing rate (<{landingRateFpm:0} fpm)";
                        }
                        else if (m.SimVarName == "G_FORCE")
                        {
                            m.Threshold = landingG;
                            m.DisplayThreshold = $"<{landingG:0.00} G";
                            m.Name = $"Landing G-force (<{landingG:0.00} G)";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// These configs are built once, when the type is first used. Each rank gets its own object
        /// graph, because every chain starts from a fresh CreateBaseConfig. The objects are mutable
        /// and shared, so writing Status, ActualValue or Score into them changes what every later
        /// reader of that rank sees.
        /// </summary>
        public static Dictionary<PilotRank, RankConfig> AllRanks = new Dictionary<PilotRank, RankConfig>
        {
            { PilotRank.JuniorFirstOfficer, CreateJuniorFirstOfficerConfig() },
            { PilotRank.FirstOfficer, CreateFirstOfficerConfig() },
            { PilotRank.SeniorFirstOfficer, CreateSeniorFirstOfficerConfig() },
            { PilotRank.Captain, CreateCaptainConfig() },
            { PilotRank.Chief, CreateChiefConfig() }
        };
    }
}

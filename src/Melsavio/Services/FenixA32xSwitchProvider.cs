/*
 * Defines a switch provider for Fenix A319/A320/A321 aircraft titles that lists twelve numeric
 * L:vars and turns a frame of their values into an AuthenticSwitchState. The L:var list passed to
 * the base constructor is in the same order as Frame's fields. Decode hands each frame to
 * DecodeFrame, which first validates every value and returns null if any one fails.
 */
using System.Runtime.InteropServices;

namespace Melsavio.Services;

/// <summary>
/// Fenix A32x -- L:vars. Strobe/Beacon/NavLogo/RWY-TURNOFF/LandingL/LandingR/Nose/Seatbelts;
/// Speedbrake/Gear (A_FC_SPEEDBRAKE, S_MIP_GEAR); TCAS XPDR (S_XPDR_OPERATION/ALTREPORTING).
/// NavLights ~ NavLogo; switches without an L:var stay unknown. Out-of-range frames decode to null.
/// </summary>
public sealed class FenixA32xSwitchProvider
    : CustomSimVarSwitchProvider<FenixA32xSwitchProvider.Frame>
{
    /// <summary>
    /// Sequential layout with Pack = 1 keeps the twelve doubles contiguous in declared order,
    /// mirroring the L:var list order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Frame
    {
        public double Strobe, Beacon, NavLogo, RunwayTurnoff,
            LandingLeft, LandingRight, Nose, Seatbelts, Speedbrake,
            Gear, TransponderOperation, TransponderAltReporting;
    }

    public FenixA32xSwitchProvider()
        : base(CustomSwitchDefinition.FenixA32x, CustomSwitchRequest.FenixA32x,
            [("L:S_OH_EXT_LT_STROBE", "number"), ("L:S_OH_EXT_LT_BEACON", "number"),
            ("L:S_OH_EXT_LT_NAV_LOGO", "number"), ("L:S_OH_EXT_LT_RWY_TURNOFF", "number"),
            ("L:S_OH_EXT_LT_LANDING_L", "number"), ("L:S_OH_EXT_LT_LANDING_R", "number"),
            ("L:S_OH_EXT_LT_NOSE", "number"), ("L:S_OH_SIGNS", "number"),
            ("L:A_FC_SPEEDBRAKE", "number"), ("L:S_MIP_GEAR", "number"),
            ("L:S_XPDR_OPERATION", "number"), ("L:S_XPDR_ALTREPORTING", "number")]) { }

    public override string FamilyId => "fenix-a32x";

    /// <summary>
    /// The title must name Fenix or FNX and also one of 319, 320, 321 or 32X, all case-insensitive;
    /// for example "FNX 320" matches, while "Fenix" alone does not.
    /// </summary>
    public override bool Matches(string title) =>
        !string.IsNullOrWhiteSpace(title) && (title.Contains("Fenix", StringComparison.OrdinalIgnoreCase)
            || title.Contains("FNX", StringComparison.OrdinalIgnoreCase))
        && (title.Contains("319", StringComparison.OrdinalIgnoreCase)
            || title.Contains("320", StringComparison.OrdinalIgnoreCase)
            || title.Contains("321", StringComparison.OrdinalIgnoreCase)
            || title.Contains("32X", StringComparison.OrdinalIgnoreCase));

    protected override AuthenticSwitchState? Decode(Frame f) => DecodeFrame(f);
    internal static AuthenticSwitchState? DecodeFrame(Frame f)
    {
        // Switches are checked with Whole or Bit, and the speedbrake only for being finite within
        // 0 to 3.1; a single failing value rejects the whole frame.
        if (!Whole(f.Strobe, 0, 2) || !Bit(f.Beacon) || !Whole(f.NavLogo, 0, 2) || !Bit(f.RunwayTurnoff)
            || !Whole(f.LandingLeft, 0, 2) || !Whole(f.LandingRight, 0, 2) || !Whole(f.Nose, 0, 2)
            || !Bit(f.Seatbelts) || !double.IsFinite(f.Speedbrake) || f.Speedbrake < 0 || f.Speedbrake > 3.1
            || !Bit(f.Gear) || !Whole(f.TransponderOperation, 0, 2) || !Whole(f.TransponderAltReporting, 0, 1))
        { return null; }
        // The three null slots are the switches with no L:var. The strobe counts as on at 1 or
        // above, but the landing lights only at 2 on either side. Taxi is on when either the nose
        // or the runway turnoff light is on. The speedbrake flag is true below 0.5, so 0.3 gives
        // true and 1.0 gives false. The transponder needs operation at 1 or above together with
        // altitude reporting above 0.5.
        return new AuthenticSwitchState(f.Beacon > .5, f.Seatbelts > .5, null, null, null,
            f.Nose > .5 || f.RunwayTurnoff > .5, f.NavLogo > .5, f.Strobe >= 1,
            f.LandingLeft >= 2 || f.LandingRight >= 2, f.Speedbrake < .5, f.Gear > .5,
            f.TransponderOperation >= 1 && f.TransponderAltReporting > .5);
    }
}

/*
 * Reads the A320neo's own L: variables plus several stock SimVars into an eleven-double frame and
 * decodes it into an AuthenticSwitchState. Every field is range-checked first, and one failing
 * field turns the whole frame into null. Titles containing A380 are rejected so the A380X provider
 * can claim them.
 */
using System.Runtime.InteropServices;
namespace Melsavio.Services;

/// <summary>
/// FlyByWire A320neo — reads the aircraft's own L: variables plus stock SimVars. A frame is used only if every field decodes; otherwise no state is reported.
/// </summary>
public sealed class FlyByWireSwitchProvider : CustomSimVarSwitchProvider<FlyByWireSwitchProvider.Frame>
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Frame
    {
        public double NoseLight;
        public double LandingLeft;
        public double LandingRight;
        public double Strobe;
        public double TransponderMode;
        public double AltReporting;
        public double SpoilersArmed;
        public double Seatbelts;
        public double Beacon;
        public double Nav;
        public double Gear;
    }

    /// <summary>
    /// Each name and unit pair fills the Frame field at the same position, so this list and the
    /// struct must stay in the same order.
    /// </summary>
    public FlyByWireSwitchProvider() : base(
        CustomSwitchDefinition.FlyByWire,
        CustomSwitchRequest.FlyByWire,
        [
            ("L:LIGHTING_LANDING_1", "number"),
            ("L:LIGHTING_LANDING_2", "number"),
            ("L:LIGHTING_LANDING_3", "number"),
            ("L:LIGHTING_STROBE_0", "number"),
            ("L:A32NX_TRANSPONDER_MODE", "number"),
            ("L:A32NX_SWITCH_ATC_ALT", "number"),
            ("L:A32NX_SPOILERS_ARMED", "number"),
            ("CABIN SEATBELTS ALERT SWITCH", "number"),
            ("LIGHT BEACON ON", "number"),
            ("LIGHT NAV ON", "number"),
            ("GEAR HANDLE POSITION", "number"),
        ]) { }

    public override string FamilyId => "flybywire";

    // Excludes any A380 title, which the A380X provider handles.
    public override bool Matches(string title) =>
        !string.IsNullOrWhiteSpace(title)
        && !title.Contains("A380", StringComparison.OrdinalIgnoreCase)
        && (title.Contains("FlyByWire", StringComparison.OrdinalIgnoreCase) || title.Contains("A32NX", StringComparison.OrdinalIgnoreCase));

    protected override AuthenticSwitchState? Decode(Frame f) => DecodeFrame(f);

    /// <summary>
    /// The L: light switches read lower values as on. Landing lights are on if either side is below
    /// .5, so LandingLeft 2 with LandingRight 0 gives on. Strobe and taxi (taxi comes from the nose
    /// switch) are on below 1.5, so a reading of 1 counts as on and 2 as off. The transponder needs
    /// mode 1 or above and altitude reporting above .5, so mode 2 with AltReporting 0 gives off.
    /// </summary>
    internal static AuthenticSwitchState? DecodeFrame(Frame f) =>
        !Whole(f.NoseLight, 0, 2) || !Whole(f.LandingLeft, 0, 2) || !Whole(f.LandingRight, 0, 2)
        || !Whole(f.Strobe, 0, 2) || !Whole(f.TransponderMode, 0, 2)
        || !Bit(f.AltReporting) || !Bit(f.SpoilersArmed) || !Bit(f.Seatbelts) || !Bit(f.Beacon) || !Bit(f.Nav) || !Bit(f.Gear)
            ? null
            : new AuthenticSwitchState(
                LandingLightsOn: f.LandingLeft < .5 || f.LandingRight < .5, SeatbeltSignOn: f.Seatbelts > .5,
                BeaconOn: f.Beacon > .5, NavLightOn: f.Nav > .5, StrobeLightOn: f.Strobe < 1.5,
                TaxiLightOn: f.NoseLight < 1.5, TransponderOn: f.TransponderMode >= 1 && f.AltReporting > .5,
                SpoilersArmed: f.SpoilersArmed > .5, GearDown: f.Gear > .5);
}

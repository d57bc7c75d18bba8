/*
 * Two providers decode iniBuilds A340 and A350 switch states from a fixed list of simulator
 * variables. Each passes its variable names and units to the base constructor and declares a
 * packed Frame struct with one double per variable, in the same order. Matches selects the
 * provider from the aircraft title. Decode forwards to a static DecodeFrame, which rejects the
 * whole frame as null when any value fails its range check, and otherwise converts the values to
 * on/off flags.
 */
using System;
using System.Runtime.InteropServices;

namespace Melsavio.Services;

public sealed class IniBuildsA340SwitchProvider : CustomSimVarSwitchProvider<IniBuildsA340SwitchProvider.Frame>
{
    public IniBuildsA340SwitchProvider()
        : base(
            CustomSwitchDefinition.IniA340,
            CustomSwitchRequest.IniA340,
        new[]
        {
            ("L:INI_STROBE_LIGHT_SWITCH", "number"), ("L:INI_BEACIN_LIGHT_SWITCH", "number"),
            ("L:INI_LIGHTS_NAV", "number"), ("L:INI_SEATBELTS_SWITCH", "number"),
            ("L:INI_tcas_mode_pedestal", "number"), ("SPOILERS ARMED", "number"),
            ("GEAR HANDLE POSITION", "number")
        })
    { }

    public override string FamilyId => "inibuilds-a340";
    /// <summary>
    /// The title needs "ini" and "A34" anywhere, ignoring case. For example, "iniBuilds A340-300"
    /// matches, while a blank or null title never does.
    /// </summary>
    public override bool Matches(string title) => !string.IsNullOrWhiteSpace(title) &&
        title.Contains("ini", StringComparison.OrdinalIgnoreCase) &&
        (title.Contains("A340", StringComparison.OrdinalIgnoreCase) ||
         title.Contains("A34", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Pack = 1 with sequential layout keeps the seven doubles contiguous, following the variable
    /// list order from the constructor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Frame
    {
        public double Strobe;
        public double Beacon;
        public double Nav;
        public double Seatbelts;
        public double TcasPedestal;
        public double SpoilersArmed;
        public double Gear;
    }
    protected override AuthenticSwitchState? Decode(Frame f) => DecodeFrame(f);

    internal static AuthenticSwitchState? DecodeFrame(Frame f)
    {
        // A single out-of-range value, such as a TCAS pedestal value of 4, discards every flag in
        // the frame.
        if (!Whole(f.Strobe, 0, 2) || !Bit(f.Beacon) || !Whole(f.Nav, 0, 2) || !Whole(f.Seatbelts, 0, 2) || !Whole(f.TcasPedestal, 0, 3) || !Bit(f.SpoilersArmed) || !Bit(f.Gear)) return null;
        // Thresholds differ per switch. Seatbelts at 1 still counts as off because it must reach
        // 2, strobe at 1 counts as on, and a TCAS pedestal value of 2 or 3 turns the transponder
        // on.
        return new(f.Beacon > .5, f.Seatbelts >= 2, StrobeLightOn: f.Strobe >= 1, NavLightOn: f.Nav > .5, TransponderOn: f.TcasPedestal >= 2, SpoilersArmed: f.SpoilersArmed > .5, GearDown: f.Gear > .5);
    }
}

public sealed class IniBuildsA350SwitchProvider : CustomSimVarSwitchProvider<IniBuildsA350SwitchProvider.Frame>
{
    public IniBuildsA350SwitchProvider()
        : base(
            CustomSwitchDefinition.IniA350,
            CustomSwitchRequest.IniA350,
        new[]
        {
            ("L:INI_LIGHTS_STROBE", "number"), ("L:INI_LIGHTS_BEACON", "number"),
            ("L:INI_LIGHTS_NAV", "number"), ("L:INI_LIGHTS_LANDING", "number"), ("L:INI_LIGHTS_NOSE", "number"),
            ("L:INI_SEATBELTS_SWITCH", "number"), ("L:INI_tcas_mode_pedestal", "number"),
            ("SPOILERS ARMED", "number"), ("GEAR HANDLE POSITION", "number")
        })
    { }

    public override string FamilyId => "inibuilds-a350";
    public override bool Matches(string title)
    {
        // A blank title is rejected before Trim, so Trim never runs on null.
        if (string.IsNullOrWhiteSpace(title)) return false;
        var t = title.Trim();
        // Besides "ini" plus "A35", the trimmed title "A350-900 ULR" matches exactly without any
        // "ini".
        return (t.Contains("ini", StringComparison.OrdinalIgnoreCase) && (
                t.Contains("A350", StringComparison.OrdinalIgnoreCase) ||
                t.Contains("A35", StringComparison.OrdinalIgnoreCase)))
               || t.Equals("A350-900 ULR", StringComparison.OrdinalIgnoreCase);
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Frame
    {
        public double Strobe;
        public double Beacon;
        public double Nav;
        public double Landing;
        public double Nose;
        public double Seatbelts;
        public double TcasPedestal;
        public double SpoilersArmed;
        public double Gear;
    }
    protected override AuthenticSwitchState? Decode(Frame f) => DecodeFrame(f);

    internal static AuthenticSwitchState? DecodeFrame(Frame f)
    {
        // The nose light is checked like the strobe, but its value is reported as the taxi light.
        if (!Whole(f.Strobe, 0, 2) || !Bit(f.Beacon) || !Whole(f.Nav, 0, 2) || !Bit(f.Landing) || !Whole(f.Nose, 0, 2) || !Whole(f.Seatbelts, 0, 2) || !Whole(f.TcasPedestal, 0, 3) || !Bit(f.SpoilersArmed) || !Bit(f.Gear)) return null;
        return new(f.Beacon > .5, f.Seatbelts >= 2, StrobeLightOn: f.Strobe >= 1, TaxiLightOn: f.Nose > .5, NavLightOn: f.Nav > .5, LandingLightsOn: f.Landing > .5, SpoilersArmed: f.SpoilersArmed > .5, GearDown: f.Gear > .5, TransponderOn: f.TcasPedestal >= 2);
    }
}

/*
 * Reads the A380X transponder state and both landing lights as three doubles, and decodes each
 * frame into an AuthenticSwitchState. A frame becomes null when any value fails its range check.
 * The provider reports family "flybywire" and returns true for stock fallback on the fields it
 * does not supply.
 */
using System.Runtime.InteropServices;
namespace Melsavio.Services;

/// <summary>
/// FlyByWire A380X — reads the transponder state and both landing lights; other fields fall back to the stock readings.
/// </summary>
public sealed class FlyByWireA380SwitchProvider : CustomSimVarSwitchProvider<FlyByWireA380SwitchProvider.Frame>
{
    /// <summary>
    /// The doubles are laid out in declaration order with no padding, so they follow the order of
    /// the names passed to the base constructor; reorder both together.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Frame
    {
        public double TransponderState;   // 0..5
        public double LandingLight1;
        public double LandingLight2;
    }

    public FlyByWireA380SwitchProvider() : base(
        CustomSwitchDefinition.FlyByWireA380,
        CustomSwitchRequest.FlyByWireA380,
        ["TRANSPONDER STATE:1", "LIGHT LANDING:1", "LIGHT LANDING:2"]) { }

    public override string FamilyId => "flybywire";
    public override bool UseStockForUnavailableFields => true;

    // Matches "A380X", or "FlyByWire" together with "A380".
    public override bool Matches(string title) =>
        !string.IsNullOrWhiteSpace(title) && (title.Contains("A380X", StringComparison.OrdinalIgnoreCase)
            || (title.Contains("FlyByWire", StringComparison.OrdinalIgnoreCase) && title.Contains("A380", StringComparison.OrdinalIgnoreCase)));

    protected override AuthenticSwitchState? Decode(Frame f) => DecodeFrame(f);

    /// <summary>
    /// The transponder counts as on from state 3 upward, so 2 is off and 4 is on; landing lights
    /// are on when either one reads above .5.
    /// </summary>
    internal static AuthenticSwitchState? DecodeFrame(Frame f) =>
        !Whole(f.TransponderState, 0, 5)
        || !Bit(f.LandingLight1) || !Bit(f.LandingLight2)
            ? null
            : new AuthenticSwitchState(
                LandingLightsOn: f.LandingLight1 > .5 || f.LandingLight2 > .5,
                TransponderOn: f.TransponderState >= 3);
}

// Stand-in for Material.Icons' MaterialIconKind enum (package Material.Icons): only the kinds the
// app's XAML names (Melsavio/Controls/RankInfoTip.axaml).
namespace Material.Icons;

public enum MaterialIconKind
{
    /// <summary>
    /// Its underlying value is 0 here, unlike in the package enum.
    /// </summary>
    HelpCircleOutline,
}

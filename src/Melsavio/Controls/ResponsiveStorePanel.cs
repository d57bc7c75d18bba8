namespace Melsavio.Controls;

// Items panel of the store product tiles: the grading phase panel's equal columns, narrower.
public class ResponsiveStorePanel : ResponsivePhasePanel
{
    static ResponsiveStorePanel()
    {
        MinColumnWidthProperty.OverrideDefaultValue<ResponsiveStorePanel>(240);
    }
}

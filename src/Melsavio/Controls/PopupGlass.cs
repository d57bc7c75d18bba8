using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Melsavio.Controls;

// Popups (menus, flyouts, tooltips) ask the platform for a blurred, translucent
// surface; platforms without it fall back to the popup's own background.
public static class PopupGlass
{
    private static bool _initialized;

    public static void Initialize()
    {
        if (_initialized) return;
        _initialized = true;
        TemplatedControl.TemplateAppliedEvent.AddClassHandler<PopupRoot>((root, _) =>
            root.TransparencyLevelHint = new[]
            {
                WindowTransparencyLevel.AcrylicBlur,
                WindowTransparencyLevel.Blur,
                WindowTransparencyLevel.None
            });
    }
}

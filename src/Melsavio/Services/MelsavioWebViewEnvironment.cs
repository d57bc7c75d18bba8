using Avalonia.Controls;

namespace Melsavio.Services;

// Browser environment shared by the app's embedded web views (map, tutorial).
public static class MelsavioWebViewEnvironment
{
    public static void Configure(object? sender, WebViewEnvironmentRequestedEventArgs e)
    {
        e.EnableDevTools = false;
    }
}

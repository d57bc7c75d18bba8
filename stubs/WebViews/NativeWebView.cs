// Stand-in for Avalonia.Controls.NativeWebView and its event-argument types (Avalonia 12's
// native web view; Avalonia 11.3 has none). This stand-in renders only its Background and no
// HTML: Navigate and InvokeScript do nothing, and none of the events is ever raised.
using Avalonia.Media;

namespace Avalonia.Controls;

public class WebMessageReceivedEventArgs : EventArgs
{
    public WebMessageReceivedEventArgs(string? body) => Body = body;

    /// <summary>The message text the page posted.</summary>
    public string? Body { get; }
}

public class WebViewNavigationStartingEventArgs : EventArgs
{
    public WebViewNavigationStartingEventArgs(Uri? request) => Request = request;

    public Uri? Request { get; }

    public bool Cancel { get; set; }
}

public class WebViewNavigationCompletedEventArgs : EventArgs
{
    public WebViewNavigationCompletedEventArgs(Uri? request) => Request = request;

    public Uri? Request { get; }
}

public class WebViewNewWindowRequestedEventArgs : EventArgs
{
    public WebViewNewWindowRequestedEventArgs(Uri? request) => Request = request;

    public Uri? Request { get; }

    public bool Handled { get; set; }
}

/// <summary>Raised before the browser environment is created, so a handler can configure it.</summary>
public class WebViewEnvironmentRequestedEventArgs : EventArgs
{
    public bool EnableDevTools { get; set; }
}

public class NativeWebView : Control
{
    public static readonly StyledProperty<IBrush?> BackgroundProperty =
        Border.BackgroundProperty.AddOwner<NativeWebView>();

    static NativeWebView()
    {
        AffectsRender<NativeWebView>(BackgroundProperty);
    }

#pragma warning disable CS0067 // nothing is ever loaded, so none of these happens
    public event EventHandler<WebViewEnvironmentRequestedEventArgs>? EnvironmentRequested;
    public event EventHandler<WebViewNavigationStartingEventArgs>? NavigationStarted;
    public event EventHandler<WebViewNavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<WebViewNewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<WebMessageReceivedEventArgs>? WebMessageReceived;
#pragma warning restore CS0067

    public IBrush? Background
    {
        get => GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }

    /// <summary>Does nothing: this control loads no pages.</summary>
    public void Navigate(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
    }

    /// <summary>Completes at once with null: there is no page to run the script in.</summary>
    public Task<string?> InvokeScript(string script) => Task.FromResult<string?>(null);

    public override void Render(DrawingContext context)
    {
        if (Background is { } background)
        {
            context.FillRectangle(background, new Rect(Bounds.Size));
        }
    }
}

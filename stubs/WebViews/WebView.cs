// Stand-in for WebViewControl.WebView from the CefGlue-based WebViewControl-Avalonia package
// (a Chromium browser control). This stand-in renders no HTML and never navigates: Address is
// only stored, scripts are not run, and BeforeNavigate/Navigated are never raised.
using Avalonia.Controls;

namespace WebViewControl;

/// <summary>The navigation a BeforeNavigate handler may cancel (read by the app via reflection).</summary>
public class Request
{
    public Request(string url) => Url = url;

    public string Url { get; }

    public bool Cancel { get; set; }
}

public delegate void BeforeNavigateEventHandler(Request request);

public delegate void NavigatedEventHandler(string url, string frameName);

public class WebView : Control, IDisposable
{
#pragma warning disable CS0067 // nothing is ever loaded, so no navigation happens
    public event BeforeNavigateEventHandler? BeforeNavigate;
    public event NavigatedEventHandler? Navigated;
#pragma warning restore CS0067

    /// <summary>The page address last asked for (nothing is loaded).</summary>
    public string Address { get; set; } = string.Empty;

    /// <summary>Does nothing: there is no page to run the script in.</summary>
    public void ExecuteScript(string script)
    {
    }

    /// <summary>Completes at once with default(T): there is no page to run the function in.</summary>
    public Task<T> EvaluateScriptFunction<T>(string functionName, params object[] args) =>
        Task.FromResult(default(T)!);

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}

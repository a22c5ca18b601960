// Stand-in du contrôle WebView2 (un navigateur ne peut pas tourner ici) :
// arguments d'événements et énumérations, valeurs du vrai contrôle.
using System;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request)
    {
        Request = request;
    }

    public CoreWebView2WebResourceRequest Request { get; }
    public CoreWebView2WebResourceResponse? Response { get; set; }
    internal CoreWebView2Deferral? Deferral { get; private set; }

    public CoreWebView2Deferral GetDeferral() => Deferral ??= new CoreWebView2Deferral();
}

/// <summary>
/// Unlike WebView2, which also offers TryGetWebMessageAsString, this stub carries only the source
/// and the JSON text.
/// </summary>
public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
    {
        Source = source;
        WebMessageAsJson = webMessageAsJson;
    }

    public string Source { get; }
    public string WebMessageAsJson { get; }
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri, bool isUserInitiated)
    {
        Uri = uri;
        IsUserInitiated = isUserInitiated;
    }

    public string Uri { get; }
    public bool IsUserInitiated { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
    {
        IsSuccess = isSuccess;
        WebErrorStatus = webErrorStatus;
    }

    public bool IsSuccess { get; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri, bool isUserInitiated)
    {
        Uri = uri;
        IsUserInitiated = isUserInitiated;
    }

    public string Uri { get; }
    public bool IsUserInitiated { get; }
    public bool Handled { get; set; }
}

public class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind, CoreWebView2ProcessFailedReason reason)
    {
        ProcessFailedKind = kind;
        Reason = reason;
    }

    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    public CoreWebView2ProcessFailedReason Reason { get; }
}

/// <summary>
/// These enums keep only some of WebView2's members, at the same numbers; the other values the real
/// control reports have no name here.
/// </summary>
public enum CoreWebView2WebResourceContext
{
    All = 0,
    Document = 1,
    Fetch = 8,
}

public enum CoreWebView2WebErrorStatus
{
    Unknown = 0,
    HostNameNotResolved = 13,
    OperationCanceled = 14,
}

public enum CoreWebView2ProcessFailedKind
{
    BrowserProcessExited = 0,
    RenderProcessExited = 1,
    RenderProcessUnresponsive = 2,
}

public enum CoreWebView2ProcessFailedReason
{
    Unexpected = 0,
    Unresponsive = 1,
    Terminated = 2,
    Crashed = 3,
}

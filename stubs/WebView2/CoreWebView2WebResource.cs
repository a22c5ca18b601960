// Stand-in du contrôle WebView2 (un navigateur ne peut pas tourner ici) :
// requêtes et réponses de ressources échangées avec l'hôte.
using System;
using System.IO;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// Only the address and method are kept in this stub, while the real WebView2 request also exposes
/// the body as Content and the request headers as Headers.
/// </summary>
public class CoreWebView2WebResourceRequest
{
    internal CoreWebView2WebResourceRequest(string uri, string method)
    {
        Uri = uri;
        Method = method;
    }

    public string Uri { get; set; }
    public string Method { get; set; }
}

public class CoreWebView2WebResourceResponse
{
    internal CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
    {
        Content = content;
        StatusCode = statusCode;
        ReasonPhrase = reasonPhrase;
        Headers = new CoreWebView2HttpResponseHeaders(headers);
    }

    public Stream? Content { get; set; }
    public int StatusCode { get; set; }
    public string ReasonPhrase { get; set; }
    public CoreWebView2HttpResponseHeaders Headers { get; }
}

// En-têtes au format de CreateWebResourceResponse : « Nom: valeur » par ligne.
public class CoreWebView2HttpResponseHeaders
{
    private readonly string[] _lines;

    internal CoreWebView2HttpResponseHeaders(string? headers)
    {
        _lines = (headers ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
    }

    // Null si l'en-tête est absent.
    public string? GetHeader(string name)
    {
        foreach (var line in _lines)
        {
            var colon = line.IndexOf(':');
            if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), name, StringComparison.OrdinalIgnoreCase))
                return line.Substring(colon + 1).Trim();
        }
        return null;
    }
}

// Une requête différée reste en attente jusqu'à Complete().
public class CoreWebView2Deferral
{
    private Action? _continuation;
    private bool _completed;

    internal bool Pending => !_completed;

    internal void Then(Action continuation)
    {
        if (_completed)
            continuation();
        else
            _continuation = continuation;
    }

    public void Complete()
    {
        if (_completed)
            return;
        _completed = true;
        var next = _continuation;
        _continuation = null;
        next?.Invoke();
    }
}

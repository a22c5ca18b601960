// Stand-in du contrôle WebView2 (un navigateur ne peut pas tourner ici) :
// l'environnement ne lance aucun processus, il fabrique les réponses.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    private CoreWebView2Environment()
    {
    }

    // Les options du vrai contrôle ne servent pas ici (toujours nulles chez l'appelant).
    public static Task<CoreWebView2Environment> CreateAsync(
        string? browserExecutableFolder = null, string? userDataFolder = null, object? options = null)
    {
        if (!string.IsNullOrEmpty(userDataFolder))
            Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(
        Stream? content, int statusCode, string reasonPhrase, string headers) =>
        new(content, statusCode, reasonPhrase, headers);
}

// Jamais levée par le stand-in ; le vrai contrôle la lève sans runtime installé.
public class WebView2RuntimeNotFoundException : Exception
{
    public WebView2RuntimeNotFoundException(string message) : base(message)
    {
    }
}

// Stand-in du contrôle WebView2 (un navigateur ne peut pas tourner ici) :
// le contrôle affiche en texte l'adresse chargée et les derniers messages
// postés à la page, sans exécuter aucun script.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private readonly TextBox _view = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        BorderStyle = BorderStyle.None,
        ForeColor = Color.Gainsboro,
        Text = "WebView2 (stand-in) : pas de navigateur ici",
    };

    public WebView2()
    {
        Controls.Add(_view);
    }

#nullable disable annotations
    // Nul tant que EnsureCoreWebView2Async n'a pas été appelé, comme le vrai contrôle.
    public CoreWebView2 CoreWebView2 { get; private set; }
#nullable restore annotations

    public Color DefaultBackgroundColor
    {
        get => _view.BackColor;
        set => _view.BackColor = value;
    }

    // Sans environnement fourni, un environnement par défaut est créé.
    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 is not null)
            return;
        environment ??= await CoreWebView2Environment.CreateAsync();
        CoreWebView2 = new CoreWebView2(environment, this);
    }

    // Affichage en clair de l'état de la page ; appelable depuis tout thread.
    internal void ShowText(string text)
    {
        if (IsDisposed)
            return;
        if (InvokeRequired)
            BeginInvoke(new Action(() => ShowText(text)));
        else
            _view.Text = text;
    }
}

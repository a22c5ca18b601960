namespace CyviRio.Engine.Input;

/// <summary>Appelé sur le fil des hooks : chaque méthode doit rendre la main aussitôt.</summary>
internal interface IRouterListener
{
    void OnHotkey();

    void OnOverlayHotkey();

    /// <summary><paramref name="code"/> vaut -1 quand Échap a annulé la capture.</summary>
    void OnCaptureDone(CaptureRequest capture, int code);
}

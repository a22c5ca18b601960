namespace CyviRio.Engine.Input;

/// <summary>Appelé sur le fil des manettes.</summary>
internal interface IPadListener
{
    void OnPadsChanged();

    void OnPadFailed(Exception error);

    /// <summary>Une copie à soi, envoyée tant que l'interface est ouverte.</summary>
    void OnInputFrame(InputFrame frame);
}

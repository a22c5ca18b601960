using System.Diagnostics;
using System.Security;
using Microsoft.Win32;
using CyviRio.Engine;
using CyviRio.Engine.Runtime;

namespace CyviRio.App;

// Ce que l'hôte WinForms offre au moteur : dialogues de fichiers, navigateur,
// démarrage avec Windows. Les dialogues s'ouvrent sur le thread de l'interface.
internal sealed class WinFormsShell : IShellServices
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;

    // Donné après la création du moteur, qui reçoit ce shell.
    public EngineHost? Engine { get; set; }

    public bool English() => Engine?.Language == "en";

    public Task<FileSaveResult> SaveFileAsync(string suggestedFileName, string content) => OnUiThread(() =>
    {
        var extension = Path.GetExtension(suggestedFileName);
        using var dialog = new SaveFileDialog
        {
            FileName = suggestedFileName,
            Filter = extension.Length > 0 ? $"*{extension}|*{extension}" : "*.*|*.*",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog() != DialogResult.OK)
            return new FileSaveResult(false, null);
        File.WriteAllText(dialog.FileName, content);
        return new FileSaveResult(true, dialog.FileName);
    });

    public Task<string?> OpenFileAsync(string filter) => OnUiThread(() =>
    {
        using var dialog = new OpenFileDialog { Filter = filter, CheckFileExists = true };
        return dialog.ShowDialog() == DialogResult.OK ? File.ReadAllText(dialog.FileName) : null;
    });

    public void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException
            or FileNotFoundException)
        {
            EngineLog.Warn($"Lien non ouvert ({url}) : {ex.Message}");
        }
    }

    // Clé Run de l'utilisateur : lancé réduit à l'ouverture de session.
    public void ApplyStartWithWindows(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled)
                key.SetValue(Texts.AppName, $"\"{Application.ExecutablePath}\" --minimized");
            else
                key.DeleteValue(Texts.AppName, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            EngineLog.Warn($"Démarrage avec Windows pas modifié : {ex.Message}");
        }
    }

    // Un dialogue veut un thread STA : celui de l'interface, où qu'arrive la commande.
    private Task<T> OnUiThread<T>(Func<T> show)
    {
        if (_ui is null || SynchronizationContext.Current == _ui)
            return Task.FromResult(show());
        var done = new TaskCompletionSource<T>();
        _ui.Post(_ =>
        {
            try
            {
                done.SetResult(show());
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        }, null);
        return done.Task;
    }
}

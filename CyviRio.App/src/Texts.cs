namespace CyviRio.App;

// Textes de l'hôte, en français et en anglais selon la langue des réglages.
internal static class Texts
{
    public const string AppName = "CyviRio";

    public static string WebViewFailed(bool english) => english
        ? "The interface cannot open: the Microsoft Edge WebView2 runtime is missing or failed to start."
            + " Install or repair it, then start the program again."
        : "L'interface ne peut pas s'ouvrir : le runtime Microsoft Edge WebView2 est absent ou n'a pas démarré."
            + " Installez-le ou réparez-le, puis relancez le programme.";

    public static string TrayShow(bool english) => english ? "Open" : "Ouvrir";

    public static string TrayQuit(bool english) => english ? "Quit" : "Quitter";

    public static string TrayOverlay(bool english) => english ? "In-game overlay" : "Overlay en jeu";
}

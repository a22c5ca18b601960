using System.Runtime.InteropServices;

namespace CyviRio.App;

// Appels Windows de la fenêtre ; sans effet ailleurs (Mono sous Linux) ou sur un
// Windows qui n'a pas l'export.
internal static class Native
{
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaCaptionColor = 35;

    public static void SetForegroundWindow(IntPtr hWnd)
    {
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            SetForegroundWindowNative(hWnd);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }

    // Barre de titre sombre, légende de la couleur COLORREF 0x00BBGGRR donnée.
    public static void UseDarkTitleBar(IntPtr hWnd, int colorRef)
    {
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            var dark = 1;
            DwmSetWindowAttribute(hWnd, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int));
            DwmSetWindowAttribute(hWnd, DwmwaCaptionColor, ref colorRef, sizeof(int));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindowNative(IntPtr hWnd);

    // Rend un HRESULT d'échec (sans lever) sur un Windows qui ignore l'attribut.
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
}

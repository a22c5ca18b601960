using CyviRio.Engine.Input;
using static CyviRio.Engine.Native.Win32;

namespace CyviRio.Engine.Output;

/// <summary>
/// La sortie réelle : chaque code d'InputIds devient un événement SendInput. Touches par
/// scancode (EXTENDEDKEY pour les touches E0), boutons de souris, un cran de molette à
/// l'appui (rien au relâchement).
/// </summary>
internal sealed unsafe class SendInputSink : IOutputSink
{
    /// <summary>
    /// Posé dans dwExtraInfo de tout ce que le moteur injecte ; HookThread.RouteKey/RouteMouse
    /// laissent passer ce qui le porte, sans le router une seconde fois.
    /// </summary>
    public const nuint Marker = 0x4D4F4C49;

    public void Down(int output) => Send(output, true);

    public void Up(int output) => Send(output, false);

    private static void Send(int output, bool down)
    {
        if (!Stroke(output, down, out var input)) return;
        SendInput(1, &input, sizeof(INPUT));
    }

    /// <summary>L'événement d'un code ; false quand il n'y a rien à envoyer.</summary>
    internal static bool Stroke(int output, bool down, out INPUT input)
    {
        input = default;
        if (InputIds.IsKey(output))
        {
            input.type = INPUT_KEYBOARD;
            input.u.ki.wScan = (ushort)(output & 0xff);
            input.u.ki.dwFlags = KEYEVENTF_SCANCODE
                | ((output & InputIds.ExtendedBit) != 0 ? KEYEVENTF_EXTENDEDKEY : 0)
                | (down ? 0 : KEYEVENTF_KEYUP);
            input.u.ki.dwExtraInfo = Marker;
            return true;
        }
        if (!InputIds.IsMouse(output)) return false;

        input.type = INPUT_MOUSE;
        input.u.mi.dwExtraInfo = Marker;
        switch (output - InputIds.MouseBase)
        {
            case InputIds.MouseLeft: input.u.mi.dwFlags = down ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP; break;
            case InputIds.MouseRight: input.u.mi.dwFlags = down ? MOUSEEVENTF_RIGHTDOWN : MOUSEEVENTF_RIGHTUP; break;
            case InputIds.MouseMiddle: input.u.mi.dwFlags = down ? MOUSEEVENTF_MIDDLEDOWN : MOUSEEVENTF_MIDDLEUP; break;
            case InputIds.MouseX1:
            case InputIds.MouseX2:
                input.u.mi.dwFlags = down ? MOUSEEVENTF_XDOWN : MOUSEEVENTF_XUP;
                input.u.mi.mouseData = output - InputIds.MouseBase == InputIds.MouseX1 ? XBUTTON1 : XBUTTON2;
                break;
            default:
                // Molette : un cran par appui, vers le haut (+120) ou vers le bas (-120).
                if (!down) return false;
                input.u.mi.dwFlags = MOUSEEVENTF_WHEEL;
                input.u.mi.mouseData = unchecked((uint)(output - InputIds.MouseBase == InputIds.WheelUp ? WHEEL_DELTA : -WHEEL_DELTA));
                break;
        }
        return true;
    }
}

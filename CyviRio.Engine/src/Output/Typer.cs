using static CyviRio.Engine.Native.Win32;

namespace CyviRio.Engine.Output;

/// <summary>
/// Tape un texte : les frappes préparées par <see cref="Build"/> partent en un seul SendInput.
/// </summary>
internal sealed unsafe class Typer
{
    private const ushort EnterScan = 0x1c;

    public void Type(INPUT[] strokes)
    {
        if (strokes.Length == 0) return;
        fixed (INPUT* p = strokes)
            SendInput((uint)strokes.Length, p, sizeof(INPUT));
    }

    /// <summary>
    /// Un appui et un relâchement KEYEVENTF_UNICODE par unité UTF-16 ; une fin de ligne (\n, \r ou
    /// \r\n) devient la touche Entrée, et <paramref name="enter"/> l'ajoute à la fin. Chaque frappe
    /// porte <see cref="SendInputSink.Marker"/>.
    /// </summary>
    public static INPUT[] Build(string text, bool enter)
    {
        var strokes = new List<INPUT>(text.Length * 2 + 2);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c is '\r' or '\n')
            {
                // \r\n ne fait qu'une ligne.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                AddPair(strokes, EnterScan, KEYEVENTF_SCANCODE);
            }
            else
                AddPair(strokes, c, KEYEVENTF_UNICODE);
        }
        if (enter) AddPair(strokes, EnterScan, KEYEVENTF_SCANCODE);
        return strokes.ToArray();
    }

    private static void AddPair(List<INPUT> strokes, ushort scan, uint flags)
    {
        var input = new INPUT { type = INPUT_KEYBOARD };
        input.u.ki = new KEYBDINPUT { wScan = scan, dwFlags = flags, dwExtraInfo = SendInputSink.Marker };
        strokes.Add(input);
        input.u.ki.dwFlags = flags | KEYEVENTF_KEYUP;
        strokes.Add(input);
    }
}

using System.Runtime.InteropServices;

namespace CyviRio.Engine.Native;

// Provisoire : seul membre de Win32 dont InputIds.Label a besoin, en attendant Native/Win32.cs.
// À supprimer dès que Win32 y porte GetKeyNameTextW.
internal static unsafe partial class Win32
{
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern int GetKeyNameTextW(int lParam, char* buffer, int size);
}

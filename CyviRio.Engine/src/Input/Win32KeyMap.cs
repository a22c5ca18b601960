using CyviRio.Engine.Native;

namespace CyviRio.Engine.Input;

internal sealed class Win32KeyMap : IKeyMap
{
    // MAPVK_VK_TO_VSC_EX : l'octet haut porte le préfixe E0/E1 des touches étendues.
    public uint VirtualKeyToScan(uint vk) => Win32.MapVirtualKeyW(vk, 4);

    /// <summary>
    /// Default KeyMap of InputRouter.
    /// </summary>
    public static readonly Win32KeyMap Instance = new();
}

namespace CyviRio.Engine.Input;

// Pur et statique pour tester la préparation de codes sans message Win32 ni clavier physique nécessaire.
internal static class KeyDecoder
{
    public const uint VkPause = 0x13;
    public const uint VkNumLock = 0x90;
    public const int PauseCode = 69;
    public const int NumLockCode = 325;

    // Ctrl fictif émis par AltGr (scancode 0x21D).
    public const int AltGrCtrl = 541;

    public const int Ignore = -1;

    // vk, scancode et drapeaux viennent de KBDLLHOOKSTRUCT ; vk == 0xE7 (VK_PACKET) : saisie Unicode, ignorée.
    public static int Decode(uint vk, uint scan, uint flags, IKeyMap map)
    {
        if (vk is 0xE7)
        {
            return Ignore;
        }

        // Pause and NumLock are mapped by vk alone, before the scancode or the extended flag are
        // read.
        if (vk is VkPause)
        {
            return PauseCode;
        }

        if (vk is VkNumLock)
        {
            return NumLockCode;
        }

        if (scan is 0x21D)
        {
            return AltGrCtrl;
        }

        // Apart from 0x21D, scancodes above one byte are ignored.
        if (scan > 0xFF)
        {
            return Ignore;
        }

        // Flag bit 0 marks an extended key.
        bool extended = (flags & 0x01) is not 0;
        if (scan is 0)
        {
            // Sans scancode, on le déduit du vk ; le préfixe E1 est ignoré.
            uint encoded = map.VirtualKeyToScan(vk);
            if ((encoded & 0xFF) is 0 || (encoded & 0xFF00) is 0xE100)
            {
                return Ignore;
            }

            scan = encoded & 0xFF;
            // The E0 prefix from the map replaces the hook's extended flag.
            extended = (encoded & 0xFF00) is 0xE000;
        }

        int code = InputIds.KeyCode((int)scan, extended);
        // Codes 298 and 310 are always ignored.
        return code is 298 or 310 ? Ignore : code;
    }
}

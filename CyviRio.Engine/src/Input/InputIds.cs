namespace CyviRio.Engine.Input;

internal static partial class InputIds
{
    /// <summary>Codes des boutons de souris, tels que le routeur les tient : MouseBase + bouton.</summary>
    public const int Left = MouseBase + MouseLeft, Right = MouseBase + MouseRight, Middle = MouseBase + MouseMiddle,
        Xbutton1 = MouseBase + MouseX1, Xbutton2 = MouseBase + MouseX2;

    /// <summary>
    /// Identifiant texte d'un code, inverse de <see cref="TryParse"/> : « key:1e », « key:e01c »,
    /// « mouse:Left », « pad:LT ». Chaîne vide pour un code hors plage. Mis en cache dans Names.
    /// </summary>
    public static string Format(int code)
    {
        if (code < 0 || code >= CodeCount) return "";
        return Names[code] ??= IsKey(code)
            ? ((code & ExtendedBit) != 0 ? "key:e0" : "key:") + (code & 0xff).ToString("x2", System.Globalization.CultureInfo.InvariantCulture)
            : IsMouse(code) ? "mouse:" + MouseNames[code - MouseBase]
            : IsPad(code) ? "pad:" + PadNames[code - PadBase]
            : "";
    }
}

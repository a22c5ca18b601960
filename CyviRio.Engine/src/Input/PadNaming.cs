using System;

namespace CyviRio.Engine.Input;

/// <summary>
/// Turns what the driver gives us into words we can show the user. The KIND is one of four
/// classes, widely enough supported that telling them apart matters; the NAME is everything
/// else — a DualShock 4, a Switch Pro Controller, a pad we have never heard of, each of them
/// with its own conventions. Keeping the two apart means an unrecognised maker still gets the
/// right layout, and a third-party pad of a known make comes out under its own name.
/// </summary>
internal static class PadNaming
{
    /// <summary>Just enough of a product name to put in a sentence, control characters left out.</summary>
    private const int MaxProductLength = 48;

    /// <summary>A profile follows its pad, so this is the kind's identity, not merely how it reads.</summary>
    public static string Type(PadKind kind) => kind switch
    {
        PadKind.PlayStation => "playstation",
        PadKind.Switch => "switch",
        PadKind.Generic => "generic",
        _ => "xbox",
    };

    /// <summary>What to call the pad. Empty when there is nothing usable, which sends the voice to its fallback.</summary>
    public static string Name(in PadStatus status, bool english)
    {
        // A disconnected slot is never named, whatever ids or product string it still carries.
        if (!status.Connected) return "";

        // Recognition first: the table knows a GameSir G7 Pro or a SCUF by the ids alone. A
        // recognised pad with no extra buttons and no third-party maker adds nothing, so the
        // name then comes from the model the source reported, or from what the pad calls itself.
        var model = PadModels.Identify(status.VendorId, status.ProductId, status.Product);
        // Only Microsoft and Sony rows are unbranded, so an Xbox 360 or a plain DualSense is named
        // from the reported model, while every third-party row and any pad with extras keeps the
        // table's name.
        if (model is null || (model.Extras == PadExtras.None && !model.Branded))
            return ModelName(status.Model, status.Product, english);
        return model.Name;
    }

    /// <summary>
    /// Any model not listed, None included, reads as an Xbox pad; the DualShock and DualSense names
    /// are the same in both languages.
    /// </summary>
    public static string ModelName(HidModel model, string product, bool english = false) => model switch
    {
        HidModel.DualShock4 or HidModel.DualShock4Adapter => "DualShock 4",
        HidModel.DualSense => "DualSense",
        HidModel.DualSenseEdge => "DualSense Edge",
        HidModel.SwitchPro => english ? "Switch Pro Controller" : "Manette Switch Pro",
        // The product name it puts on the bus — "Victrix Pro BFG" — is nearly always written by
        // the maker, and it is far more precise than "a gamepad". Not everyone sets one, which
        // is why the plain word stays as the last resort.
        HidModel.Generic => CleanProduct(product) ?? (english ? "Controller" : "Manette"),
        _ => english ? "Xbox controller" : "Manette Xbox",
    };

    /// <summary>
    /// The product name, for a human to read. Driver strings arrive with control characters in
    /// them, so they are cut down to what a sentence can carry — and the answer is nothing at all
    /// when that leaves nothing, which sends the voice to its fallback.
    /// </summary>
    public static string CleanProduct(string? product)
    {
        if (string.IsNullOrWhiteSpace(product)) return null;

        // Fixed at MaxProductLength, so the stack cost never depends on the driver string.
        Span<char> kept = stackalloc char[MaxProductLength];
        var length = 0;
        foreach (var ch in product)
        {
            // The cap counts kept characters only; control characters skipped on the way do not
            // shorten the result.
            if (length == MaxProductLength) break;
            if (!char.IsControl(ch)) kept[length++] = ch;
        }
        // Trimming comes after the cut, so leading spaces use up part of the 48; "\0 Victrix Pro
        // BFG " comes back as "Victrix Pro BFG".
        var clean = kept[..length].ToString().Trim();
        // A string made only of control characters passes the check above and ends here as null.
        return clean.Length == 0 ? null : clean;
    }
}

using System;

namespace CyviRio.Engine.Input;

/// <summary>
/// What a pad is, looked up by its Vendor ID and Product ID. The interesting column is not the
/// name — it is how MANY BUTTONS IT REALLY HAS: the paddles on the back and the extra buttons up
/// top, which a driver does not report.
/// </summary>
internal static class PadModels
{
    /// <summary>
    /// These constants name the vendors in Identify and IdentifyBrand; Identify matches Microsoft,
    /// Sony, Razer and GameSir before IdentifyBrand is consulted.
    /// </summary>
    public const ushort RazerVendor = 0x1532;
    public const ushort GameSirVendor = 0x3537, GameSirVendorOld = 0x2F24;
    public const ushort ScufVendor = 0x2E95;
    public const ushort EightBitDoVendor = 0x2DC8;
    public const ushort PowerAVendor = 0x20D6, PowerALegacyVendor = 0x24C6;
    public const ushort NaconVendor = 0x3285, NaconOldVendor = 0x11C9;
    public const ushort TurtleBeachVendor = 0x10F5;
    public const ushort HoriVendor = 0x0F0D;
    public const ushort PdpVendor = 0x0E6F;
    public const ushort ThrustmasterVendor = 0x044F;

    /// <summary>
    /// The driver reports no extra buttons, so these counts are what the table asserts for a pad,
    /// shared by several rows.
    /// </summary>
    private static readonly PadExtras Elite = new(4, 0);
    private static readonly PadExtras WolverineFull = new(4, 2);
    private static readonly PadExtras RevolutionPro = new(4, 0);

    /// <summary>
    /// The vendor and product id out of a Windows device-interface path. Uppercase hex is what
    /// Windows writes; the markers and the digits are read whatever their case.
    /// </summary>
    public static bool TryParseIds(string? path, out ushort vendor, out ushort product)
    {
        // On false, product is 0 but vendor may already hold a parsed value, so callers must go by
        // the return value alone.
        vendor = 0;
        product = 0;
        if (string.IsNullOrEmpty(path)) return false;

        // Only the first "vid_" and the first "pid_" count; "...vid_045e&pid_0b13..." yields
        // 0x045E and 0x0B13.
        return TryHex(path, "vid_", out vendor) && TryHex(path, "pid_", out product);
    }

    private static bool TryHex(string path, string marker, out ushort value)
    {
        value = 0;
        var at = path.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        // Exactly four characters must follow the marker; a path that ends sooner fails here
        // rather than being read past its end.
        if (at < 0 || at + marker.Length + 4 > path.Length) return false;

        // HexNumber takes no "0x" prefix, so the four characters must be bare hex digits.
        return ushort.TryParse(path.AsSpan(at + marker.Length, 4),
            System.Globalization.NumberStyles.HexNumber, null, out value);
    }

    public static PadModelInfo? Identify(ushort vendor, ushort product, string? productName = null)
    {
        // Cleaned once here, so every name match below sees control-free, trimmed text, or null
        // when nothing usable is left.
        var name = PadNaming.CleanProduct(productName);

        switch (vendor)
        {
            // None of these rows is Branded, so PadNaming.Name uses the table's text only for rows
            // with extras, the Elite pads; the rest fall back to the reported model.
            case HidPadCatalog.MicrosoftVendor:
                switch (product)
                {
                    case 0x02E3: return new("Xbox Elite", Elite);
                    case 0x0B00:
                    case 0x0B05:
                    case 0x0B22: return new("Xbox Elite Series 2", Elite);
                    case 0x028E:
                    case 0x028F: return new("Xbox 360", PadExtras.None);
                    case 0x02D1:
                    case 0x02DD:
                    case 0x02E0:
                    case 0x02EA:
                    case 0x02FD: return new("Xbox One", PadExtras.None);
                    case 0x0B12:
                    case 0x0B13:
                    case 0x0B20:
                    case 0x0B21: return new("Xbox Series X|S", PadExtras.None);
                    default:
                        // An unknown Microsoft id is recognised only as an Elite by its name;
                        // anything else returns null and is named from the reported model.
                        return Mentions(name, "Elite") ? new("Xbox Elite", Elite, Exact: false) : null;
                }

            case HidPadCatalog.SonyVendor:
                switch (product)
                {
                    case 0x0DF2: return new("DualSense Edge", new(2, 0));
                    case 0x0CE6: return new("DualSense", PadExtras.None);
                    case 0x05C4:
                    case 0x09CC: return new("DualShock 4", PadExtras.None);
                    default:
                        return Mentions(name, "Edge") ? new("DualSense Edge", new(2, 0), Exact: false) : null;
                }

            // ---- third-party pads ------------------------------------------------

            case RazerVendor:
                switch (product)
                {
                    case 0x0A00: return Model("Razer Wolverine Ultimate");
                    case 0x0A03: return Model("Razer Wolverine Tournament Edition");
                    case 0x0A29: return new("Razer Wolverine V2", new(0, 2));
                    case 0x0A2E: return Model("Razer Wolverine V2 Chroma");
                    case 0x0A57:
                    case 0x0A59:
                        return Model("Razer Wolverine V3 Pro", WolverineFull);
                    // RazerByName never returns null, so every Razer id counts as a recognised,
                    // branded pad.
                    default: return RazerByName(name);
                }

            case GameSirVendorOld:    // same pads
            case GameSirVendor:
                // Exact ids are checked only under the newer vendor; a pad on the older one is
                // matched by name alone.
                if (vendor == GameSirVendor && product == 0x109C)
                    return Model("GameSir G7 Pro",
                        new PadExtras(2, 2), PadKind.Xbox);
                if (vendor == GameSirVendor && product == 0x1010)
                    return Model("GameSir G7 SE",
                        new PadExtras(2, 0), PadKind.Xbox);
                // The null-forgiving name! holds because Mentions is false for a null name.
                if (Mentions(name, "G7 Pro")) return new(name!, new(2, 2), Exact: false, Branded: true);
                if (Mentions(name, "G7 SE")) return new(name!, new(2, 0), Exact: false, Branded: true);
                return Brand("GameSir", name);

            default:
                // Microsoft, Sony, Razer and GameSir have already returned, so only other vendors
                // reach IdentifyBrand.
                var brand = IdentifyBrand(vendor, product, name);
                if (brand is not null) return brand;
                // A name mentioning Wolverine under any unlisted vendor still gets the Razer
                // treatment.
                if (Mentions(name, "Wolverine")) return RazerByName(name);
                return null;
        }
    }

    /// <summary>What a Razer pad says it is, when its ids are ones this table has not seen.</summary>
    private static PadModelInfo RazerByName(string? name) => Mentions(name, "V2 Pro") || Mentions(name, "V3 Pro")
        ? new(name!, WolverineFull, Exact: false, Branded: true)
        : new PadModelInfo(Mentions(name, "Wolverine") ? name! : "Razer Wolverine", PadExtras.None,
            Exact: false, Branded: true);

    /// <summary>
    /// A call with a family and no extras lands on this overload; every row built by either Model
    /// is Branded, so Name always uses its text.
    /// </summary>
    private static PadModelInfo Model(string name, PadKind? family = null)
        => new(name, PadExtras.None, Family: family, Branded: true);

    private static PadModelInfo Model(string name, PadExtras extras, PadKind? family = null)
        => new(name, extras, Family: family, Branded: true);

    /// <summary>A pad of a known make whose model the ids do not identify: word it as the pad
    /// does when its own name mentions the brand, and as the brand otherwise.</summary>
    private static PadModelInfo Brand(string brand, string? name, PadKind? family = null)
    {
        // Case is ignored, so a pad calling itself "scuf elite" keeps its own wording; with no
        // name at all it is just the brand.
        var written = Mentions(name, brand);
        return new(written ? name! : brand, PadExtras.None,
            Exact: false, Family: family, Branded: true);
    }

    /// <summary>
    /// Most vendors fall back to Brand for any product id; the legacy PowerA and older Nacon
    /// vendors return null for unlisted ids, which then go to the Wolverine check and, failing
    /// that, to the reported model.
    /// </summary>
    private static PadModelInfo? IdentifyBrand(ushort vendor, ushort product, string? name) => vendor switch
    {
        ScufVendor => product == 0x504 ? Model("SCUF Gaming Controller", PadKind.Xbox)
                                       : Brand("SCUF", name),

        EightBitDoVendor => product switch
        {
            0x2000 or 0x201E => Model("8BitDo Pro 2 Wired", PadKind.Xbox),
            0x2002 or 0x3106 => Model("8BitDo Ultimate Wired", PadKind.Xbox),
            0x200F or 0x3109 => Model("8BitDo Ultimate", PadKind.Xbox),
            0x310A => Model("8BitDo Ultimate 2C", new PadExtras(0, 2), PadKind.Xbox),
            0x310B or 0x6012 => Model("8BitDo Ultimate 2", PadKind.Xbox),
            0x6000 or 0x6100 => Model("8BitDo SF30 Pro", PadKind.Generic),
            0x6001 or 0x6101 => Model("8BitDo SN30 Pro", PadKind.Generic),
            0x6003 or 0x6006 => Model("8BitDo Pro 2", new PadExtras(2, 0), PadKind.Generic),
            0x6009 => Model("8BitDo Pro 3", new PadExtras(2, 2), PadKind.Generic),
            _ => Brand("8BitDo", name),
        },

        PowerAVendor => product switch
        {
            0x2009 => Model("PowerA Enhanced Wired", new PadExtras(2, 0), PadKind.Xbox),
            0x4001 => Model("PowerA Fusion Pro 2", new PadExtras(4, 0), PadKind.Xbox),
            0x4002 => Model("PowerA Spectra Infinity", new PadExtras(2, 0), PadKind.Xbox),
            0x400B => Model("PowerA Fusion Pro 4", new PadExtras(4, 0), PadKind.Xbox),
            0x890B => Model("PowerA MOGA XP-Ultra", PadKind.Xbox),
            _ => Brand("PowerA", name),
        },

        PowerALegacyVendor => product switch
        {
            0x541A => Model("PowerA Mini", PadKind.Xbox),
            0x543A => Model("PowerA Xbox One", PadKind.Xbox),
            0x551A or 0x591A => Model("PowerA Fusion Pro", PadKind.Xbox),
            0x561A => Model("PowerA Fusion", PadKind.Xbox),
            _ => null,
        },

        HoriVendor => product switch
        {
            0x0067 => Model("HORIPAD ONE", PadKind.Xbox),
            0x0055 => Model("HORIPAD 4 FPS", PadKind.PlayStation),
            0x0066 => Model("HORIPAD 4 FPS Plus", PadKind.PlayStation),
            0x00F6 => Model("Hori Wireless Switch Pad", PadKind.Switch),
            _ => Brand("Hori", name),
        },

        NaconOldVendor => product == 0x55F0 ? Model("Nacon GC-100XF", PadKind.Xbox) : null,

        NaconVendor => product switch
        {
            0x0D16 or 0x0D17 => Model("Nacon Revolution 5 Pro", RevolutionPro, PadKind.PlayStation),
            0x0D18 or 0x0D19 => Model("Nacon Revolution 5 Pro", RevolutionPro, PadKind.PlayStation),
            0x0662 => Model("Nacon Revolution 5 Pro", RevolutionPro, PadKind.Xbox),
            0x0607 => Model("Nacon GC-100", PadKind.Xbox),
            0x0603 or 0x0614 or 0x0646 => Model("Nacon Pro Compact", PadKind.Xbox),
            0x0663 => Model("Nacon Evol-X", PadKind.Xbox),
            _ => Brand("Nacon", name),
        },

        TurtleBeachVendor => product switch
        {
            0x7005 or 0x7008 or 0x7009 => Model("Turtle Beach Recon", new PadExtras(2, 0), PadKind.Xbox),
            0x7013 => Model("Turtle Beach REACT-R", PadKind.Xbox),
            0x7073 => Model("Turtle Beach Stealth Ultra", new PadExtras(4, 0), PadKind.Xbox),
            _ => Brand("Turtle Beach", name),
        },

        PdpVendor => product switch
        {
            0x024C => Model("Victrix Pro BFG", new PadExtras(4, 0), PadKind.Xbox),
            0x0205 => Model("Victrix Pro FS", PadKind.Xbox),
            0x0203 or 0x0207 or 0x020A => Model("Victrix Pro FS", PadKind.PlayStation),
            0x0209 => Model("Victrix Pro FS", PadKind.PlayStation),
            0x02D6 => Model("Victrix Gambit", PadKind.Xbox),
            _ => Mentions(name, "Victrix") ? Brand("Victrix", name)
                                           : Brand("PDP", name),
        },

        ThrustmasterVendor => product switch
        {
            0xD012 => Model("Thrustmaster eSwap Pro", PadKind.Xbox),
            0xD01E => Model("Thrustmaster eSwap X2", new PadExtras(4, 0), PadKind.Xbox),
            0xD00E => Model("Thrustmaster eSwap Pro", PadKind.PlayStation),
            0xB326 => Model("Thrustmaster Gamepad GP XID", PadKind.Xbox),
            _ => Brand("Thrustmaster", name),
        },
        _ => null,
    };

    /// <summary>
    /// Substring match with case ignored, and false for null.
    /// </summary>
    private static bool Mentions(string? name, string word) =>
        name is not null && name.Contains(word, StringComparison.OrdinalIgnoreCase);
}

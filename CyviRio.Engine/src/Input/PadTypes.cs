using System.Linq;

namespace CyviRio.Engine.Input;

/// <summary>
/// What ELSE a pad has to offer. These are the buttons a normal controller does not have: the
/// paddles on the back, and the extra ones up top. A number, because nothing downstream cares
/// whether they are called paddles or S1s or "top buttons" — it cares how many, so that a
/// profile can be asked for them.
/// </summary>
internal readonly record struct PadExtras(int Back, int Top)
{
    /// <summary>
    /// Record equality compares the counts, so any (0, 0) value equals None.
    /// </summary>
    public static readonly PadExtras None = new(0, 0);

    /// <summary>
    /// The text is always French, whatever language the naming uses.
    /// </summary>
    public override string ToString()
    {
        if (this == None) return "pas de bouton en plus";
        var back = Back > 0 ? $"{Back} palettes arrière" : null;
        var top = Top > 0 ? $"{Top} boutons du haut" : null;
        // None is handled above, so at least one part is set; (4, 2) reads "4 palettes arrière, 2
        // boutons du haut".
        return string.Join(", ", new[] { back, top }.Where(x => x != null));
    }
}

/// <summary>
/// A pad we recognise by its USB ids or by its name. <see cref="PadModels"/> keeps the table;
/// this is what a row in it is.
/// </summary>
internal sealed record PadModelInfo(
    /// <summary>What to call it.</summary>
    string Name,
    PadExtras Extras,
    /// <summary>True when the ids identify this model; false when it was recognised only by its
    /// name or by its maker.</summary>
    bool Exact = true,
    /// <summary>The pad's layout family, when it has one.</summary>
    PadKind? Family = null,
    /// <summary>Third-party hardware.</summary>
    bool Branded = false)
{
    /// <summary>
    /// A third-party pad whose EXTRA buttons this table cannot place.
    /// </summary>
    public bool PaddlesUnknown => Branded && Extras == PadExtras.None;
}

/*
 * Paints WinForms tool-strip menus in the dark colours of the interface. A private color table
 * supplies backgrounds, borders, separators and the hover fill, and the renderer forces every
 * item's text to the light foreground.
 */
namespace CyviRio.App;

// Menus sombres : les menus contextuels gardaient le fond blanc
// de Windows, hors du style de l'interface.
internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    public static readonly Color Back = Color.FromArgb(21, 23, 28);         // --surface
    public static readonly Color Fore = Color.FromArgb(232, 232, 236);      // --text
    private static readonly Color Line = Color.FromArgb(42, 45, 53);        // --field-border
    private static readonly Color Hover = Color.FromArgb(43, 37, 66);       // teinte mauve de --child

    /// <summary>
    /// The base renderer asks the given table for every menu colour, and corners are drawn square.
    /// </summary>
    public DarkMenuRenderer() : base(new Palette()) => RoundedEdges = false;

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Set before the base call, which draws with e.TextColor, so items use Fore instead of the
        // colour they arrived with.
        e.TextColor = Fore;
        base.OnRenderItemText(e);
    }

    private sealed class Palette : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Back;
        public override Color ImageMarginGradientBegin => Back;
        public override Color ImageMarginGradientMiddle => Back;
        public override Color ImageMarginGradientEnd => Back;
        public override Color MenuBorder => Line;
        /// <summary>
        /// Border and fill share one colour, so a highlighted item shows as a single flat block.
        /// </summary>
        public override Color MenuItemBorder => Hover;
        public override Color MenuItemSelected => Hover;
        public override Color MenuItemSelectedGradientBegin => Hover;
        public override Color MenuItemSelectedGradientEnd => Hover;
        public override Color SeparatorDark => Line;
        /// <summary>
        /// The light half of the separator matches the background, which leaves only the Line
        /// stroke visible.
        /// </summary>
        public override Color SeparatorLight => Back;
    }
}

/*
 * Supplies a ProfessionalColorTable whose menu colours are three flat greys, so a professional
 * ToolStrip renderer given this table draws the menu without gradients: every gradient's begin,
 * middle and end return the same colour, and separators use the border grey on the background
 * grey.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GallaLin;

/// <summary>The tray menu in plain greys instead of the professional renderer's blue tints.</summary>
internal sealed class NeutralMenuColors : ProfessionalColorTable {
    private static readonly Color Back = Color.FromArgb(249, 249, 249), Hover = Color.FromArgb(230, 230, 230), Border = Color.FromArgb(204, 204, 204);
    public override Color ToolStripDropDownBackground => Back;
    public override Color ImageMarginGradientBegin => Back;
    public override Color ImageMarginGradientMiddle => Back;
    public override Color ImageMarginGradientEnd => Back;
    public override Color MenuBorder => Border;
    /// <summary>
    /// The hovered item's border is the same grey as its fill, so a selected item shows no separate
    /// outline.
    /// </summary>
    public override Color MenuItemBorder => Hover;
    public override Color MenuItemSelected => Hover;
    public override Color MenuItemSelectedGradientBegin => Hover;
    public override Color MenuItemSelectedGradientEnd => Hover;
    public override Color MenuItemPressedGradientBegin => Hover;
    public override Color MenuItemPressedGradientEnd => Hover;
    public override Color SeparatorDark => Border;
    public override Color SeparatorLight => Back;
}

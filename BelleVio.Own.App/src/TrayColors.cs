using System.Drawing;
using System.Windows.Forms;

namespace BelleVio.Own.App;

/// <summary>Dark colours of the tray menu, matching its background.</summary>
internal sealed class TrayColors : ProfessionalColorTable
{
    static readonly Color Back = Color.FromArgb(23, 27, 33), Hover = Color.FromArgb(42, 36, 24), Edge = Color.FromArgb(107, 90, 58);

    public override Color ToolStripDropDownBackground => Back;
    public override Color MenuBorder => Edge;
    public override Color MenuItemBorder => Edge;
    public override Color MenuItemSelected => Hover;
    public override Color MenuItemSelectedGradientBegin => Hover;
    public override Color MenuItemSelectedGradientEnd => Hover;
    public override Color ImageMarginGradientBegin => Back;
    public override Color ImageMarginGradientMiddle => Back;
    public override Color ImageMarginGradientEnd => Back;
    public override Color SeparatorDark => Edge;
    public override Color SeparatorLight => Back;
}

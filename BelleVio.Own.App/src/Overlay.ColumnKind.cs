/*
 * Lists the kinds of column the overlay can show.
 */
namespace BelleVio.Own.App;

public sealed partial class Overlay : HudWindow
{
    /// <summary>
    /// Values are implicit, from Rate as 0 to Power as 7.
    /// </summary>
    private enum ColumnKind { Rate, Current, Total, Share, Critical, Taken, Deaths, Power }
}

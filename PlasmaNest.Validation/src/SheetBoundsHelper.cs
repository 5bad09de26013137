using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Nesting;

namespace PlasmaNest.Validation;

/// <summary>
/// Sheet-area checks shared by the pre-export validation.
/// </summary>
public static class SheetBoundsHelper
{
    /// <summary>
    /// True when the contour's bounds lie inside the sheet less its margins; a contour with no
    /// points is not inside.
    /// </summary>
    public static bool IsContourWithinUsableArea(Contour contour, SheetDefinition sheet)
    {
        const double tolerance = 1e-6;
        var bounds = contour.GetBounds();
        return bounds.IsValid
            && bounds.MinX >= sheet.LeftMargin - tolerance
            && bounds.MinY >= sheet.BottomMargin - tolerance
            && bounds.MaxX <= sheet.Width - sheet.RightMargin + tolerance
            && bounds.MaxY <= sheet.Height - sheet.TopMargin + tolerance;
    }
}

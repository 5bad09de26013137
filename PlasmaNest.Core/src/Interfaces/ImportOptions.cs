/*
 * Geometry import settings: approximation tolerance (default 0.1), segment merging (on by default)
 * and an optional layer filter.
 */
using PlasmaNest.Core.Geometry;

namespace PlasmaNest.Core.Interfaces;

public sealed class ImportOptions
{
    public double ApproximationTolerance { get; set; } = 0.1;
    public bool MergeSegments { get; set; } = true;
    public string? LayerFilter { get; set; }
}

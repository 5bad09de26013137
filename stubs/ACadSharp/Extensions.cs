// Stand-in for ACadSharp's polyline extension: vertex points with bulge arcs broken into segments.
using ACadSharp.Entities;
using CSMath;

namespace ACadSharp.Extensions;

public static class PolylineExtensions
{
    /// <summary>
    /// The vertices in order, each bulged segment replaced by precision chords; a closed polyline's
    /// last bulge curves the closing segment, and its first point is not repeated.
    /// </summary>
    public static List<T> GetPoints<T>(this IPolyline polyline, int precision = 16) where T : IVector<T>
    {
        var vertices = polyline.Vertices.ToList();
        var points = new List<T>();
        for (var i = 0; i < vertices.Count; i++)
        {
            var from = vertices[i].Location;
            points.Add(T.Create(from.X, from.Y, from.Z));
            var last = i == vertices.Count - 1;
            if (last && !polyline.IsClosed)
                break;

            var to = vertices[last ? 0 : i + 1].Location;
            var bulge = vertices[i].Bulge;
            if (Math.Abs(bulge) < 1e-12)
                continue;

            // The centre lies off the chord's midpoint, on its left for a positive bulge.
            double dx = to.X - from.X, dy = to.Y - from.Y;
            var offset = (1 - bulge * bulge) / (4 * bulge);
            double cx = (from.X + to.X) / 2 - dy * offset, cy = (from.Y + to.Y) / 2 + dx * offset;
            var radius = Math.Sqrt((from.X - cx) * (from.X - cx) + (from.Y - cy) * (from.Y - cy));
            var start = Math.Atan2(from.Y - cy, from.X - cx);
            var sweep = 4 * Math.Atan(bulge);
            var segments = Math.Max(precision, 2);
            for (var k = 1; k < segments; k++)
            {
                var angle = start + sweep * k / segments;
                points.Add(T.Create(cx + radius * Math.Cos(angle), cy + radius * Math.Sin(angle), from.Z));
            }
        }

        return points;
    }
}

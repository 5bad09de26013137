// Stand-in for ACadSharp's entity classes: the drawing entities PlasmaNest's DXF importer reads,
// with the point generation it asks for. Angles are in radians, as the reader converts them.
using CSMath;

namespace ACadSharp.Entities;

public abstract class Entity
{
    public Layer? Layer { get; set; }

    /// <summary>
    /// A copy placed by a block insert's transform.
    /// </summary>
    internal abstract Entity Transformed(BlockTransform transform);

    private protected T WithLayer<T>(T copy, BlockTransform transform) where T : Entity
    {
        // Entities on layer 0 inside a block take the layer of the insert.
        copy.Layer = Layer is null || Layer.Name == "0" ? transform.Layer : Layer;
        return copy;
    }
}

public sealed class Line : Entity
{
    public XYZ StartPoint { get; set; }
    public XYZ EndPoint { get; set; }

    internal override Entity Transformed(BlockTransform t) =>
        WithLayer(new Line { StartPoint = t.Apply(StartPoint), EndPoint = t.Apply(EndPoint) }, t);
}

public class Circle : Entity
{
    public XYZ Center { get; set; }
    public double Radius { get; set; }

    internal override Entity Transformed(BlockTransform t) =>
        WithLayer(new Circle { Center = t.Apply(Center), Radius = Radius * t.Scale }, t);
}

/// <summary>
/// Runs counter-clockwise from StartAngle to EndAngle.
/// </summary>
public sealed class Arc : Circle
{
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }

    public List<XYZ> PolygonalVertexes(int precision)
    {
        var sweep = EndAngle - StartAngle;
        while (sweep <= 0) sweep += 2 * Math.PI;
        var segments = Math.Max(precision, 2);
        return Enumerable.Range(0, segments + 1)
            .Select(i => StartAngle + sweep * i / segments)
            .Select(a => new XYZ(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a), Center.Z))
            .ToList();
    }

    internal override Entity Transformed(BlockTransform t)
    {
        var center = t.Apply(Center);
        var start = Angle(center, t.Apply(PointAt(StartAngle)));
        var end = Angle(center, t.Apply(PointAt(EndAngle)));
        // A mirror turns the sweep clockwise, so the ends swap to keep it counter-clockwise.
        return WithLayer(new Arc
        {
            Center = center, Radius = Radius * t.Scale,
            StartAngle = t.Mirrored ? end : start, EndAngle = t.Mirrored ? start : end
        }, t);
    }

    private XYZ PointAt(double angle) => new(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle), Center.Z);

    private static double Angle(XYZ center, XYZ point) => Math.Atan2(point.Y - center.Y, point.X - center.X);
}

/// <summary>
/// A polyline vertex; Bulge is the tangent of a quarter of the arc angle to the next vertex,
/// positive for counter-clockwise.
/// </summary>
public sealed class Vertex
{
    public XYZ Location { get; set; }
    public double Bulge { get; set; }
}

public interface IPolyline
{
    IEnumerable<Vertex> Vertices { get; }
    bool IsClosed { get; }
}

public abstract class Polyline : Entity, IPolyline
{
    public List<Vertex> Vertices { get; } = [];
    public bool IsClosed { get; set; }

    IEnumerable<Vertex> IPolyline.Vertices => Vertices;

    private protected T CopyTo<T>(T copy, BlockTransform t) where T : Polyline
    {
        copy.IsClosed = IsClosed;
        copy.Vertices.AddRange(Vertices.Select(v => new Vertex { Location = t.Apply(v.Location), Bulge = t.Mirrored ? -v.Bulge : v.Bulge }));
        return WithLayer(copy, t);
    }
}

public sealed class LwPolyline : Polyline
{
    internal override Entity Transformed(BlockTransform t) => CopyTo(new LwPolyline(), t);
}

public sealed class Polyline2D : Polyline
{
    internal override Entity Transformed(BlockTransform t) => CopyTo(new Polyline2D(), t);
}

public sealed class Polyline3D : Polyline
{
    internal override Entity Transformed(BlockTransform t) => CopyTo(new Polyline3D(), t);
}

/// <summary>
/// A NURBS curve: control points with optional weights over a knot vector, or fit points only.
/// </summary>
public sealed class Spline : Entity
{
    public int Degree { get; set; } = 3;
    public List<double> Knots { get; } = [];
    public List<double> Weights { get; } = [];
    public List<XYZ> ControlPoints { get; } = [];
    public List<XYZ> FitPoints { get; } = [];
    public bool IsClosed { get; set; }

    /// <summary>
    /// Evaluates the curve at precision + 1 evenly spaced parameters by de Boor's algorithm; false
    /// when the knots and control points do not form a curve.
    /// </summary>
    public bool TryPolygonalVertexes(int precision, out List<XYZ> vertexes)
    {
        vertexes = [];
        int n = ControlPoints.Count, p = Degree;
        if (p < 1 || n < p + 1 || Knots.Count != n + p + 1)
            return false;
        double start = Knots[p], end = Knots[n];
        if (end <= start)
            return false;

        var segments = Math.Max(precision, 2);
        for (var i = 0; i <= segments; i++)
        {
            var u = start + (end - start) * i / segments;
            var k = p;
            while (k < n - 1 && u >= Knots[k + 1]) k++;
            var points = Enumerable.Range(0, p + 1).Select(j =>
            {
                var w = Weights.Count == n ? Weights[k - p + j] : 1.0;
                var c = ControlPoints[k - p + j];
                return (X: c.X * w, Y: c.Y * w, Z: c.Z * w, W: w);
            }).ToArray();
            for (var r = 1; r <= p; r++)
            {
                for (var j = p; j >= r; j--)
                {
                    var denominator = Knots[j + 1 + k - r] - Knots[j + k - p];
                    var a = denominator == 0 ? 0 : (u - Knots[j + k - p]) / denominator;
                    points[j] = (
                        (1 - a) * points[j - 1].X + a * points[j].X, (1 - a) * points[j - 1].Y + a * points[j].Y,
                        (1 - a) * points[j - 1].Z + a * points[j].Z, (1 - a) * points[j - 1].W + a * points[j].W);
                }
            }
            var q = points[p];
            if (q.W == 0)
                return false;
            vertexes.Add(new XYZ(q.X / q.W, q.Y / q.W, q.Z / q.W));
        }

        return true;
    }

    internal override Entity Transformed(BlockTransform t)
    {
        var copy = new Spline { Degree = Degree, IsClosed = IsClosed };
        copy.Knots.AddRange(Knots);
        copy.Weights.AddRange(Weights);
        copy.ControlPoints.AddRange(ControlPoints.Select(t.Apply));
        copy.FitPoints.AddRange(FitPoints.Select(t.Apply));
        return WithLayer(copy, t);
    }
}

/// <summary>
/// MajorAxisEndPoint is relative to the centre; the parameters run counter-clockwise, 0 to 2π for
/// a full ellipse.
/// </summary>
public sealed class Ellipse : Entity
{
    public XYZ Center { get; set; }
    public XYZ MajorAxisEndPoint { get; set; }
    public double RadiusRatio { get; set; } = 1;
    public double StartParameter { get; set; }
    public double EndParameter { get; set; } = 2 * Math.PI;

    public bool IsFullEllipse => Math.Abs(Math.Abs(EndParameter - StartParameter) - 2 * Math.PI) < 1e-9;

    /// <summary>
    /// A full ellipse gives precision points without repeating the first; a part ellipse gives both
    /// ends.
    /// </summary>
    public List<XYZ> PolygonalVertexes(int precision)
    {
        var segments = Math.Max(precision, 2);
        var sweep = EndParameter - StartParameter;
        while (sweep <= 0) sweep += 2 * Math.PI;
        var count = IsFullEllipse ? segments : segments + 1;
        var major = MajorAxisEndPoint;
        return Enumerable.Range(0, count).Select(i =>
        {
            var t = StartParameter + sweep * i / segments;
            double cos = Math.Cos(t), sin = Math.Sin(t) * RadiusRatio;
            return new XYZ(Center.X + major.X * cos - major.Y * sin, Center.Y + major.Y * cos + major.X * sin, Center.Z);
        }).ToList();
    }

    internal override Entity Transformed(BlockTransform t)
    {
        var center = t.Apply(Center);
        var end = t.Apply(new XYZ(Center.X + MajorAxisEndPoint.X, Center.Y + MajorAxisEndPoint.Y, Center.Z));
        // A mirror runs the parameter the other way round.
        return WithLayer(new Ellipse
        {
            Center = center,
            MajorAxisEndPoint = new XYZ(end.X - center.X, end.Y - center.Y, 0),
            RadiusRatio = RadiusRatio,
            StartParameter = t.Mirrored ? 2 * Math.PI - EndParameter : StartParameter,
            EndParameter = t.Mirrored ? 2 * Math.PI - StartParameter : EndParameter
        }, t);
    }
}

/// <summary>
/// A placed block: its entities are scaled, rotated about the block's base point and moved to
/// InsertPoint.
/// </summary>
public sealed class Insert : Entity
{
    public BlockRecord? Block { get; set; }
    internal string BlockNameToResolve { get; set; } = string.Empty;
    public XYZ InsertPoint { get; set; }
    public double XScale { get; set; } = 1;
    public double YScale { get; set; } = 1;
    public double Rotation { get; set; }

    public List<Entity> Explode()
    {
        if (Block is null)
            return [];
        var transform = new BlockTransform(Block.BasePoint, InsertPoint, XScale, YScale, Rotation, Layer);
        return Block.Entities.Select(e => e.Transformed(transform)).ToList();
    }

    internal override Entity Transformed(BlockTransform t) => WithLayer(new Insert
    {
        Block = Block,
        InsertPoint = t.Apply(InsertPoint),
        XScale = XScale * t.XScale,
        YScale = YScale * t.YScale,
        Rotation = t.Mirrored ? t.Rotation - Rotation : t.Rotation + Rotation
    }, t);
}

/// <summary>
/// Scale, then rotation, about the block base point, then the move to the insertion point.
/// </summary>
internal sealed record BlockTransform(XYZ BasePoint, XYZ InsertPoint, double XScale, double YScale, double Rotation, Layer? Layer)
{
    public bool Mirrored => XScale * YScale < 0;

    public double Scale => Math.Abs(XScale);

    public XYZ Apply(XYZ point)
    {
        var x = (point.X - BasePoint.X) * XScale;
        var y = (point.Y - BasePoint.Y) * YScale;
        double cos = Math.Cos(Rotation), sin = Math.Sin(Rotation);
        return new XYZ(x * cos - y * sin + InsertPoint.X, x * sin + y * cos + InsertPoint.Y, point.Z + InsertPoint.Z);
    }
}

// Stand-in for ACadSharp's DXF reader: reads the BLOCKS and ENTITIES sections of an ASCII DXF file
// into the entity classes beside it. No binary DXF, no DWG, no writing.
using System.Globalization;
using ACadSharp.Entities;
using CSMath;

namespace ACadSharp.IO;

public sealed class DxfReader : IDisposable
{
    private readonly StreamReader _stream;
    private readonly Dictionary<string, Layer> _layers = new();

    public DxfReader(string path)
    {
        _stream = new StreamReader(path);
    }

    /// <summary>
    /// Throws InvalidDataException when the file is not an ASCII DXF.
    /// </summary>
    public CadDocument Read()
    {
        var pairs = ReadPairs();
        if (!pairs.Any(p => p.Code == 0 && p.Value == "SECTION"))
            throw new InvalidDataException("Not a DXF file: no SECTION found.");

        var document = new CadDocument();
        var inserts = new List<Insert>();
        string? section = null;
        BlockRecord? block = null;
        var i = 0;
        while (i < pairs.Count)
        {
            var (code, value) = pairs[i];
            if (code == 0 && value == "SECTION")
            {
                section = i + 1 < pairs.Count && pairs[i + 1].Code == 2 ? pairs[i + 1].Value : null;
                i += 2;
                continue;
            }
            if (code != 0 || value == "ENDSEC" || (section != "ENTITIES" && section != "BLOCKS"))
            {
                i++;
                continue;
            }

            var end = NextEntity(pairs, i);
            var group = pairs.GetRange(i + 1, end - i - 1);
            if (value == "BLOCK")
            {
                block = new BlockRecord { Name = Text(group, 2), BasePoint = Point(group, 10) };
                document.Blocks[block.Name] = block;
            }
            else if (value == "ENDBLK")
            {
                block = null;
            }
            else if (value == "POLYLINE")
            {
                var polyline = ReadPolyline(pairs, group, ref end);
                (section == "BLOCKS" && block is not null ? block.Entities : document.Entities).Add(polyline);
            }
            else if (ReadEntity(value, group) is { } entity)
            {
                if (entity is Insert insert)
                    inserts.Add(insert);
                (section == "BLOCKS" && block is not null ? block.Entities : document.Entities).Add(entity);
            }
            i = end;
        }

        foreach (var insert in inserts)
            insert.Block = document.Blocks.GetValueOrDefault(insert.BlockNameToResolve);
        return document;
    }

    public void Dispose() => _stream.Dispose();

    private List<(int Code, string Value)> ReadPairs()
    {
        var pairs = new List<(int, string)>();
        while (_stream.ReadLine() is { } codeLine)
        {
            if (string.IsNullOrWhiteSpace(codeLine) && _stream.EndOfStream)
                break;
            if (!int.TryParse(codeLine.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
                throw new InvalidDataException($"Not an ASCII DXF file: group code expected, found '{codeLine.Trim()}'.");
            var value = _stream.ReadLine() ?? throw new InvalidDataException("DXF file ends inside a group.");
            pairs.Add((code, value.Trim()));
        }
        return pairs;
    }

    private static int NextEntity(List<(int Code, string Value)> pairs, int start)
    {
        var end = start + 1;
        while (end < pairs.Count && pairs[end].Code != 0) end++;
        return end;
    }

    private Entity? ReadEntity(string type, List<(int Code, string Value)> g)
    {
        // Entity types not listed here, such as TEXT, POINT or HATCH, give null and are dropped;
        // ACadSharp reads these into entities of its own.
        Entity? entity = type switch
        {
            "LINE" => new Line { StartPoint = Point(g, 10), EndPoint = Point(g, 11) },
            "CIRCLE" => new Circle { Center = Point(g, 10), Radius = Number(g, 40) },
            "ARC" => new Arc
            {
                Center = Point(g, 10), Radius = Number(g, 40),
                StartAngle = Number(g, 50) * Math.PI / 180, EndAngle = Number(g, 51) * Math.PI / 180
            },
            "LWPOLYLINE" => ReadLwPolyline(g),
            "SPLINE" => ReadSpline(g),
            "ELLIPSE" => new Ellipse
            {
                Center = Point(g, 10), MajorAxisEndPoint = Point(g, 11), RadiusRatio = Number(g, 40, 1),
                StartParameter = Number(g, 41), EndParameter = Number(g, 42, 2 * Math.PI)
            },
            "INSERT" => new Insert
            {
                BlockNameToResolve = Text(g, 2), InsertPoint = Point(g, 10),
                XScale = Number(g, 41, 1), YScale = Number(g, 42, 1), Rotation = Number(g, 50) * Math.PI / 180
            },
            _ => null
        };
        if (entity is not null)
            entity.Layer = LayerOf(g);
        return entity;
    }

    private static LwPolyline ReadLwPolyline(List<(int Code, string Value)> g)
    {
        var polyline = new LwPolyline { IsClosed = ((int)Number(g, 70) & 1) != 0 };
        Vertex? current = null;
        foreach (var (code, value) in g)
        {
            if (code == 10)
            {
                current = new Vertex { Location = new XYZ(Parse(value), 0, 0) };
                polyline.Vertices.Add(current);
            }
            else if (code == 20 && current is not null)
                current.Location = current.Location with { Y = Parse(value) };
            else if (code == 42 && current is not null)
                current.Bulge = Parse(value);
        }
        return polyline;
    }

    /// <summary>
    /// Reads the VERTEX entities up to SEQEND that follow a POLYLINE header; flag 8 makes it 3D.
    /// </summary>
    private Polyline ReadPolyline(List<(int Code, string Value)> pairs, List<(int Code, string Value)> header, ref int end)
    {
        var flags = (int)Number(header, 70);
        Polyline polyline = (flags & 8) != 0 ? new Polyline3D() : new Polyline2D();
        polyline.IsClosed = (flags & 1) != 0;
        polyline.Layer = LayerOf(header);
        while (end < pairs.Count && pairs[end].Value == "VERTEX")
        {
            var next = NextEntity(pairs, end);
            var g = pairs.GetRange(end + 1, next - end - 1);
            polyline.Vertices.Add(new Vertex { Location = Point(g, 10), Bulge = Number(g, 42) });
            end = next;
        }
        if (end < pairs.Count && pairs[end].Value == "SEQEND")
            end = NextEntity(pairs, end);
        return polyline;
    }

    private static Spline ReadSpline(List<(int Code, string Value)> g)
    {
        var spline = new Spline { Degree = (int)Number(g, 71, 3), IsClosed = ((int)Number(g, 70) & 1) != 0 };
        foreach (var (code, value) in g)
        {
            switch (code)
            {
                case 40: spline.Knots.Add(Parse(value)); break;
                case 41: spline.Weights.Add(Parse(value)); break;
                case 10: spline.ControlPoints.Add(new XYZ(Parse(value), 0, 0)); break;
                case 20: spline.ControlPoints[^1] = spline.ControlPoints[^1] with { Y = Parse(value) }; break;
                case 30: spline.ControlPoints[^1] = spline.ControlPoints[^1] with { Z = Parse(value) }; break;
                case 11: spline.FitPoints.Add(new XYZ(Parse(value), 0, 0)); break;
                case 21: spline.FitPoints[^1] = spline.FitPoints[^1] with { Y = Parse(value) }; break;
                case 31: spline.FitPoints[^1] = spline.FitPoints[^1] with { Z = Parse(value) }; break;
            }
        }
        return spline;
    }

    /// <summary>
    /// Layers are made as entities name them in group 8, with "0" when none is given, and hold only
    /// that name; ACadSharp reads the LAYER table, so its layers also carry their table properties.
    /// </summary>
    private Layer LayerOf(List<(int Code, string Value)> g)
    {
        var name = Text(g, 8, "0");
        if (!_layers.TryGetValue(name, out var layer))
            _layers[name] = layer = new Layer(name);
        return layer;
    }

    private static XYZ Point(List<(int Code, string Value)> g, int code) =>
        new(Number(g, code), Number(g, code + 10), Number(g, code + 20));

    private static double Number(List<(int Code, string Value)> g, int code, double fallback = 0)
    {
        foreach (var (c, v) in g)
            if (c == code)
                return Parse(v);
        return fallback;
    }

    private static string Text(List<(int Code, string Value)> g, int code, string fallback = "")
    {
        foreach (var (c, v) in g)
            if (c == code)
                return v;
        return fallback;
    }

    private static double Parse(string value) => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
}

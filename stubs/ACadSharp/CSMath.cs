// Stand-in for ACadSharp's CSMath vectors: only what PlasmaNest's DXF importer uses.
namespace CSMath;

/// <summary>
/// Lets generic point readers build either vector type.
/// </summary>
public interface IVector<T> where T : IVector<T>
{
    static abstract T Create(double x, double y, double z);
}

public readonly record struct XY(double X, double Y) : IVector<XY>
{
    public static XY Create(double x, double y, double z) => new(x, y);
}

public readonly record struct XYZ(double X, double Y, double Z) : IVector<XYZ>
{
    public static XYZ Create(double x, double y, double z) => new(x, y, z);

    public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
}

using System.Text.Json.Serialization;

namespace PlasmaNest.Core.Geometry;

/// <summary>Base class for all geometry primitives.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "entityKind")]
[JsonDerivedType(typeof(LineEntity),     "line")]
[JsonDerivedType(typeof(ArcEntity),      "arc")]
[JsonDerivedType(typeof(CircleEntity),   "circle")]
[JsonDerivedType(typeof(PolylineEntity), "polyline")]
public abstract record GeometryEntity(string SourceLayer, EntityType Type);

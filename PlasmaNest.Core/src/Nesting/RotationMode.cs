namespace PlasmaNest.Core.Nesting;

/// <summary>
/// Fixed modes allow only one angle; Fixed90Steps allows multiples of 90 degrees.
/// </summary>
public enum RotationMode
{
    Fixed0,
    Fixed90,
    Fixed180,
    Fixed270,
    Fixed90Steps,
    Free,
    /// <summary>
    /// Steps of 45 degrees.
    /// </summary>
    FreeAngleFine
}

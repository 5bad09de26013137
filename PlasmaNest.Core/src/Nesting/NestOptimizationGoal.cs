/*
 * What a nest optimizes for: material use, cutting distance or pierce count.
 */
namespace PlasmaNest.Core.Nesting;

public enum NestOptimizationGoal
{
    MaterialUtilization,
    CuttingDistance,
    NumberOfPierces
}

/*
 * Kind of operation, where plasma cutting is the only value.
 */
namespace PlasmaNest.Core.Technology;

public enum OperationType
{
    PlasmaCut
}

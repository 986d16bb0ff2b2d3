/*
 * Integer priority levels that rise by 1000 from Platform to Core, with CustomDefault at 7000 and
 * Effective at 0, below all the others.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants;

public static class SchemaPriority
{
    public const int Platform = 1000;
    public const int CoreCode = 2000;
    public const int Schema = 3000;
    public const int Core = 4000;
    public const int CustomDefault = 7000;
    public const int Effective = 0;
}

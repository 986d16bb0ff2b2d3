/*
 * Names timeout constants: Infinite is 0 and Default stays null.
 */
namespace Cyverex.ServiceManager.Storage.Contracts.SQL;

public class CommandTimeout
{
    public const int Infinite = 0;

    public static readonly int? Default;
}

/*
 * Stored procedure names. nameof makes each value equal to its constant name.
 */
namespace Cyverex.ServiceManager.Storage.Contracts;

public static class ProcedureNames
{
    public const string UpdateAlertCounter = nameof(UpdateAlertCounter);
}

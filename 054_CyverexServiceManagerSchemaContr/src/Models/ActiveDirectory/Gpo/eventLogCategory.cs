/*
 * Three log categories numbered 0 to 2, with System as the default.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum eventLogCategory
{
    System,
    Security,
    Application
}

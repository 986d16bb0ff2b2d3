/*
 * Identifies which external system an exception came from, with an optional address. Static fields
 * supply shared instances for common systems.
 */
namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

public class ExceptionSource
{
    /// <summary>
    /// Every use of one of these statics refers to the same object, and none of them sets Address.
    /// </summary>
    public static ExceptionSource AD = new("AD");
    public static ExceptionSource Graph = new("Graph");
    public static ExceptionSource EXO = new("EXO");
    public static ExceptionSource Azure = new("Azure");
    public static ExceptionSource WinRM = new("WinRM");
    public static ExceptionSource Storage = new("Storage");
    /// <summary>
    /// Internal leaves ExternalSystemType null, so StatusCodeException.SourceType reports null for
    /// it, the same as having no source.
    /// </summary>
    public static ExceptionSource Internal = new();

    public ExceptionSource()
    {
    }

    public ExceptionSource(string externalType)
    {
        ExternalSystemType = externalType;
    }

    public ExceptionSource(string externalType, string address)
    {
        ExternalSystemType = externalType;
        Address = address;
    }

    public string ExternalSystemType { get; }

    public string Address { get; }
}

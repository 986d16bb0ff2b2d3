/*
 * Source names as strings; CoreCode, Schema, Core and Effective share names with SchemaPriority
 * levels, while the rest, such as AD, EXO and Custom, have no same-named priority.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants;

public static class SchemaSource
{
    public const string Undefined = "Undefined";
    public const string CoreCode = "CoreCode";
    public const string Schema = "Schema";
    public const string Core = "Core";
    public const string CoreTemplate = "CoreTemplate";
    public const string XmlTemplate = "XmlTemplate";
    public const string AD = "AD";
    public const string EXO = "EXO";
    public const string MsGraph = "MsGraph";
    public const string Teams = "Teams";
    public const string Custom = "Custom";
    public const string Effective = "Effective";
}

using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts;

/// <summary>
/// Schema dumper
/// </summary>
public interface ISchemaDumper
{
    /// <summary>
    /// Dumps the schema as XML
    /// </summary>
    string ToXml(IEdmModel model);
}

/*
 * Subclass of schemaAnnotation that adds no members of its own.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

public class typeAnnotation : schemaAnnotation
{
    public typeAnnotation()
    {
    }
}

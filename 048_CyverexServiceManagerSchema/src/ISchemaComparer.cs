/*
 * Declares comparisons between pairs of schema elements. Structured types, enums, operations,
 * terms, annotations and single properties each yield a bool, while two property arrays are
 * compared into a PropertyDifference.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

namespace Cyverex.ServiceManager.Schema;

public interface ISchemaComparer
{
    bool CompareStructuredTypes(structuredType left, structuredType right);
    bool CompareEnums(enumType left, enumType right);
    bool CompareOperations(schemaOperation left, schemaOperation right);
    bool CompareTerms(schemaTerm left, schemaTerm right);
    bool CompareAnnotations(schemaAnnotation left, schemaAnnotation right);
    PropertyDifference CompareProperties(schemaProperty[] left, schemaProperty[] right);
    bool CompareProperty(schemaProperty left, schemaProperty right);
}

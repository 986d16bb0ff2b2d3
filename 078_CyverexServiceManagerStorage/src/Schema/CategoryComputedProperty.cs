/*
 * Resolves virtual properties named "category_X" or "categories_X" into SQL subqueries that use
 * OPENJSON to read the entity's JSON category collection column and keep the entries whose name
 * equals X. The singular form returns the matching values as one comma-separated string. The
 * plural form builds a JSON array string, which FromColumnValue turns back into a string array
 * through the injected serializer. A server version check made in the constructor chooses
 * STRING_AGG or a FOR XML PATH fallback.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Microsoft.OData.Edm;


namespace Cyverex.ServiceManager.Storage.Schema;

public class CategoryComputedProperty : IComputedProperty, IValueConverter
{
    private const string categoryPrefix = "category_";
    private const string categoriesPrefix = "categories_";
    private readonly IEdmComplexType categoryType;
    private readonly IJsonSerializer jsonSerializer;
    /// <summary>
    /// True only when a version is known and the server is Azure or at least SQL 2017.
    /// </summary>
    private readonly bool server2017OrHigher;

    public CategoryComputedProperty(IDatabaseMetadata metadata, ISchema schema, IJsonSerializer jsonSerializer)
    {
        this.jsonSerializer = jsonSerializer;
        var serverInfo = metadata.ServerInfo;
        var version = serverInfo?.Version;

        server2017OrHigher = version != null &&
                             (serverInfo.IsAzure || version.Major >= SQLVersion.SQL2017);

        categoryType = schema.GetStructuredType("cyverex.graph.objectCategory") as IEdmComplexType;
    }

    public PropDefinition Get(IEntitySchema schema, string property)
    {
        if (schema == null || property.IsEmpty())
            return null;

        var isCategory = property.Length >= categoryPrefix.Length && property.StartsWith(categoryPrefix);
        // For example, "categories_Region" sets isCategories, and the category name becomes
        // "Region".
        var isCategories = !isCategory && property.Length >= categoriesPrefix.Length && property.StartsWith(categoriesPrefix);

        if (!isCategory && !isCategories)
            return null;

        var categoryProperties = schema.GetProps()
            .Where(a => a.Value.TypeKind == (EdmTypeKind.Collection) &&
                        a.Value.ElementType == (categoryType))
            .Select(a => a.Value).ToArray();

        // Prefers the collection property named "categories" and otherwise takes the first
        // collection of category elements.
        var main = categoryProperties.FirstOrDefault(a => a.Name.Is("categories")) ??
                   categoryProperties.FirstOrDefault();

        if (main == null)
            return null;

        var result = new PropDefinition
        {
            Name = property,
            ClrInfo = null,
            EntityTypeName = main.EntityTypeName,
            DefaultAlias = schema.TableName + "." + property
        };

        const string arrayAlias = "cat";

        string categoryName = isCategories ? property.Substring(categoriesPrefix.Length) : property.Substring(categoryPrefix.Length);
        // Doubling single quotes keeps the name inside the SQL string literal, so O'Neil becomes
        // O''Neil.
        categoryName = categoryName.Replace("'", "''");
        
        const string nameColumn = "name";
        const string valueColumn = "value";

        var jsonOpenStatement = $" from OPENJSON ({main.FullColumn}) with([{nameColumn}] nvarchar(850), [{valueColumn}] nvarchar(850)) as {arrayAlias} where {arrayAlias}.{nameColumn} = '{categoryName}'";

        if (isCategory)
        {
            result.EdmType = (EdmCoreModel.Instance.GetString(true));
            result.TypeKind = (EdmTypeKind.Primitive);
            result.Type = (PropertyType.Computed);

            // STRING_AGG joins the values in ascending order. The fallback prepends ", " to each
            // value, and STUFF removes the first two characters, so "a" and "b" give "a, b".
            if (server2017OrHigher)
                result.Expression = $"SELECT STRING_AGG({valueColumn}, ', ') WITHIN GROUP(ORDER BY {valueColumn} asc) {jsonOpenStatement}";
            else
                result.Expression = $"SELECT STUFF((SELECT ', ' + {valueColumn} {jsonOpenStatement} for xml path ('')), 1, 2, '')";
        }
        else if (isCategories)
        {
            result.EdmType = (EdmCoreModel.GetCollection(EdmCoreModel.Instance.GetString(true)));
            result.TypeKind = (EdmTypeKind.Collection);
            result.Type = (PropertyType.Computed);
            // Registering this instance means the JSON array text read back from the column goes
            // through FromColumnValue.
            result.Converter = (this);

            // The fallback STUFF strips four characters, which is the leading separator `", "`.
            // With the surrounding `["` and `"]`, the values a and b give ["a", "b"].
            if (server2017OrHigher)
                result.Expression = $"'[\"' + (SELECT STRING_AGG(STRING_ESCAPE({valueColumn}, 'json'), '\", \"') WITHIN GROUP(ORDER BY {valueColumn} asc) {jsonOpenStatement}) + '\"]'";
            else
                result.Expression = "'[\"' + (SELECT STUFF( (SELECT '\", \"' + STRING_ESCAPE(value, 'json') " + jsonOpenStatement + " for xml path ('')), 1, 4, '')) + '\"]'";
        }

        result.ClauseBuilder =
            new ColumnClauseBuilder((a, s) => { return ColumnClause.DefaultBuilder(result, a, s); });

        return result;
    }

    public object FromColumnValue(object columnValue, PropDefinition propDefinition)
    {
        // Null and any non-string column value yield null instead of being deserialized.
        if (!(columnValue is string value))
            return null;

        return jsonSerializer.Deserialize<string[]>(value);
    }

    public object ToColumnValue(object nativeValue)
    {
        // Always returns null, so values are never converted back into a column value.
        return null;
    }
}

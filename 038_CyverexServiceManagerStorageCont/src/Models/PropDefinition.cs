namespace Cyverex.ServiceManager.Storage.Contracts.Models
{
    using System;
    using System.Reflection;
    using Microsoft.OData.Edm;

    /// <summary>
    /// Describes a OData entity property definition.
    /// </summary>
    /// <seealso cref="object"/>
    public class PropDefinition
    {
        /// <summary>
        /// All members start unset; callers fill in what they need through the setters.
        /// </summary>
        public PropDefinition()
        {
        }

        /// <summary>
        /// Gets or sets the name of the property.
        /// </summary>
        /// <value>The name of the property.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the short name of the column.
        /// </summary>
        /// <value>The short name of the column.</value>
        public string ShortColumn { get; set; }

        /// <summary>
        /// Gets or sets the full name of the column.
        /// </summary>
        /// <value>The full name of the column.</value>
        public string FullColumn { get; set; }

        /// <summary>
        /// Gets or sets the default alias.
        /// </summary>
        /// <value>The default alias.</value>
        public string DefaultAlias { get; set; }

        /// <summary>
        /// Gets or sets the column with alias.
        /// </summary>
        /// <value>The column with alias.</value>
        public string ColumnWithAlias { get; set; }

        /// <summary>
        /// Gets or sets the type of the data.
        /// </summary>
        /// <value>The type of the data.</value>
        public string DataType { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is text column.
        /// </summary>
        /// <value><c>true</c> if this instance is text column; otherwise, <c>false</c>.</value>
        public bool IsTextColumn { get; set; }

        /// <summary>
        /// Gets or sets the CLR information.
        /// </summary>
        /// <value>The CLR (name differ).</value>
        public PropertyInfo ClrInfo { get; set; }

        /// <summary>
        /// Gets or sets the type of the CLR property.
        /// </summary>
        /// <value>The type of the CLR.</value>
        public Type ClrType { get; set; }

        /// <summary>
        /// Gets or sets the default value.
        /// </summary>
        /// <value>The default value.</value>
        public object DefaultValue { get; set; }

        /// <summary>
        /// Gets or sets the type of the property.
        /// </summary>
        /// <value>The type of the property.</value>
        public PropertyType Type { get; set; }

        /// <summary>
        /// Gets or sets the OData type kind.
        /// </summary>
        /// <value>The type kind.</value>
        public EdmTypeKind TypeKind { get; set; }

        /// <summary>
        /// Gets or sets the type of the edm.
        /// </summary>
        /// <value>The type of the edm.</value>
        public IEdmTypeReference EdmType { get; set; }

        /// <summary>
        /// Gets or sets the expanded element type in case of navigational/contained type.
        /// </summary>
        /// <value>The type of the element.</value>
        public IEdmType ElementType { get; set; }

        /// <summary>
        /// Gets or sets the element's properties.
        /// </summary>
        /// <value>The element properties.</value>
        public IEdmProperty[] ElementProps { get; set; }

        /// <summary>
        /// Gets or sets the name of entity type.
        /// </summary>
        /// <value>The name of the entity type.</value>
        public string EntityTypeName { get; set; }

        /// <summary>
        /// Gets or sets the converter.
        /// </summary>
        /// <value>The converter.</value>
        public IValueConverter Converter { get; set; }

        /// <summary>
        /// Gets or sets the generator.
        /// </summary>
        /// <value>The generator.</value>
        public IValueGenerator Generator { get; set; }

        /// <summary>
        /// Gets or sets the column information retrieved by the schema model.
        /// </summary>
        /// <value>The column information.</value>
        public TableColumn ColumnInfo { get; set; }

        /// <summary>
        /// Gets or sets the default DB function that is in charge of the default values.
        /// </summary>
        /// <value>The default value function.</value>
        public string DefaultValueFunction { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is default value column.
        /// </summary>
        /// <value><c>true</c> if this instance is default value column; otherwise, <c>false</c>.</value>
        public bool IsDefaultValueColumn { get; set; } // for defaultValue

        /// <summary>
        /// Gets or sets the expression. Pure SQL.
        /// </summary>
        /// <value>The expression.</value>
        public string Expression { get; set; }

        /// <summary>
        /// Gets or sets the clause builder.
        /// </summary>
        /// <value>The expression.</value>
        public ColumnClauseBuilder ClauseBuilder { get; set; }
    }
}

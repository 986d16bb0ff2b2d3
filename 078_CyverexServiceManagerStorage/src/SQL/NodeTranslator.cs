/*
 * Translates an OData filter query-node tree into SQL Server expression text by visiting each node
 * and returning a string fragment that parents splice together. Property accesses are resolved
 * through an optional name map, then the entity schema's columns, and otherwise into JSON_VALUE or
 * JSON_QUERY paths over JSON columns. A lambda any() becomes EXISTS over OPENJSON, with
 * range-variable references tagged by prefix constants so they can be rewritten to OPENJSON's
 * value column. While the right side of a comparison or the body of any() is translated, the
 * schema property on the other side sits on a stack, so constants can be shaped for nested or
 * key-converted properties. TranslateSingleNode also records which schema columns were resolved
 * and reports one when exactly one was hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Storage.Contracts.Extensions;

namespace Cyverex.ServiceManager.Storage.SQL
{
    /// <summary>
    /// Each Visit override returns the SQL text for one node kind, and recursion goes through
    /// TranslateNode. State lives in instance fields, so calls made during one translation share
    /// the property stack and the column list.
    /// </summary>
    internal class NodeTranslator : QueryNodeVisitor<string>
    {
        /// <summary>
        /// Prepended to a non-resource lambda range variable name so that Visit(AnyNode) can find
        /// the reference in the translated body and replace it with OPENJSON's value column.
        /// </summary>
        private const string nonResourceRangePrefix = "EF94DDE17F1D4F61800C20F60CF5685D";

        /// <summary>
        /// Prepended to resource range variable names other than $it; TranslateProperty checks for
        /// either prefix at the start of a source and reads the property from OPENJSON's value
        /// column instead.
        /// </summary>
        private const string resourceRangePrefix = "2364202CF51749B587F559F370489416";

        /// <summary>
        /// Determines whether complex properties should be cast to their underlaying storage.
        /// In case of JSOn storage, this means that JSON_CAST should be invoked.
        /// </summary>
        private readonly bool castJsonColumns;

        /// <summary>
        /// Should the translated properties be omited from the column source. This is useful for SELECT that have join and you don't want to specifically call the tables (ie. returns * from...). 
        /// Example of a property: Associations would thos just be Id.
        /// </summary>
        private readonly bool noColumnSource;

        /// <summary>
        /// Source of column definitions and property metadata; every lookup on it is
        /// null-conditional except the one in GetJsonFunction.
        /// </summary>
        private readonly Storage.Contracts.Schema.IEntitySchema schema;
        private readonly log4net.ILog logger;
        private readonly Service.Contracts.ITimeZones timeZones;
        /// <summary>
        /// Applied to the right-hand value when the compared property is nested or uses a key
        /// converter.
        /// </summary>
        private readonly Contracts.IKeyConverter keyConverter;
        /// <summary>
        /// Optional overrides from a property name to ready-made SQL; a hit bypasses source
        /// translation and column recording entirely.
        /// </summary>
        private readonly System.Collections.Generic.IDictionary<string, string> propertyMap;
        /// <summary>
        /// Null when columns are not being collected; TranslateSingleNode sets it to a fresh list
        /// and TranslateToText clears it.
        /// </summary>
        private System.Collections.Generic.List<Contracts.Models.SelectedColumn> translatedColumns;

        public NodeTranslator(
            Storage.Contracts.Schema.IEntitySchema schema,
            Contracts.IKeyConverter keyConverter,
            Service.Contracts.ITimeZones timeZones,
            log4net.ILog logger,
            bool castJsonColumns = false,
            bool noColumnSource = false,
            IDictionary<string, string> propertyMap = null)
        {
            this.logger = logger;
            this.schema = schema;
            this.keyConverter = keyConverter;
            this.timeZones = timeZones;
            this.castJsonColumns = castJsonColumns;
            this.noColumnSource = noColumnSource;
            this.propertyMap = propertyMap;
        }

        /// <summary>
        /// Schema properties currently being compared against; pushes and pops are paired through
        /// PushCurrentProperty and PopCurrentProperty.
        /// </summary>
        private System.Collections.Generic.Stack<Contracts.Models.PropDefinition> processingProps = new System.Collections.Generic.Stack<Contracts.Models.PropDefinition>();

        /// <summary>
        /// Left children are parenthesized only when their operator binds strictly looser, and
        /// right children when it binds looser or equally, which keeps left associativity. For
        /// example, And(Or(a,b), c) gives "(a OR b) AND c", and Subtract(a, Subtract(b,c)) gives "a
        /// - (b - c)".
        /// </summary>
        public override string Visit(BinaryOperatorNode node)
        {
            // Convert wrappers are skipped so that the priority check and the schema lookup see
            // the real operand.
            var nodeLeftRaw = QueryNodeExtension.SkipConvertNodes(node.Left);
            var nodeRightRaw = QueryNodeExtension.SkipConvertNodes(node.Right);

            var left = TranslateNode(node.Left);
            if (nodeLeftRaw.Kind == QueryNodeKind.BinaryOperator
                && GetOperatorPriority(((BinaryOperatorNode)nodeLeftRaw).OperatorKind)
                < GetOperatorPriority(node.OperatorKind))
            {
                left = "(" + left + ")";
            }

            // Translating the right side happens while the left property is on the stack, so an
            // enum constant there can ask IsCurrentPropNested whether to emit a name instead of a
            // number.
            var processedProp = PushCurrentProperty(nodeLeftRaw);

            var right = TranslateNode(node.Right);

            PopCurrentProperty(processedProp);

            if (processedProp != null)
            {
                if (processedProp.Type.HasFlag(Contracts.Models.PropertyType.Nested)
                    || processedProp.Converter is Contracts.IKeyConverter)
                {
                    // The key converter turns the already translated right-hand literal into the
                    // form stored for keys.
                    right = keyConverter.ToFilterValue(right);
                }
            }

            if (nodeRightRaw.Kind == QueryNodeKind.BinaryOperator
                && GetOperatorPriority(((BinaryOperatorNode)nodeRightRaw).OperatorKind)
                <= GetOperatorPriority(node.OperatorKind))
            {
                right = "(" + right + ")";
            }

            // Has becomes a flag test, e.g. "(Flags & 4) = 4"; the right operand appears twice.
            if (node.OperatorKind == BinaryOperatorKind.Has)
            {
                return $"({left} & {right}) = {right}";
            }

            // Passing the right text lets a literal null turn = and != into IS and IS NOT.
            return $"{left} {BinaryOperatorNodeToString(node.OperatorKind, right)} {right}";
        }

        public override string Visit(CollectionNavigationNode node)
        {
            return TranslateProperty(node.Source, node.NavigationProperty.Name, node.NavigationProperty.Type);
        }

        public override string Visit(CollectionPropertyAccessNode node)
        {
            return TranslateProperty(node.Source, node.Property.Name, node.Property.Type);
        }

        /// <summary>
        /// Builds an EXISTS subquery over OPENJSON of the collection, filtering on the translated
        /// lambda body.
        /// </summary>
        public override string Visit(AnyNode node)
        {
            // Set when there is no range variable and the body is a bare constant; only then is
            // the body ignored in favour of a plain existence test.
            var listHack = node.CurrentRangeVariable == null && node.Body.Kind == QueryNodeKind.Constant;
            var source = TranslateNode(node.Source);
            var rangeVariableName = node.CurrentRangeVariable == null
                ? null
                : nonResourceRangePrefix + node.CurrentRangeVariable.Name;

            // The collection's own schema property is pushed so that constants in the body are
            // shaped the way the collection's items are stored.
            var processedProp = PushCurrentProperty(node.Source);
            var body = TranslateNode(node.Body);

            PopCurrentProperty(processedProp);

            // A JSON path over a column is reopened as a table, e.g. JSON_QUERY(Data, '$.Tags')
            // becomes OPENJSON(Data, '$.Tags'); a plain column is wrapped whole.
            if (SqlColumnHelper.IsJsonColumn(source))
            {
                source = source.Replace("JSON_QUERY(", "OPENJSON(");
                source = source.Replace("JSON_VALUE(", "OPENJSON(");
            }
            else
            {
                source = "OPENJSON(" + source + ")";
            }


            if (rangeVariableName != null)
            {
                // Example: Tags/any(t: t eq 'a') gives the body "<prefix>t = N'a'", which becomes
                // "value = N'a'", producing EXISTS(SELECT value FROM OPENJSON(Tags) where value =
                // N'a').
                body = body.Replace(rangeVariableName, "value");
            }


            string result = null;
            if (listHack)
            {
                // This is an `any()` call without an argument, super hacky!
                result = $"EXISTS(SELECT value FROM {source})";

                // If the expression is false, we're just inverting it
                if (node.Body is ConstantNode constantNode)
                {
                    // A false constant inverts the test to NOT EXISTS; a true one keeps EXISTS.
                    if (constantNode.Value is bool)
                    {
                        if (!(bool)constantNode.Value)
                        {
                            result = $"NOT {result}";
                        }
                    }
                    else
                    {
                        // Non-boolean constants are only logged, and the plain EXISTS result is
                        // still returned.
                        logger.Warn($"Unhandled constant while processing a lambda {body}");
                    }
                }
            }
            else
            {
                result = $"EXISTS(SELECT value FROM {source} where {body})";
            }

            return result;
        }

        public override string Visit(SingleComplexNode node)
        {
            return TranslateProperty(node.Source, node.Property.Name, node.Property.Type);
        }

        public override string Visit(CollectionConstantNode node)
        {
            // The "null" text is recognised by Visit(InNode) as an empty list.
            if (node.Collection == null || node.Collection.Count == 0)
            {
                return "null";
            }

            // Each item is translated on its own, e.g. (1,2,3) or (N'a',N'b').
            var collection = string.Join(",", node.Collection.Select(x => TranslateNode(x)));
            return "(" + collection + ")";
        }

        public override string Visit(InNode node)
        {
            string left = TranslateNode(node.Left);
            string right = TranslateNode(node.Right);
            if (right == "null")
            {
                // An empty IN list becomes a predicate that never matches.
                return "0 = 1";
            }

            return left + " IN " + right;
        }

        public override string Visit(ConstantNode node)
        {
            // The bare null keyword is what BinaryOperatorNodeToString checks for to choose IS or
            // IS NOT.
            if (node.Value == null)
            {
                return "null";
            }

            // Enum literal text has its quotes trimmed and is parsed case-insensitively; against a
            // non-nested property the numeric value is emitted, e.g. 2, while a nested property
            // gets a quoted name from EnumHelper.ToStringLiteral, falling back to the raw literal
            // text.
            if (node.TypeReference.Definition.TypeKind == EdmTypeKind.Enum)
            {
                var enumType = node.TypeReference.Definition as EdmEnumType;
                if (enumType != null && EnumHelper.TryParseEnum(enumType, node.LiteralText.Trim('\''), true, out long parsedEnumValue))
                {
                    if (IsCurrentPropNested())
                    {
                        string enumValue = null;
                        var edmTypeRef = node.TypeReference as IEdmEnumTypeReference;
                        if (edmTypeRef != null)
                        {
                            enumValue = EnumHelper.ToStringLiteral(edmTypeRef, parsedEnumValue);
                        }

                        if (enumValue == null)
                        {
                            enumValue = node.LiteralText;
                        }

                        return ToStringLiteral(enumValue);
                    }

                    return parsedEnumValue.ToString();
                }

                // When parsing fails, a non-empty ODataEnumValue string is emitted without
                // quoting, and otherwise the literal text is quoted as a string.
                var enumOdataValue = node.Value as ODataEnumValue;
                if (enumOdataValue != null && !string.IsNullOrEmpty(enumOdataValue.Value))
                {
                    return enumOdataValue.Value;
                }

                return ToStringLiteral(node.LiteralText);
            }

            var primitiveKind = node.TypeReference.PrimitiveKind();
            // These kinds keep their OData literal text inside plain single quotes, e.g. a Guid
            // literal becomes '<guid text>'.
            if (primitiveKind == EdmPrimitiveTypeKind.Boolean
                || primitiveKind == EdmPrimitiveTypeKind.Guid
                || primitiveKind == EdmPrimitiveTypeKind.Date
                || primitiveKind == EdmPrimitiveTypeKind.DateTimeOffset)
            {
                return "'" + node.LiteralText + "'";
            }

            if (primitiveKind == EdmPrimitiveTypeKind.String)
            {
                // The parsed value rather than the literal text is used, so OData quote escaping
                // is undone before SQL escaping is applied.
                return ToStringLiteral((string)node.Value);
            }

            if (primitiveKind == EdmPrimitiveTypeKind.Int64)
            {
                // A trailing L suffix is dropped and the value is forced to BIGINT, e.g.
                // 5000000000L gives CAST(5000000000 AS BIGINT).
                return "CAST(" + node.LiteralText.TrimEnd('L') + " AS BIGINT)";
            }

            if (primitiveKind == EdmPrimitiveTypeKind.Binary && node.Value is byte[])
            {
                // Bytes become a hex literal, e.g. {0x0A, 0xFF} gives BitConverter text "0A-FF"
                // and then 0x0AFF.
                return "0x" + BitConverter.ToString(node.Value as byte[]).Replace("-", string.Empty);
            }

            // Remaining kinds, such as other integer or decimal types, are emitted exactly as
            // written in the query.
            return node.LiteralText;
        }

        /// <summary>
        /// Produces a Unicode literal, e.g. O'Brien becomes N'O''Brien'; a null input yields N''.
        /// </summary>
        private static string ToStringLiteral(string s)
        {
            //This steps duplicates single quotes.
            var escaped = s?.Replace("'", "''");
            return "N'" + escaped + "'";
        }

        public override string Visit(ConvertNode node)
        {
            // Type conversions add no SQL; the source is emitted unchanged and SQL Server applies
            // its own conversions.
            return TranslateNode(node.Source);
        }

        public override string Visit(CollectionResourceCastNode node)
        {
            // The cast is treated as one more path step named by the target type's ToString()
            // text.
            return TranslateProperty(node.Source, node.ItemStructuredType.Definition.ToString());
        }

        public override string Visit(CollectionComplexNode node)
        {
            return TranslateProperty(node.Source, node.Property.Name, node.Property.Type);
        }

        public override string Visit(ResourceRangeVariableReferenceNode node)
        {
            // $it is the query's root entity; an empty source makes TranslateProperty resolve the
            // next property as a top-level schema column.
            if (node.Name == "$it")
            {
                return string.Empty;
            }

            // Tagging other resource range variables makes TranslateProperty read their properties
            // with JSON_VALUE(value, '$.name').
            return resourceRangePrefix + node.Name;
        }

        public override string Visit(NonResourceRangeVariableReferenceNode node)
        {
            return nonResourceRangePrefix + node.Name;
        }

        public override string Visit(SingleResourceCastNode node)
        {
            return TranslateProperty(node.Source, node.StructuredTypeReference.Definition.ToString());
        }

        public override string Visit(SingleValueCastNode node)
        {
            return TranslateProperty(node.Source, node.TypeReference.Definition.ToString());
        }

        public override string Visit(SingleNavigationNode node)
        {
            return TranslateProperty(node.Source, node.NavigationProperty.Name, node.NavigationProperty.Type);
        }

        /// <summary>
        /// A call without a source is a standalone function; a call bound to a source is resolved
        /// as a property of that source named after the function.
        /// </summary>
        public override string Visit(SingleResourceFunctionCallNode node)
        {
            if (node.Source == null)
            {
                return TranslateFunction(node.Name, node.Parameters);
            }

            return TranslateProperty(node.Source, node.Name);
        }

        public override string Visit(SingleValueFunctionCallNode node)
        {
            if (node.Source == null)
            {
                return TranslateFunction(node.Name, node.Parameters);
            }

            return TranslateProperty(node.Source, node.Name);
        }

        public override string Visit(CollectionFunctionCallNode node)
        {
            if (node.Source == null)
            {
                return TranslateFunction(node.Name, node.Parameters);
            }

            return TranslateProperty(node.Source, node.Name);
        }

        public override string Visit(CollectionResourceFunctionCallNode node)
        {
            if (node.Source == null)
            {
                return TranslateFunction(node.Name, node.Parameters);
            }

            return TranslateProperty(node.Source, node.Name);
        }

        public override string Visit(SingleValueOpenPropertyAccessNode node)
        {
            return TranslateProperty(node.Source, node.Name, node.TypeReference);
        }

        public override string Visit(CollectionOpenPropertyAccessNode node)
        {
            return TranslateProperty(node.Source, node.Name, node.CollectionType);
        }

        public override string Visit(SingleValuePropertyAccessNode node)
        {
            // JSON_QUERY returns NULL for scalar values in SQL Server, so a scalar property read
            // through a complex source must use JSON_VALUE.
            var property = TranslateProperty(node.Source, node.Property.Name, node.Property.Type);

            if (node.Source is SingleComplexNode
                && SqlColumnHelper.IsJsonQuery(property))
            {
                // There seem to be some magic to global replacer since here node.Source is 
                // converted to JSON_QUERY but the rest of properties needs JSON_VALUE.
                property = property.Replace("JSON_QUERY", "JSON_VALUE");
            }

            return property;
        }

        public override string Visit(ParameterAliasNode node)
        {
            // Aliases such as @p are emitted as written.
            return node.Alias;
        }

        public override string Visit(NamedFunctionParameterNode node)
        {
            return TranslateNode(node.Value);
        }

        public override string Visit(SearchTermNode node)
        {
            return node.Text;
        }

        /// <summary>
        /// Negate maps to "-" and Not maps to "NOT"; constants and search terms are not
        /// parenthesized, so the output reads "NOT true" or "- 5", and everything else is wrapped,
        /// e.g. NOT(a = 1).
        /// </summary>
        public override string Visit(UnaryOperatorNode node)
        {
            string op = null;
            if (node.OperatorKind == UnaryOperatorKind.Negate)
            {
                op = "-";
            }

            if (node.OperatorKind == UnaryOperatorKind.Not)
            {
                op = "NOT";
            }

            if (node.Operand.Kind == QueryNodeKind.Constant || node.Operand.Kind == QueryNodeKind.SearchTerm)
            {
                return op + " " + TranslateNode(node.Operand);
            }

            return op + "(" + TranslateNode(node.Operand) + ")";
        }

        /// <summary>
        /// Used for all recursion; it does not touch translatedColumns, so nested properties add to
        /// the list of the current entry call.
        /// </summary>
        private string TranslateNode(QueryNode node)
        {
            return node.Accept(this);
        }

        /// <summary>
        /// Entry point for plain text; clearing the list turns off column recording.
        /// </summary>
        internal string TranslateToText(QueryNode node)
        {
            this.translatedColumns = null;
            return node.Accept(this);
        }
        /// <summary>
        /// Entry point that also reports a column: Column is set only when exactly one schema
        /// column was resolved, so "A add B" touching two columns leaves it null.
        /// </summary>
        internal TranslatedSingleNode TranslateSingleNode(SingleValueNode node)
        {
            this.translatedColumns = new List<Contracts.Models.SelectedColumn>();
            TranslatedSingleNode result = new TranslatedSingleNode()
            {
                Expression = node.Accept(this),
            };
            
            if(this.translatedColumns.Count() == 1)
            {
                result.Column = this.translatedColumns.First();
            }

            return result;
        }

        /// <summary>
        /// Resolution order: a propertyMap hit, then an empty source as a top-level column,
        /// extending an existing JSON path, a range variable, a complex source, and finally a
        /// schema nested column or a dotted fallback. The source is translated first, so a path
        /// a/b/c is built from the root outward.
        /// </summary>
        private string TranslateProperty(QueryNode node, string propertyName, IEdmTypeReference propType = null)
        {
            propertyName = propertyName.Trim();
            if (this.propertyMap != null && this.propertyMap.TryGetValue(propertyName, out string mappedName))
            {
                return mappedName;
            }

            var source = TranslateNode(node);
            source = source.Trim();

            string result;

            // Resolve sql column
            if (string.IsNullOrEmpty(source))
            {
                var sqlColumn = this.GetColumn(propertyName);
                if(sqlColumn != null && this.translatedColumns != null)
                {
                    this.translatedColumns.Add(sqlColumn);
                }

                // Without a schema column, the bare property name is used.
                result = sqlColumn?.SelectClauseItem ?? propertyName;

                // Complex properties with a declared DataType are wrapped, e.g. CAST(<column> as
                // <DataType>).
                if (this.castJsonColumns)
                {
                    var dataProp = this.schema?.GetProperty(propertyName);
                    if (dataProp != null
                        && dataProp.Type.HasFlag(Storage.Contracts.Models.PropertyType.Complex)
                        && dataProp.DataType != null)
                    {
                        result = $"CAST({result} as {dataProp.DataType})";
                    }
                }
            }
            // Resolve JSON property (from array)
            else if (SqlColumnHelper.IsJsonColumn(source) && source.EndsWith("')"))
            {
                // We have a property path in the format of {root}.property.{child}.{leaf}...
                // Nested property is processed one level at a time, so we need to check if the path 
                // has been extended already and just append the leaf.
                int indexOfRoot = source.IndexOf("'$.");
                // Example: source JSON_QUERY(Data, '$.Address') with property City gives the new
                // path Address.City. The JSON function is chosen again for the leaf, so the result
                // can be JSON_VALUE(<expression>, '$.Address.City'), where the expression is the
                // one GetJsonExpression extracts from the source.
                if (indexOfRoot != -1)
                {
                    string newPath = source.Substring(indexOfRoot + "'$.".Length).TrimEnd('\'', ')') + "." + propertyName;
                    string jsonExpression = SqlColumnHelper.GetJsonExpression(source);
                    result = GetJsonFunction(newPath, propType) + "(" + jsonExpression + ", '$." + newPath + "')";
                }
                else
                {
                    // Without a '$. marker, the property is inserted before the closing "')" of
                    // the existing path.
                    result = source.Replace("')", "." + propertyName + "')");
                }
            }
            // Resolve range
            else if (source.StartsWith(resourceRangePrefix) || source.StartsWith(nonResourceRangePrefix))
            {
                // Range properties are read from OPENJSON's value column, e.g. JSON_VALUE(value,
                // '$.Name').
                result = GetJsonFunction(propertyName, propType) + "(value, '$." + propertyName + "')";
            }
            else if (node is SingleComplexNode)
            {
                // A complex source is itself JSON, so the property is read from it by path.
                result = $"{GetJsonFunction(propertyName, propType)}({source}, '$.{propertyName}')";
            }
            else
            {
                // The schema is asked for a nested column whose name combines the source and the
                // property; if there is none, a dotted "source.property" reference is used.
                var nestedColumn = this.GetColumn(Cyverex.ServiceManager.Schema.Contracts.Constants.PropName.MakeNested(source, propertyName));
                if (nestedColumn != null)
                {
                    result = nestedColumn?.SelectClauseItem;
                    if (this.translatedColumns != null)
                    {
                        this.translatedColumns.Add(nestedColumn);
                    }
                }
                else
                {
                    result = source + "." + propertyName;
                }
            }

            return result;
        }

        private Storage.Contracts.Models.SelectedColumn GetColumn(string propertyName)
        {
            // noColumnSource selects the column form without a table qualifier; otherwise the
            // fully qualified column is used.
            return this.noColumnSource ? this.schema?.GetNoSourceColumn(propertyName) : this.schema?.GetFullColumn(propertyName);
        }

        private string GetJsonFunction(string property, IEdmTypeReference propType = null)
        {
            // Collections and structured types need JSON_QUERY, which returns objects and arrays;
            // scalars need JSON_VALUE. Without an EDM type, the schema decides by property name.
            if ((propType != null && (propType.IsCollection() || propType.IsStructured()))
                || (propType == null && this.schema.FindIfComplexProperty(property)))
            {
                return "JSON_QUERY";
            }
            else
            {
                return "JSON_VALUE";
            }
        }

        /// <summary>
        /// Makes LIKE wildcards literal, e.g. 50%_off becomes 50[%][_]off. '[' is replaced first;
        /// doing it later would re-escape the brackets added for % and _.
        /// </summary>
        private string EscapePatern(string patern)
        {
            return patern
                .Replace("[", "[[]")
                .Replace("%", "[%]")
                .Replace("_", "[_]");
        }

        /// <summary>
        /// Builds a LIKE test from a property and a value; fewer than two arguments throws
        /// NotSupportedException. Example: startswith(Name,'ab_') gives the value N'ab_', then ab_,
        /// then ab[_], and finally "Name LIKE N'ab[_]%'".
        /// </summary>
        private string TranslateWildcardFunction(string template, IEnumerable<QueryNode> nodes)
        {
            if (nodes.Count() < 2)
            {
                throw new NotSupportedException();
            }

            var toTranslate = TranslateNode(nodes.ElementAt(1));

            var rawPropertyNode = nodes.First();
            if (rawPropertyNode is SingleValueNode)
            {
                // Only a direct property access, after Convert wrappers are skipped, is looked up
                // in the schema by name.
                var rawProp = QueryNodeExtension.SkipConvertNodes(rawPropertyNode) as SingleValuePropertyAccessNode;
                Contracts.Models.PropDefinition prop = null;
                if (rawProp != null)
                {
                    prop = this.schema?.GetProperty(rawProp.Property.Name);
                }

                if (prop != null && (prop.Type.HasFlag(Storage.Contracts.Models.PropertyType.Nested) || prop.Converter is Contracts.IKeyConverter))
                {
                    // Same key conversion as in Visit(BinaryOperatorNode), applied before the
                    // quotes are stripped.
                    toTranslate = this.keyConverter.ToFilterValue(toTranslate);
                }
            }

            var propertyToTranslate = this.TranslateNode(rawPropertyNode);

            // Quotes are stripped before wildcard escaping because the template supplies its own
            // N'...' around the value.
            toTranslate = ToLiteralContent(toTranslate);
            toTranslate = EscapePatern(toTranslate);

            return string.Format(template, propertyToTranslate, toTranslate);
        }

        /// <summary>
        /// Returns the inside of an N'...' or '...' literal when every inner quote is already
        /// doubled, e.g. N'O''Brien' gives O''Brien. Any other text, such as a column reference or
        /// N'a'b', has every quote doubled instead.
        /// </summary>
        private static string ToLiteralContent(string translated)
        {
            int start = translated.StartsWith("N'") ? 2 : translated.StartsWith("'") ? 1 : -1;
            if (start > 0 && translated.Length > start && translated.EndsWith("'"))
            {
                var inner = translated.Substring(start, translated.Length - start - 1);
                if (!inner.Replace("''", string.Empty).Contains('\''))
                {
                    return inner;
                }
            }

            return translated.Replace("'", "''");
        }

        /// <summary>
        /// {0} receives the property and {1} the operand. Example: band(Flags, 6) gives "(Flags
        /// &amp; 6) = 6", which holds when all the bits are set, while bor gives "(Flags &amp; 6)
        /// != 0", which holds when any of them is set.
        /// </summary>
        private string TranslateBitwiseFunction(string template, IEnumerable<QueryNode> nodes)
        {
            if (nodes.Count() < 2)
            {
                throw new NotSupportedException();
            }

            var operand = this.TranslateNode(nodes.ElementAt(1));
            var propertyToTranslate = this.TranslateNode(nodes.First());
            return string.Format(template, propertyToTranslate, operand);
        }

        /// <summary>
        /// Special names are matched case-insensitively; anything unmatched, or a special form
        /// whose conditions fail, falls through to the generic NAME(arg1,arg2) form.
        /// </summary>
        private string TranslateFunction(string functionName, IEnumerable<QueryNode> nodes)
        {
            if (string.Compare(functionName, "band", ignoreCase: true) == 0)
            {
                return TranslateBitwiseFunction("({0} & {1}) = {1}", nodes);
            }
            if (string.Compare(functionName, "bor", ignoreCase: true) == 0)
            {
                return TranslateBitwiseFunction("({0} & {1}) != 0", nodes);
            }
            if (string.Compare(functionName, "startswith", ignoreCase: true) == 0)
            {
                return TranslateWildcardFunction("{0} LIKE N'{1}%'", nodes);
            }
            if (string.Compare(functionName, "endswith", ignoreCase: true) == 0)
            {
                return TranslateWildcardFunction("{0} LIKE N'%{1}'", nodes);
            }
            if (string.Compare(functionName, "contains", ignoreCase: true) == 0)
            {
                return TranslateWildcardFunction("{0} LIKE N'%{1}%'", nodes);
            }

            if (string.Compare(functionName, "date", ignoreCase: true) == 0 && nodes.Any())
            {
                return "CAST(" + TranslateNode(nodes.First()) + " as DATE)";
            }

            // The second argument must be a constant type name that
            // PropertyExtension.ToSqlDataType maps to a SQL type; otherwise the generic CAST(a,b)
            // form is produced.
            if (string.Compare(functionName, "cast", ignoreCase: true) == 0 && nodes.Count() == 2)
            {
                if (nodes.Skip(1).First() is ConstantNode constant)
                {
                    var constantToSql = PropertyExtension.ToSqlDataType(constant.LiteralText);
                    if (!string.IsNullOrEmpty(constantToSql))
                    {
                        return $"CAST({TranslateNode(nodes.First())} as {constantToSql})";
                    }
                }
            }

            if (string.Compare(functionName, "getDate", ignoreCase: true) == 0
                || string.Compare(functionName, "cyverex.graph.getDate", ignoreCase: true) == 0)
            {
                // With no arguments this falls through to the generic form, e.g. getDate() becomes
                // GETDATE().
                if (nodes.Any())
                {
                    // A time zone is read only when exactly two arguments are given; a literal
                    // null zone means the plain date cast.
                    var timeZone = nodes.Count() == 2 ? TranslateNode(nodes.Last()) : null;
                    if (timeZone == null || timeZone.Equals("null", StringComparison.OrdinalIgnoreCase))
                    {
                        return "CAST(" + TranslateNode(nodes.First()) + " as DATE)";
                    }
                    else
                    {
                        if (timeZone.StartsWith("N'"))
                        {
                            // The N' prefix and surrounding quotes are removed to leave the bare
                            // zone name for the timeZones lookup.
                            timeZone = timeZone.Substring(2);
                        }

                        timeZone = timeZone.Trim('\'');
                        var negatedOffset = this.timeZones.GetNegatedOffset(timeZone);
                        // The value is stamped with the negated offset from timeZones, switched to
                        // +00:00, and then reduced to a date.
                        return $"CONVERT(date, SWITCHOFFSET(TODATETIMEOFFSET({TranslateNode(nodes.First())}, '{negatedOffset}'), '+00:00'))";
                    }
                }
            }

            string parameters = string.Empty;

            // Arguments are comma-joined in order, with no separator before the first.
            foreach (var node in nodes)
            {
                parameters +=
                    (string.IsNullOrEmpty(parameters) ? null : ",")
                    + TranslateNode(node);
            }

            string translated = TranslateFunctionName(functionName) + '(' + parameters + ")";
            // trim maps to "LTRIM(RTRIM", so one extra closing parenthesis balances it: trim(Name)
            // gives LTRIM(RTRIM(Name)). Like the switch below, this match is case-sensitive.
            if (functionName == "trim")
            {
                translated += ")";
            }

            return translated;
        }

        /// <summary>
        /// Only these exact lowercase names are renamed; any other name is upper-cased, e.g. length
        /// gives LENGTH.
        /// </summary>
        private static string TranslateFunctionName(string functionName)
        {
            string translation;
            switch (functionName)
            {
                case "toupper":
                    translation = "UPPER";
                    break;
                case "tolower":
                    translation = "LOWER";
                    break;
                case "indexof":
                    translation = "INDEX_OF";
                    break;
                case "trim":
                    translation = "LTRIM(RTRIM";
                    break;
                default:
                    translation = functionName.ToUpper();
                    break;
            }

            return translation;
        }

        /// <summary>
        /// The null check ignores case, so both null and NULL select IS or IS NOT; kinds not
        /// listed, including Has, which is handled earlier, give null.
        /// </summary>
        private string BinaryOperatorNodeToString(BinaryOperatorKind operatorKind, string rightNode)
        {
            switch (operatorKind)
            {
                case BinaryOperatorKind.Equal:
                    if (!string.IsNullOrEmpty(rightNode) && rightNode.Equals("null", System.StringComparison.OrdinalIgnoreCase))
                    {
                        return "IS";
                    }
                    return "=";
                case BinaryOperatorKind.NotEqual:
                    if (!string.IsNullOrEmpty(rightNode) && rightNode.Equals("null", System.StringComparison.OrdinalIgnoreCase))
                    {
                        return "IS NOT";
                    }
                    return "!=";
                case BinaryOperatorKind.GreaterThan:
                    return ">";
                case BinaryOperatorKind.GreaterThanOrEqual:
                    return ">=";
                case BinaryOperatorKind.LessThan:
                    return "<";
                case BinaryOperatorKind.LessThanOrEqual:
                    return "<=";
                case BinaryOperatorKind.And:
                    return "AND";
                case BinaryOperatorKind.Or:
                    return "OR";
                case BinaryOperatorKind.Add:
                    return "+";
                case BinaryOperatorKind.Subtract:
                    return "-";
                case BinaryOperatorKind.Multiply:
                    return "*";
                case BinaryOperatorKind.Divide:
                    return "/";
                case BinaryOperatorKind.Modulo:
                    return "%";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Higher numbers bind tighter, and Has binds tightest; unlisted kinds get -1, so as
        /// children they are always parenthesized.
        /// </summary>
        private int GetOperatorPriority(BinaryOperatorKind operatorKind)
        {
            switch (operatorKind)
            {
                case BinaryOperatorKind.Or:
                    return 1;
                case BinaryOperatorKind.And:
                    return 2;
                case BinaryOperatorKind.Equal:
                case BinaryOperatorKind.NotEqual:
                case BinaryOperatorKind.GreaterThan:
                case BinaryOperatorKind.GreaterThanOrEqual:
                case BinaryOperatorKind.LessThan:
                case BinaryOperatorKind.LessThanOrEqual:
                    return 3;
                case BinaryOperatorKind.Add:
                case BinaryOperatorKind.Subtract:
                    return 4;
                case BinaryOperatorKind.Multiply:
                case BinaryOperatorKind.Divide:
                case BinaryOperatorKind.Modulo:
                    return 5;
                case BinaryOperatorKind.Has:
                    return 6;
            }

            return -1;
        }

        /// <summary>
        /// Only direct single or collection property accesses are looked up. The definition is
        /// returned only if it was pushed, so a caller pops exactly what it pushed and the stack
        /// stays balanced.
        /// </summary>
        private Contracts.Models.PropDefinition PushCurrentProperty(QueryNode node)
        {
            Contracts.Models.PropDefinition schemeProp = null;
            if (node is SingleValuePropertyAccessNode singleProp && singleProp.Property?.Name != null)
            {
                schemeProp = this.schema?.GetProperty(singleProp.Property.Name);
            }
            else if (node is CollectionPropertyAccessNode collectionProp && collectionProp.Property?.Name != null)
            {
                schemeProp = this.schema?.GetProperty(collectionProp.Property.Name);
            }

            if (schemeProp != null)
            {
                this.processingProps.Push(schemeProp);
            }

            return schemeProp;
        }

        private void PopCurrentProperty(Contracts.Models.PropDefinition prop)
        {
            if (prop != null)
            {
                this.processingProps.Pop();
            }
        }

        /// <summary>
        /// TryPeek leaves result null when the stack is empty, so callers get null outside any
        /// comparison.
        /// </summary>
        private Contracts.Models.PropDefinition GetCurrentProperty()
        {
            this.processingProps.TryPeek(out var result);
            return result;
        }


        /// <summary>
        /// Without a current property there is nothing nested to match, so enum constants default
        /// to numeric output.
        /// </summary>
        private bool IsCurrentPropNested()
        {
            var scheme = GetCurrentProperty();
            if (scheme == null)
            {
                return false;
            }

            return scheme.Type.HasFlag(Storage.Contracts.Models.PropertyType.Nested);
        }
    }
}

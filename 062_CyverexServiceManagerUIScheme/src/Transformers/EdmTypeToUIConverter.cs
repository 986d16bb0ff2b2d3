/*
 * Turns OData EDM property definitions, their annotations and an optional current object into UI
 * scheme components for forms. FromGeneralProperties renders primitive and enum properties as
 * fields or dropdowns. FromComplexProperties and TransformComplexProperty handle nested complex
 * and navigation properties, either as a type chooser or through TransformStructuredType.
 * TransformStructuredType then calls FromGeneralProperties, TransformPrimitiveMultivalueProperties
 * and TransformChildComplexProperties for the nested type, so nesting is handled by recursion.
 * Complex collections become tables and soft links become link components; each component those
 * methods emit gets padding from AddDefaultStyles. A null graph object means a form for a new
 * object, which changes which properties are shown and how form order is computed.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Commands;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Custom;
using Cyverex.ServiceManager.UIScheme.Core.Exceptions;
using Cyverex.ServiceManager.UIScheme.Core.Lists;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Core.Surfaces;
using Cyverex.ServiceManager.UIScheme.Core.Utilities;
using Cyverex.ServiceManager.UIScheme.Extentions;
using Cyverex.ServiceManager.UIScheme.Schemes;
using Cyverex.ServiceManager.UIScheme.Schemes.Parts;
using Cyverex.ServiceManager.UIScheme.Transformers.FormControlTransformers;
using Microsoft.OData.Edm;
using MoreLinq;
using Newtonsoft.Json.Linq;
using Resources = Cyverex.ServiceManager.UIScheme.Schemes.Resources;

namespace Cyverex.ServiceManager.UIScheme.Transformers;

partial class EdmTypeToUIConverter : IEdmTypeToUIConverter
{
    /// <summary>
    /// Upper bound on table columns for a complex collection. Columns are first ordered by their
    /// grid position annotation, so only the five lowest positions survive the Take.
    /// </summary>
    private const int MaxComplexColumnCount = 5;

    /// <summary>
    /// Schema source used to resolve types by full name, walk type hierarchies, find entity paths
    /// for navigation targets and list a type's properties.
    /// </summary>
    private readonly ISchema edmScheme;

    /// <summary>
    /// Type resolved once in the constructor and used by FromComplexProperties and
    /// TransformChildComplexProperties to route soft-link properties to link components instead of
    /// nested forms.
    /// </summary>
    readonly IEdmStructuredType softLinkType;

    /// <summary>
    /// Builds the object schema of a navigation target; FromComplexProperties uses that schema's
    /// annotations in place of the parent's for the target's fields.
    /// </summary>
    private readonly IUIObjectSchemaFactory objectSchemaFactory;

    /// <summary>
    /// Chooses a transformer from a primitive kind and an optional custom transformer type;
    /// FromPrimitiveProperty returns null when it yields none.
    /// </summary>
    private readonly PrimitivePropertyTransformersSet primitivePropertyTransformersSet;

    /// <summary>
    /// Supplies enum members, parsed enum values and display text, including overrides taken from
    /// possible-values annotations.
    /// </summary>
    private readonly IEnumTypeConverter enumTypeConverter;

    /// <summary>
    /// Stores the collaborators and resolves the soft-link structured type by its full name; when
    /// edmScheme is null the null-conditional leaves that type null.
    /// </summary>
    public EdmTypeToUIConverter(ISchema edmScheme,
        IEnumTypeConverter enumTypeConverter,
        IUIObjectSchemaFactory objectSchemaFactory,
        PrimitivePropertyTransformersSet primitivePropertyTransformersSet)
    {
        this.edmScheme = edmScheme;
        this.enumTypeConverter = enumTypeConverter;
        this.objectSchemaFactory = objectSchemaFactory;
        this.primitivePropertyTransformersSet = primitivePropertyTransformersSet;
        this.softLinkType = edmScheme?.GetStructuredType("cyverex.graph.softLink");
    }

    /// <summary>
    /// Reduces a dependency annotation to a "property==value" condition string built from the first
    /// entry only; any further entries are ignored. For example, a first entry whose GetName gives
    /// "mode" and whose "value" is "advanced" yields "mode==advanced".
    /// </summary>
    private static string DependsOnToStr(GraphObject[] deps)
    {
        // A missing or empty annotation gives null, which leaves DependsOn unset on the component.
        if (deps is null || deps.Length < 1)
        {
            return null;
        }
    
        var d = deps[0];
        var prop = d.GetName();
        var val = d.Get("value");

        return $"{prop}=={val}"; 
    }

    /// <summary>
    /// For each primitive or enum property, gathers annotation settings (default, read-only,
    /// required, confidential, label, tooltip, format, pattern, decorators), picks a field or
    /// dropdown and sets style, order, dependency and format on it. Properties of any other type
    /// kind add nothing, and a property whose transformer returns null is dropped too.
    /// </summary>
    public IEnumerable<UIComponent> FromGeneralProperties(
        IUISchemeContext context,
        IEdmStructuredType structuredType, 
        IEnumerable<IEdmProperty> properties, 
        effectiveAnnotation[] propertyAnnotations,
        GraphObject graphObject,
        bool forceReadOnly = false)
    {
        var components = new List<UIComponent>();

        // When the context names a concrete OData type other than the declared one, such as a
        // derived type, annotations are looked up against that type; if the schema does not know
        // the name, the declared type is kept.
        if (!string.IsNullOrEmpty(context.ODataType) && structuredType.FullTypeName() != context.ODataType)
        {
            var candidateType = this.edmScheme.GetStructuredType(context.ODataType);
            structuredType = candidateType ?? structuredType;
        }

        foreach (var property in properties)
        {
            UIComponent component = null;
            
            // The effective annotation may be null; every setting below then falls back to its
            // default, so the property is editable, optional, not confidential and labelled from
            // its own name.
            var effectiveAnnotation = property.GetPropertyAnnotation(structuredType, propertyAnnotations);
            var defaultValue = effectiveAnnotation?.Get<string>(ShortTerms.DefaultValue);
            // propertyValue keeps the raw object value so the primitive branch can tell whether
            // the default string must be parsed; valueOrDefault falls back to the annotation's
            // default text.
            var propertyValue = graphObject?.Get(property.Name);
            var valueOrDefault = graphObject?.Get(property.Name) ?? defaultValue;

            var possibleValueOverriding = effectiveAnnotation?.GetPossibleValues();

            // A caller-forced read-only flag, such as a read-only parent section, overrides the
            // annotation.
            var isReadOnly = forceReadOnly || (effectiveAnnotation?.Get(ShortTerms.ReadOnly, false) ?? false); 
            
            // For read-only properties with a possible-values override, the stored value is
            // swapped for its display text before any component is built, so the field shows the
            // friendly text; boolean values are left as they are.
            if (isReadOnly && possibleValueOverriding != null && valueOrDefault is not bool)
            {
                valueOrDefault = this.enumTypeConverter.GetDisplayValue(valueOrDefault, possibleValueOverriding);
            }

            var isRequired = effectiveAnnotation?.Get(ShortTerms.Required, false) ?? false;

            var isConfidential =
                effectiveAnnotation?.Get(ShortTerms.Confidential, false) ?? false;

            var displayName = effectiveAnnotation?.Get<string>(ShortTerms.DisplayName, null)
                              ?? StringUtils.ToDisplayName(property.Name);

            var tooltip = effectiveAnnotation?.Get<string>(ShortTerms.Tooltip, null);

            // An explicit FormatValue annotation wins; otherwise a TimeSpan value gets the
            // "duration" format, and any other value has no format.
            var format = effectiveAnnotation?.Get<string>(ShortTerms.FormatValue, null)
                         ?? (valueOrDefault?.GetType() == typeof(TimeSpan) ? "duration" : null);
            
            var dependsOn = DependsOnToStr(effectiveAnnotation?.Get<GraphObject[]>(ShortTerms.DependsOn));
            
            var placeholder = effectiveAnnotation?.Get<string>(ShortTerms.Placeholder);

            // The pattern comes from the property annotation first, then from an instance
            // annotation on the graph object keyed by the property name and the Pattern term.
            var pattern = effectiveAnnotation?.Get<string>(ShortTerms.Pattern)
                          ?? graphObject?.Get<string>($"{property.Name}@cyverex.schema.{ShortTerms.Pattern}", null);

            var nullValueDecorator = effectiveAnnotation?.Get<string>(ShortTerms.NullValueDecorator);
            var decorateAsMultiline = effectiveAnnotation?.Get<bool?>(ShortTerms.DecorateAsMultiline);

            // A property is skipped only when all four fail: not a graph context, read-only, an
            // existing object, and no value or default. So empty read-only fields are hidden on
            // existing objects, while new-object forms (graphObject null) show them.
            if (context.IsGraph || !isReadOnly || graphObject is null || valueOrDefault != null)
            {
                var valueDecorator = effectiveAnnotation?.Get<string>(ShortTerms.ValueDecorator);
                // The ValueDecorator annotation names a transformer type; Type.GetType is tried
                // with the name as given and then inside the FormControlTransformers namespace. If
                // neither resolves, null is passed and the transformer set chooses by primitive
                // kind alone.
                var valueDecoratorType = !string.IsNullOrWhiteSpace(valueDecorator) ? Type.GetType(valueDecorator) ?? Type.GetType($"Cyverex.ServiceManager.UIScheme.Transformers.FormControlTransformers.{valueDecorator}") : null;

                if (property.Type.Definition is IEdmPrimitiveType primitiveType)
                {
                    var kind = primitiveType.PrimitiveKind;

                    // Default text is parsed into a typed value only when the object has no value
                    // and the kind is not String; string defaults stay as text. For example, an
                    // Int32 property with default "10" gets the value ParseDefaultValue returns
                    // for "10".
                    if (propertyValue == null && !string.IsNullOrWhiteSpace(defaultValue) &&
                        kind != EdmPrimitiveTypeKind.String)
                    {
                        valueOrDefault = property.Type.ParseDefaultValue(defaultValue);
                    }

                    // The real value of a confidential property never reaches the component. It
                    // becomes "" when the graph object's "<name>@confidential" instance annotation
                    // says present, else null, so the UI can tell a stored secret from an unset
                    // one.
                    if (isConfidential)
                    {
                        valueOrDefault = graphObject != null &&
                                         graphObject.Get<valuePresence>($"{property.Name}@confidential",
                                             valuePresence.absent) == valuePresence.present
                            ? ""
                            : null;
                    }
                
                    // hideLabel is always false here; the result is null when no transformer
                    // exists for the kind and the optional decorator type.
                    component = FromPrimitiveProperty(
                        context,
                        property.Name,
                        displayName,
                        kind,
                        isRequired,
                        isReadOnly,
                        false,
                        isConfidential,
                        tooltip,
                        placeholder,
                        pattern,
                        valueOrDefault,
                        valueDecoratorType
                        );

                    // Format and null-value decorator are set on text fields only together, when a
                    // format exists; IsMultiline is always assigned, even as null, and the pattern
                    // only when non-blank.
                    if (component is TextField tf)
                    {
                        if (!string.IsNullOrWhiteSpace(format))
                        {
                            tf.FormatValue = format;
                            tf.NullValueDecorator = nullValueDecorator;
                        }

                        tf.IsMultiline = decorateAsMultiline;
                        
                        if (!string.IsNullOrWhiteSpace(pattern))
                        {
                            tf.Pattern = pattern;
                        }
                    }
                    
                }
                else if (property.Type.Definition is IEdmEnumType enumType)
                {
                    // Read-only enums are rendered as text through FromReadOnlyEnumType; editable
                    // ones become a dropdown through FromEnumType.
                    if (isReadOnly)
                    {
                        component =
                            FromReadOnlyEnumType(
                                context,
                                enumType,
                                property.Name,
                                displayName,
                                isRequired,
                                isReadOnly,
                                false,
                                isConfidential,
                                tooltip,
                                null,
                                valueOrDefault,
                                possibleValueOverriding);
                    }
                    else
                    {
                        component = FromEnumType(context, property.Name, displayName, enumType, isRequired, tooltip, valueOrDefault, format, possibleValueOverriding);
                    }
                }
            
                // AddDefaultStyles runs before the schedule check, which guarantees Style is
                // non-null when Display is set on it.
                if (component != null)
                {
                    components.Add(this.AddDefaultStyles(context, component));
                    // On the continuous schedule type the objectType field still belongs to the
                    // form, but it is hidden.
                    if (context.ODataType == "cyverex.graph.continuousSchedule" && property.Name == "objectType")
                    {
                        component.Style.Display = Display.None;
                    }

                    if (context.UseFormAnnotations)
                    {
                        // The admin form order depends on whether the object is new; a missing
                        // annotation gives long.MaxValue, which sorts the field after every
                        // ordered one.
                        component.FormOrder = effectiveAnnotation?.GetAdminFormOrder(graphObject is null) ?? long.MaxValue;
                    }
                }

                if (component != null)
                {
                    // The list holds the same instance, so these late assignments still reach the
                    // added component. FormatValue is assigned even when null, replacing whatever
                    // the transformer set.
                    component.DependsOn = dependsOn;
                    component.FormatValue = format;
                }
            }
        }

        return components;
    }


    /// <summary>
    /// Shared entry point for single-value fields, used by the general, read-only enum and
    /// collection paths. It returns null when the transformer set has nothing for this kind and
    /// custom type; otherwise the transformer builds the whole component.
    /// </summary>
    public UIComponent FromPrimitiveProperty(
        IUISchemeContext context,
        string name,
        string displayName,
        EdmPrimitiveTypeKind primitiveKind,
        bool isRequired,
        bool? isReadonly,
        bool hideLabel,
        bool? isConfidential,
        string tooltip,
        string placeholder,
        string pattern,
        object propertyValue,
        Type customConverterType = null)
    {
        var transformer = this.primitivePropertyTransformersSet.GetTransformer(primitiveKind, customConverterType);
        
        if (transformer == null)
        {
            return null;
        }
        
        return transformer.Create(
            context,
            name,
            displayName,
            primitiveKind,
            isRequired,
            isReadonly,
            hideLabel,
            isConfidential,
            tooltip,
            placeholder,
            pattern,
            propertyValue);
    }

    /// <summary>
    /// Builds the model binding path of a field. Outside a nested complex context, or when the
    /// complex path is blank, it is just the name. If the complex path has exactly Level + 1
    /// dot-separated segments it is returned as is; otherwise the name is appended. Example: path
    /// "settings.options" with Level 1 gives "settings.options"; with Level 0 it gives
    /// "settings.options.name" for name "name".
    /// </summary>
    public static string MakePath(
        IUISchemeContext context,
        string name)
    {
        if (!context.IsNestedComplex || string.IsNullOrWhiteSpace(context.ComplexModelPath))
        {
            return name;
        }

        var complexLevel = context.ComplexModelPath.Split('.').Count();

        if (complexLevel == context.Level + 1)
        {
            return context.ComplexModelPath;
        }

        return context.ComplexModelPath + "." + name;
    }
    
    /// <summary>
    /// Builds an editable dropdown for an enum property. The selected member is the first parsed
    /// value; with no value, long.MaxValue is used so no option matches unless a member carries
    /// that value. Option text comes from annotation display values when any member has one,
    /// otherwise from member names.
    /// </summary>
    private UIComponent FromEnumType(
        IUISchemeContext context,
        string name, 
        string displayName,
        IEdmEnumType type,
        bool isRequired,
        string tooltip,
        object? propertyValue,
        string? formatter,
        PossibleValues possibleValues)
    {
        var values = this.enumTypeConverter.GetValues(type, propertyValue);
        var enumValue = values.Any() ? values.First() : long.MaxValue;
        var enumOptions = this.enumTypeConverter.GetMembers(type, possibleValues);

        IEnumerable<DropdownOption>? options;

        // In this branch each option's text and value come from the member's DisplayValue, while
        // selection still compares the member's own value.
        if (enumOptions.Any(a => a.DisplayValue != null))
        {
            options = enumOptions
                .Select(em =>
                    new DropdownOption
                    {
                        Key = em.Name,
                        Text = em.DisplayValue.Name,
                        Value = em.DisplayValue.Value,
                        Selected = em.Value == enumValue
                    })
                .ToArray();
        }
        else
        {
            // Without display values, option text is the member name turned into a display name
            // and the option value is the member value; this sequence stays lazy rather than being
            // copied into an array.
            options = enumOptions?.Select(m => new DropdownOption
            {
                Key = m.Name,
                Text = StringUtils.ToDisplayName(m.Name),
                Value = m.Value,
                Selected = enumValue == m.Value
            });
        }

        // Outside form-annotation mode the technical name is shown as well, e.g. "Status" for
        // property "status" becomes "Status (status)".
        if (!context.UseFormAnnotations)
        {
            displayName += $" ({name})";
        }
        
        // The model path is the camel-cased name passed through MakePath, so nested complex fields
        // bind inside their parent object; the placeholder puts the label into the dropdown
        // placeholder resource text.
        return new DropDown
        {
            Id = context.GetId(name),
            Label = displayName ?? StringUtils.ToDisplayName(name),
            Placeholder = string.Format(Schemes.Resources.Strings.DropDownPlaceholder, displayName ?? StringUtils.ToDisplayName(name)),
            Options = options,
            Required = isRequired,
            FormatValue = formatter,
            ModelProperty = MakePath(context, StringUtils.ToCamelCase(name)),
            Tooltip = tooltip,
            Errors = new ValidationErrors { Required = Schemes.Resources.Strings.FieldRequired }
        };
    }
    
    /// <summary>
    /// Renders a read-only enum as a text field: the value is converted to display text, with
    /// multiple values joined, and EnumPropertyTransformer is forced as the custom transformer for
    /// the String kind. No pattern is passed.
    /// </summary>
    private UIComponent FromReadOnlyEnumType(
        IUISchemeContext context,
        IEdmEnumType type, 
        string name, 
        string displayName,
        bool isRequired,
        bool? isReadonly, 
        bool hideLabel,
        bool? isConfidential, 
        string tooltip,
        string placeholder,
        object? propertyValue,
        PossibleValues possibleValues)
    {
        propertyValue = this.enumTypeConverter.GetDisplayValue(type, propertyValue, possibleValues, joinValues: true);

        return
            FromPrimitiveProperty(
                context,
                name,
                displayName,
                EdmPrimitiveTypeKind.String,
                isRequired,
                isReadonly,
                false,
                isConfidential,
                tooltip,
                placeholder,
                null,
                propertyValue,
                typeof(EnumPropertyTransformer));
    }
    
    /// <summary>
    /// For each complex or navigation property, emits a soft-link component, an in-place schedule
    /// or a nested component from TransformComplexProperty, then sorts everything by FormOrder.
    /// Navigation properties first load the target's own schema so its annotations drive the nested
    /// form.
    /// </summary>
    public async Task<IEnumerable<UIComponent>> FromComplexProperties(
        UIContainer source,
        IUISchemeContext context,
        IEdmType structuredType,
        IEnumerable<IEdmProperty> complexProperties,
        effectiveAnnotation[] propertyAnnotations,
        GraphObject? graphObject)
    {
        // Always false here, so read-only state for these properties comes only from annotations
        // inside TransformComplexProperty.
        var readOnly = false;
        // No graph object means a new-object form; this flag feeds schema creation and admin form
        // order.
        var isNested = graphObject == null;
        
        var components = new List<UIComponent>();

        if (!string.IsNullOrEmpty(context.ODataType))
        {
            if (structuredType.FullTypeName() != context.ODataType)
            {
                var candidateType = this.edmScheme.GetStructuredType(context.ODataType);
                structuredType = candidateType ?? structuredType;
            }
        }
        
        foreach (var complexProperty in complexProperties)
        {
            // Soft links are handled before any child context is made and do not go through schema
            // lookups.
            if (complexProperty.Type.Definition.IsOrInheritsFrom(softLinkType))
            {
                components.Add(this.CreateSoftLinkComponent(context, structuredType as IEdmStructuredType, complexProperty, propertyAnnotations, graphObject));
                continue;
            }
            
            // The child context's scheme path gains the property name, and the property name
            // becomes the complex property name used for component ids.
            var complexContext = context.CreateChildContext(
                $"{context.SchemePath}/{complexProperty.Name}",
                parentComponentId: null,
                parentContextId: null,
                complexPropertyName: complexProperty.Name,
                odatatype: null,
                returnParameters: null,
                isNestedComplex: false);

            var complexPropertyElementTypeAnnotations = propertyAnnotations;
            // For navigation properties the target entity's registered paths are fetched; a target
            // with no paths is skipped, and otherwise the target's schema annotations replace the
            // parent ones for the nested form.
            if (complexProperty.PropertyKind == EdmPropertyKind.Navigation)
            {
                var parentSchemePath = complexContext.SchemePath.GetParentSchemePath();
                var ent = complexProperty.Type.Definition.AsElementType() as IEdmEntityType;
                var entPaths = this.edmScheme.GetEntityPaths(ent);

                if (entPaths == null)
                {
                    continue;
                }

                // Prefers a path that starts with the parent scheme path, ignoring case, and falls
                // back to FirstPath. For example, with parent path "tenants/a" and paths "users"
                // and "tenants/a/users", "tenants/a/users" is chosen.
                var childSchemaPath = entPaths.Paths.FirstOrDefault(p =>
                                          p.FullPath.StartsWith(parentSchemePath, StringComparison.OrdinalIgnoreCase))
                                      ?.FullPath
                                      ?? entPaths.FirstPath;

                if (childSchemaPath == null)
                {
                    // Reached only when neither a matching path nor a first path exists.
                    throw new InvalidUISchemePathException(context.SchemePath);
                }

                // The entity's full type name is appended, e.g. "tenants/a/users/ns.user", before
                // the child schema is requested.
                childSchemaPath = $"{childSchemaPath}/{ent.FullTypeName()}";
                
                var childSchema = await this.objectSchemaFactory.Create(complexContext.CreateChildContext(childSchemaPath), isNested);
                complexPropertyElementTypeAnnotations = childSchema.Annotations;
            }

            var complexPropertyValue = graphObject?.Get(complexProperty.Name);
            // The property's own annotation is still looked up in the parent annotations, even
            // when the nested form uses the child schema's.
            var effectiveAnnotation = complexProperty.GetPropertyAnnotation(structuredType as IEdmStructuredType, propertyAnnotations);

            // On existing objects a read-only complex property with no value, or an empty array,
            // is left out entirely.
            if (effectiveAnnotation?.Get<bool?>(ShortTerms.ReadOnly) == true
                && graphObject != null 
                && (complexPropertyValue == null || (complexPropertyValue as object[])?.Length == 0))
            {
                continue;
            }
            
            // A property named "schedule" always becomes an in-place schedule editor, whatever its
            // type, and gets no FormOrder here.
            if (complexProperty.Name == "schedule")
            {
                var complexSchedule = new InplaceSchedule();
                components.Add(AddDefaultStyles(context, complexSchedule));
            }
            else
            {
                var component = await TransformComplexProperty(complexContext, structuredType as IEdmStructuredType, complexProperty, complexPropertyElementTypeAnnotations, 
                    complexPropertyValue, forceReadonly: readOnly);

                if (component != null)
                {
                    if (context.UseFormAnnotations)
                    {
                        component.FormOrder = effectiveAnnotation?.GetAdminFormOrder(isNested) ?? long.MaxValue;
                    }

                    components.Add(AddDefaultStyles(context, component));
                }
            }
        }
        
        // OrderBy is stable, so components with equal FormOrder keep their insertion order;
        // unordered ones with long.MaxValue end up last.
        return components.OrderBy(c => c.FormOrder).ToArray();
    }

    /// <summary>
    /// Ensures a Style object and, when no padding is set, indents by level. Inside a complex model
    /// path other than "items" and below level 2, Style is replaced by a new one, dropping other
    /// style settings: level 1 gives "8px 0 8px 30px", level 0 gives "8px 0 8px 0px". Everywhere
    /// else padding is "8px 8px". It returns the same instance so calls can be chained.
    /// </summary>
    private T AddDefaultStyles<T>(IUISchemeContext context, T c) where T: UIComponent
    {
        c.Style ??= new CssStyle();

        if (string.IsNullOrWhiteSpace(c.Style.Padding))
        {

            if (!string.IsNullOrWhiteSpace(context.ComplexModelPath) && context.ComplexModelPath != "items" && context.Level < 2)
            {
                c.Style = new CssStyle
                {
                    Padding = $"8px 0 8px {context.Level * 30}px"
                };
            }
            else
            {
                c.Style.Padding = "8px 8px";
            }
        }

        return c;
    }
    
    /// <summary>
    /// Chooses how a single complex property is drawn. A non-structured element type (a collection
    /// of primitives or enums) goes to FromCollectionType. A structured type with more than one
    /// type in its hierarchy becomes a type chooser when editable; otherwise it becomes one nested
    /// section built from the element type.
    /// </summary>
    private async Task<UIComponent?> TransformComplexProperty(
        IUISchemeContext context, 
        IEdmStructuredType parentType, 
        IEdmProperty complexProperty,
        effectiveAnnotation[] annotations,
        object? propertyValue, 
        bool forceReadonly = false)
    {
        UIComponent? component = null;
        
        // AsElementType unwraps collections, so a collection of complex items also takes the
        // structured branch here.
        var elementType = complexProperty.Type.Definition.AsElementType() as IEdmStructuredType;

        // Read-only when forced by the caller or when the property's annotation says so relative
        // to the parent type.
        var readOnly = forceReadonly || complexProperty.IsReadOnly(annotations, parentType);

        var complexDisplayName = complexProperty.GetDisplayName(complexProperty.DeclaringType, annotations) ?? StringUtils.ToDisplayName(complexProperty.Name);

        if (elementType == null)
        {
            // Only collection properties reach this branch, since a single-valued non-structured
            // property would have been handled as a primitive or enum elsewhere.
            var elementTypeRef = complexProperty.Type.AsCollection().ElementType();
            
            var pa = complexProperty.GetPropertyAnnotation(parentType, annotations);
            var isRequired = pa?.Get(ShortTerms.Required, false) ?? false;
            var tooltip = pa?.Get<string>(ShortTerms.Tooltip, null);
            var placeholder = pa?.Get<string>(ShortTerms.Placeholder, null);
            var possibleValueOverriding = pa?.GetPossibleValues();

            component = FromCollectionType(context, complexProperty.Name, complexDisplayName, 
                elementTypeRef, isRequired, readOnly, tooltip, placeholder, propertyValue, possibleValueOverriding);
        }
        else
        {
            var specificTypes = this.edmScheme.GetTypeHierarchy(elementType, false);
            // The hierarchy is enumerated twice, once here to count it and again when options or
            // sections are built.
            var typeChainLength = specificTypes.Count();
            //Complex type has two or more types but its only one instance value is allowed (type should be recognized first)

            if (!readOnly && typeChainLength > 1)
            {
                component = this.TransformStructuredTypes(context, parentType, specificTypes, annotations, complexProperty, complexDisplayName, 
                    propertyValue as GraphObject);
            }
            else
            {
                component = await this.TransformStructuredType(context, elementType, annotations, complexDisplayName, propertyValue as GraphObject, readOnly);
            }
        }
        
        return component;
    }

    /// <summary>
    /// Builds a section whose header dropdown lists the possible concrete types, plus a "not set"
    /// entry when optional. Picking one copies the option key into the Parameters of a PageContent
    /// holder, which loads that type's part scheme. Keys have the form
    /// "&lt;SchemePath&gt;::&lt;type&gt;/part", e.g. "users/settings::ns.basic/part".
    /// </summary>
    private UIComponent TransformStructuredTypes(
        IUISchemeContext context,
        IEdmStructuredType parentType, 
        IEnumerable<IEdmStructuredType> structuredTypes, 
        effectiveAnnotation[] annotations,
        IEdmProperty complexPropery, 
        string displayName, 
        GraphObject? propertyValue)
    {
        var component = new ComplexComponent(context);
        var collapsibleSection = component.Components.First() as CollapsibleSection;
        collapsibleSection.Title = displayName ?? StringUtils.ToDisplayName(complexPropery.Name);
        
        // The same id serves as the dropdown's id and as the source the update handler reads its
        // selected key from.
        var specificTypeComponentId = context.GetId(context.ComplexPropertyName, "select-type");

        var isRequired = complexPropery.IsRequired(annotations, parentType);
        var options = new List<DropdownOption>();
        
        // An optional property gets a leading null option, labelled by its NullValueDecorator
        // annotation or the NotSet resource.
        if (!isRequired)
        {
            var nullDecorator = 
                complexPropery.GetTermValue<string>(parentType, annotations, ShortTerms.NullValueDecorator) 
                ?? Schemes.Resources.Strings.NotSet;
            
            options.Add(new DropdownOption()
            {
                Key = context.SchemePath + "::cyverex.graph.null/part",
                Text = nullDecorator,
                Selected = false,
                Value = context.SchemePath + "::cyverex.graph.null/part"
            });
        }

        // A type option starts selected when its full name equals the objectType of the current
        // value.
        options.AddRange(
            structuredTypes.Select(s => new DropdownOption()
            {
               Key = context.SchemePath + "::" + s.FullTypeName() + "/part",
               Text = StringUtils.ToDisplayName((s as IEdmSchemaType)?.Name),
               Selected = s.FullTypeName() == propertyValue?.Get("objectType") as string,
               Value = context.SchemePath + "::" + s.FullTypeName() + "/part"
            }));

        string selectInitValue = null;

        // With a value but no matching type, the first option is preselected while selectInitValue
        // stays null, so the holder loads nothing. With a match, the holder starts on that type's
        // key. With no value on an optional property, the null option is preselected; a required
        // property with no value starts with nothing selected.
        if (propertyValue != null)
        {
            if (!options.Any(o => o.Selected == true))
            {
                options.First().Selected = true;
            }
            else
            {
                selectInitValue = options.FirstOrDefault(o => o.Selected == true)?.Value as string;
            }
        }
        else if (!isRequired)
        {
            if (!options.Any(o => o.Selected == true))
            {
                options.First().Selected = true;
            }
        }

        // The label is empty because the section title already names the property; the click
        // action copies selectedKey from the dropdown into the holder's parameters within the
        // parent context.
        var select = new DropDown()
        {
            Id = specificTypeComponentId,
            Label = "",
            Placeholder = Schemes.Resources.Strings.SelectOption,
            Required = isRequired,
            Errors = new ValidationErrors { Required = Schemes.Resources.Strings.FieldRequired },
            Action = new ClickAction()
            {
                Handler = new UpdateModelFromSourceHandler
                {
                    SourceComponentId = specificTypeComponentId,
                    SourceContextId = context.ParentContextId,
                    SourceProperty = StringUtils.ToCamelCase("SelectedKey"),
                    ComponentId = context.GetId(context.ComplexPropertyName, "new-modal-holder"),
                    ContextId = context.ParentContextId,
                    Property = StringUtils.ToCamelCase("Parameters"),
                }
            },
            Options = options
        };

        // The type chooser is placed ahead of any tool buttons the section already had.
        collapsibleSection.ToolButtons = new[] { AddDefaultStyles(context, select) }.Concat(collapsibleSection.ToolButtons).ToArray();

        if (!context.UseFormAnnotations)
        {
            collapsibleSection.Title += $" ({context.ComplexPropertyName})";
        }
        
        // The holder goes after the section's existing children; its regex limits it to parts
        // under this property's scheme path, and Parameters carries the initial type key, if any.
        collapsibleSection.Components = collapsibleSection.Components.Concat(new UIComponent[]
        {
            new PageContent
            {
                Id = context.GetId(context.ComplexPropertyName, "new-modal-holder"),
                SchemePathRegex = context.SchemePath + "::",
                ParentComponentId = context.ParentComponentId,
                ParentContextId = context.ParentContextId,
                Parameters = selectInitValue,
            },
        });
        
        return component;
    }

    /// <summary>
    /// Builds one collapsible nested section for a structured type. It picks the properties to edit
    /// for the current mode and returns null when none remain, so callers drop the property. It
    /// then adds, in order, the simple fields, the primitive multi-value fields and the nested
    /// complex or soft-link components, and removes null entries.
    /// </summary>
    private async Task<UIComponent> TransformStructuredType(IUISchemeContext context, IEdmStructuredType structuredType, effectiveAnnotation[] annotations,
        string title, GraphObject? graphObject, bool isReadonly)
    {
        var isNested = graphObject == null;
        var typeProperties = edmScheme.GetInstanceProperties(graphObject, null, structuredType);

        var props = context.UseFormAnnotations
            ? typeProperties
                .GetEditableAdminFormProperties(structuredType, annotations, edmScheme, isNested).ToArray()
            : typeProperties.GetEditableGraphProperties(structuredType, annotations, edmScheme, isNested).ToArray();
        
        if (props == null || !props.Any())
        {
            return null;
        }

        var component = new ComplexComponent(context);
        var collapsibleSection = component.Components.First() as CollapsibleSection;

        // Enum properties are grouped with primitives so FromGeneralProperties can render them as
        // fields or dropdowns.
        var primitiveProps = props.Where(p => p.Type.TypeKind() == EdmTypeKind.Primitive || p.Type.TypeKind() == EdmTypeKind.Enum);

        // This group holds complex and collection properties; collections of complex items in it
        // are not rendered by TransformChildComplexProperties, which handles only soft links and
        // single-valued complex properties.
        var collectionProps = props.Where(p =>
            p.Type.TypeKind() == EdmTypeKind.Complex || p.Type.TypeKind() == EdmTypeKind.Collection);

        var primitiveCollectionProps = collectionProps.Where(p =>
            p.Type.TypeKind() == EdmTypeKind.Collection && p.Type.AsCollection().ElementType().IsPrimitive());
        
        // Child context for the fields inside the section, carrying the section's id.
        var cContext = context.CreateChildContext(null, null, collapsibleSection.Id, complexPropertyName: null, odatatype: null,
            returnParameters: null, isNestedComplex: false);
        var simpleProps = this.FromGeneralProperties(cContext, structuredType, primitiveProps, annotations, graphObject, isReadonly);

        collapsibleSection.Title = title;

        // These Concat calls are lazy; the multi-value iterator runs only when the ToArray below
        // materializes the sequence.
        collapsibleSection.Components = collapsibleSection.Components.Concat(simpleProps);
        collapsibleSection.Components = collapsibleSection.Components.Concat(TransformPrimitiveMultivalueProperties(cContext,
            primitiveCollectionProps, annotations, graphObject, isReadonly));

        collapsibleSection.Components = collapsibleSection.Components.Concat(
            await TransformChildComplexProperties(structuredType, collectionProps, annotations, cContext, graphObject, isReadonly)
            );

        // The multi-value iterator yields null for unsupported element types, and
        // TransformStructuredType can return null, so nulls are removed here.
        collapsibleSection.Components =
            collapsibleSection.Components.Where(c => c is not null).ToArray();

        return component;
    }

    /// <summary>
    /// Handles the nested complex properties of a structured type. Soft-link properties become a
    /// link collection or a single link, single-valued complex properties recurse through
    /// TransformComplexProperty, and every other collection property is skipped.
    /// </summary>
    private async Task<IEnumerable<UIComponent>> TransformChildComplexProperties(
        IEdmStructuredType parentType, 
        IEnumerable<IEdmProperty> complexProperties, 
        effectiveAnnotation[] annotations, 
        IUISchemeContext context,
        GraphObject graphObject,
        bool isReadOnly)
    {
        var components = new List<UIComponent>();

        foreach (var complexProperty in complexProperties)
        {
            var complexContext = context.CreateChildContext(
                $"{context.SchemePath}/{complexProperty.Name}",
                parentComponentId: null,
                parentContextId: null,
                complexPropertyName: complexProperty.Name,
                odatatype: null,
                returnParameters: null,
                isNestedComplex: false);

            if (complexProperty.Type?.Definition?.AsElementType()?.IsOrInheritsFrom(softLinkType) == true)
            {
                var linkContext = complexContext;
                // linkContext refers to the same context object, so setting Level to 1 also
                // changes complexContext; AddDefaultStyles then gives these links the level-1
                // indent when a complex model path is set.
                linkContext.Level = 1;
                if (complexProperty != null &&  complexProperty.Type?.IsCollection() == true)
                {
                    components.AddRange(FromSoftLinkCollection(
                        linkContext,
                        parentType,
                        new[] { complexProperty },
                        annotations,
                        graphObject).Select(a => this.AddDefaultStyles(linkContext, a)));
                }
                else
                {
                    components.Add(this.AddDefaultStyles(
                        linkContext,
                        this.CreateSoftLinkComponent(linkContext, parentType, complexProperty, annotations, graphObject)));
                }

                continue;
            }
            
            if (!complexProperty.Type.IsCollection())
            {
                // Only GraphObject values are passed on; any other value becomes null, which the
                // nested form treats as a new object.
                var value = graphObject?.Get(complexProperty.Name) as GraphObject;

                var component = await this.TransformComplexProperty(complexContext, parentType, complexProperty, annotations, value, isReadOnly);

                if (component != null)
                {
                    components.Add(this.AddDefaultStyles(complexContext, component));
                }
            }
        }

        return components;
    }

    /// <summary>
    /// Lazily yields one multi-value field, or null, for each primitive or enum collection
    /// property, in input order.
    /// </summary>
    private IEnumerable<UIComponent> TransformPrimitiveMultivalueProperties(
        IUISchemeContext context, 
        IEnumerable<IEdmProperty> properties, 
        effectiveAnnotation[] annotations,
        GraphObject graphObject,
        bool isParentReadonly)
    {
        foreach (var property in properties)
        {
            var complexContext = context.CreateChildContext(null, null, null, null, property.Name);

            var elementType = property.Type.AsCollection().ElementType();
            // Read-only comes from the parent or from the property's own annotation, with
            // annotations looked up against the declaring type rather than the containing type.
            var readOnly = isParentReadonly || property.IsReadOnly(annotations, property.DeclaringType);
            var effectiveAnnotation = property.GetPropertyAnnotation(property.DeclaringType, annotations);
            var collectionDisplayName = effectiveAnnotation?.Get<string>(ShortTerms.DisplayName, null)
                                        ?? StringUtils.ToDisplayName(property.Name);
            var tooltip = property.GetTooltip(property.DeclaringType, annotations);
            var possibleValueOverriding = effectiveAnnotation?.GetPossibleValues();
            
            // These fields are never marked required, and the current collection value is passed
            // through as is.
            var component = FromCollectionType(complexContext, property.Name, collectionDisplayName, 
                elementType, false, readOnly, tooltip, null, graphObject?.Get(property.Name), possibleValueOverriding);

            yield return component is null ? null : AddDefaultStyles(context, component);
        }
    }

    /// <summary>
    /// Collections of enums become checkbox groups through FromMultiEnum. Collections of primitives
    /// reuse the single-value transformer (no value, not confidential) and must produce a
    /// TextField, which is then copied into a MultiValue. Any other element type, or a non-text
    /// field, gives null.
    /// </summary>
    private UIComponent FromCollectionType(
        IUISchemeContext context,
        string name,
        string displayName,
        IEdmTypeReference typeReference,
        bool isRequired,
        bool? isReadonly,
        string tooltip,
        string? placeholder,
        object? propertyValue,
        PossibleValues possibleValues)
    {
        //enum check
        if (typeReference.IsEnum())
        {
            return FromMultiEnum(context, name, displayName, typeReference, isRequired, isReadonly, propertyValue, possibleValues);
        }
        
        UIComponent component = null;
        var pk = typeReference.PrimitiveKind();

        if (pk != EdmPrimitiveTypeKind.None)
        {
            var primitive = FromPrimitiveProperty(context, name, displayName, pk, isRequired, isReadonly,
            false, false ,tooltip, placeholder, null, null); 

            if (primitive == null || primitive is not TextField)
            {
                return null;
            }

            var multi = new MultiValue();

            // When the context carries an OData type, the binding path becomes the complex model
            // path, or the complex property name when return parameters are set.
            if (context.ODataType != null)
            {
                primitive.ModelProperty = string.IsNullOrWhiteSpace(context.ReturnParameters)
                    ? context.ComplexModelPath
                    : context.ComplexPropertyName;
            }

            // Every public property except UIID is copied by name from the text field onto the
            // MultiValue, so settings made by the transformer and the ModelProperty override above
            // carry over; UIID is left as MultiValue's own.
            var typeProperties = primitive.GetType().GetProperties().Where(p => p.Name != "UIID");
            
            foreach (PropertyInfo pi in typeProperties)
            {
                multi.GetType().GetProperty(pi.Name)
                    .SetValue(multi, primitive.GetType().GetProperty(pi.Name).GetValue(primitive));
            }

            multi.Tooltip = tooltip;
            multi.Value = propertyValue;
            multi.AddButtonTitle = Schemes.Resources.Strings.AddValue;
            
            component = multi;
        }
        else
        {
            return null;
        }
        
        return component;
    }
    
    /// <summary>
    /// Builds a checkbox group for a multi-valued enum; the graphObject parameter is the raw
    /// collection value. Array elements are compared as strings against member names, and any
    /// non-array value leaves every box unchecked. Editable boxes bind to consecutive indexes under
    /// the model path: three members bind to "0", "1" and "2" through MakePath.
    /// </summary>
    private UIComponent FromMultiEnum(
        IUISchemeContext context,
        string name,
        string displayName,
        IEdmTypeReference typeReference,
        bool isRequired,
        bool? isReadonly,
        object? graphObject,
        PossibleValues possibleValues)
    {
        var multiValues = graphObject;
        string[] values = multiValues is Array val ? 
            Enumerable.Range(0, val.Length).Select(i => val.GetValue(i).ToString()).ToArray() 
            : null;
        var complexEnumComponent = new MultiEnumValueComponent(context, displayName);
        var div = complexEnumComponent.Components.FindFirstComponent<Div>();
        // The required flag is shown on the group's label rather than on individual boxes.
        complexEnumComponent.Components.FindFirstComponent<Label>().Required = isRequired;
        
        var enumType = typeReference.Definition as IEdmEnumType;
        var members = this.enumTypeConverter.GetMembers(enumType, possibleValues);
        
        if (members != null && members.Any())
        {
            int index = 0;

            IEnumerable<Checkbox> checkBoxes = null;

            // When any member has a display value, members without one are left out, and the box
            // label and Data use the display name while checking still compares the member name.
            if (members.Any(a => a.DisplayValue != null))
            {
                // The index counter lives in the Select lambda, and ToArray runs it once in member
                // order. Read-only boxes skip index++ because of the conditional, so they stay
                // unbound.
                checkBoxes = members
                    .Where(m => m.DisplayValue != null)
                    .Select(m => 
                    {
                        var em = new Checkbox()
                        {
                            Id = context.GetId(name, m.Name),
                            Label = m.DisplayValue.Name,
                            Data = m.DisplayValue.Name,
                            Disabled = isReadonly,
                            ModelProperty = isReadonly == true ? null : MakePath(context, index++.ToString()),
                            Value = values?.Contains(m.Name) == true ? true : null,
                            Style = new CssStyle
                                {
                                    Margin = "0 30px 10px 0",
                                    MinWidth = "100px"
                                }
                        };
                        return em;
                    })
                    .ToArray();
            }
            else
            {
                checkBoxes = members
                    .Select(m => {
                        var em = new Checkbox()
                        {
                            Id = context.GetId(name, m.Name),
                            Label = StringUtils.ToDisplayName(m.Name),
                            Data = m.Name,
                            Disabled = isReadonly,
                            ModelProperty = isReadonly == true ? null : MakePath(context, index++.ToString()),
                            Value = values?.Contains(m.Name) == true ? true : null,
                            Style = new CssStyle
                                {
                                    Margin = "0 30px 10px 0",
                                    MinWidth = "100px"
                                }
                        };
                        return em;
                       })
                    .ToArray();
            }
            // The boxes are appended after whatever the group's div already holds.
            div.Components = div.Components.Concat(checkBoxes is null ? null : checkBoxes.ToArray());
        }

        return complexEnumComponent;
    }
    
    
    /// <summary>
    /// Emits a NavigationPropertyLink for each named single-valued navigation property, pointing at
    /// "v0/&lt;parent objectPath&gt;/&lt;property&gt;". With a picker definition annotation it adds
    /// an edit action that links through $ref, and, unless deletion is disabled, a clear action
    /// that unlinks. Work is synchronous; the list is wrapped in a completed task.
    /// </summary>
    public Task<IEnumerable<UIComponent>> FromSingleValueNavigationProperties(UIContainer parentContainer, IUISchemeContext parentContext, IEdmType entityType,
        IEnumerable<IEdmNavigationProperty> navigationProperties, IEnumerable<navigationDescriptor> navDescriptors, IEnumerable<effectiveAnnotation> annotations,
        GraphObject graphObject)
    {
        var components = new List<UIComponent>();

        var parentObjectPath = graphObject.Get<string>( "objectPath", null);
        
        foreach (var navProperty in navigationProperties)
        {
            if (string.IsNullOrWhiteSpace(navProperty?.Name))
            {
                continue;
            }

            // The descriptor is matched by exact property name and supplies the display label.
            var fDescriptor = navDescriptors.FirstOrDefault(d => d.name == navProperty.Name);
            var label = fDescriptor?.displayName ?? StringUtils.ToDisplayName(navProperty.Name);
            
            if (!parentContext.UseFormAnnotations)
            {
                // Outside form-annotation mode the label gains a suffix: the descriptor name if
                // present, else the property name, e.g. "Manager (manager)".
                label += $" ({fDescriptor?.displayName ?? navProperty.Name})"; 
            }
                        
            var tooltip = navProperty.GetTermValue<string>(entityType as IEdmStructuredType, annotations, ShortTerms.Tooltip);
            var pDef = navProperty.GetTermValue<GraphObject>(entityType as IEdmStructuredType, annotations,  ShortTerms.PickerDefinition);
            var deletionDisabled = navProperty.GetPrimitiveTermValue<bool>(annotations, ShortTerms.DisableDeletion, null);
            
            ClickAction linkEditAction = null;
            ClickAction linkClearAction = null;

            if (pDef != null)
            {
                var picker = new QueryPickerAnnotation(pDef);
                // Each entity-set path in the picker gets a "v0/" prefix, e.g. "users" becomes
                // "v0/users".
                picker.EntitySets = picker.EntitySets.Select(e =>
                {
                    e.Path = "v0/" + e.Path;
                    return e;
                }).ToArray();

                linkEditAction = new ClickAction()
                {
                    Handler = new BatchHandler()
                    {
                        Handlers = new Handler[]
                        {
                            new AddLinkHandler()
                            {
                                // Example: scheme path "users/42" and property "manager" give
                                // "v0/users/42/manager/$ref".
                                SavePath = "v0/" + parentContext.SchemePath + "/" + navProperty.Name + "/$ref",
                                Picker = picker
                            }
                        }
                    }
                };

                // A missing DisableDeletion annotation counts as allowed, so only an explicit true
                // hides the clear action.
                if (deletionDisabled != true)
                {
                    linkClearAction = new ClickAction()
                    {
                        Handler = new BatchHandler()
                        {
                            Handlers = new Handler[]
                            {
                                new RemoveLinkHandler()
                                {
                                    SavePath = "v0/" + parentContext.SchemePath + "/" + navProperty.Name + "/$ref",
                                    ConfirmMessage = Schemes.Resources.Strings.RemoveLinkConfirmMessage,
                                    RemovingObjectId = graphObject?.Get<directoryObject>(navProperty.Name)?.objectPath
                                }
                            }
                        }
                    };
                }
            }
            
            var linkID = parentContext.GetId(navProperty.Name);

            var navLink =
                new NavigationPropertyLink
                {
                    Id = linkID,
                    Name = label,
                    Link = $"v0/{parentObjectPath}/{navProperty.Name}",
                    Tooltip = tooltip,
                    EditAction = linkEditAction,
                    ClearAction = linkClearAction,
                    ModelProperty = navProperty.Name,
                    Action = new ClickAction()
                    {
                        Handler = new BatchHandler(new Handler[]
                        {
                            new UpdateModelHandler()
                            {
                                // Clicking the link runs two handlers in order: it opens the
                                // "props" component, then updates the parameters of the
                                // "edit-form-holder" component.
                                ComponentId = parentContext.GetId("props"),
                                Property = StringUtils.ToCamelCase("IsOpen"),
                                Value = true
                            },
                            new UpdateModelFromSourceHandler()
                            {
                                ComponentId = parentContext.GetId("edit-form-holder"),
                                Property = StringUtils.ToCamelCase("Parameters"),
                            }
                        })
                    }
                };
            
            // Missing positions default to 0 here, not long.MaxValue, so these links sort ahead of
            // components with positive form orders.
            var orderOptionAnnotation = navProperty.GetTermIntValue(annotations, ShortTerms.PropertiesFormPosition, entityType as IEdmStructuredType);

            navLink.FormOrder = orderOptionAnnotation.GetValueOrDefault();
            components.Add(this.AddDefaultStyles(parentContext, navLink));
        }

        return Task.FromResult(components.AsEnumerable());
    }

    /// <summary>
    /// Builds one table component per collection of structured items, with special output for
    /// "availability" and "va_gpo" properties. Items are tagged with objectType and a zero-based
    /// index, and columns come from grid position annotations. On existing objects, read-only
    /// collections with no items are dropped.
    /// </summary>
    public UIComponent[] FromComplexCollection(IUISchemeContext context, IEdmStructuredType entityType,
        IEnumerable<IEdmProperty> complexCollection, effectiveAnnotation[] effectiveAnnotations,
        GraphObject? graphObject)
    {
        var components = new List<UIComponent>();

        foreach (var property in complexCollection)
        {
            // The collection's element type is unwrapped; non-structured elements are skipped
            // here.
            var propertyElementType = property.Type.AsCollection().ElementType().Definition.AsElementType() as IEdmStructuredType;
            if (propertyElementType is null)
            {
                continue;
            }
            
            var propertyAnnotation = property.GetPropertyAnnotation(entityType, effectiveAnnotations);
            var propertyDisplayName = propertyAnnotation?.Get<string>(ShortTerms.DisplayName, null);
            
            var disableEdit = propertyAnnotation?.Get(ShortTerms.ReadOnly, false) ?? false;
            var isRequired = propertyAnnotation?.Get(ShortTerms.Required, false) ?? false;

            // A property named "availability" always becomes the in-place availability editor,
            // stamped with the server's local time zone name.
            if (property.Name == "availability")
            {
                var availabilityComp = new InplaceAvailabilitySchedule
                {
                    FormOrder = propertyAnnotation?.GetAdminFormOrder(false) ?? long.MaxValue,
                    Label = propertyDisplayName,
                    Required = isRequired,
                    ServerTimeZone = TimeZoneInfo.Local.DisplayName
                };
                components.Add(AddDefaultStyles(context, availabilityComp));
                continue;
            }
            
            // Abstract element types offer every type in the hierarchy for new items; concrete
            // ones offer only themselves.
            var derivedTypes = propertyElementType.IsAbstract
                ? this.edmScheme.GetTypeHierarchy(propertyElementType, false).ToArray()
                : new[] { propertyElementType };

            var disableCreation = propertyAnnotation?.Get(ShortTerms.DisableCreation, false) ?? false;

            // The collection context carries the element type's full name as its OData type and
            // the property name as its complex property name.
            var collectionContext = context.CreateChildContext(
                    null,
                    parentComponentId: null,
                    parentContextId: null,
                    complexPropertyName: property.Name,
                    returnParameters: null,
                    odatatype: propertyElementType.FullTypeName(),
                    isNestedComplex: false);

            var complexCollectionComponent = new ComplexCollectionComponent(collectionContext, derivedTypes, effectiveAnnotations, disableEdit, disableCreation, propertyDisplayName)
            {
                FormOrder = propertyAnnotation?.GetAdminFormOrder(false) ?? long.MaxValue
            };

            var collectionTable = complexCollectionComponent.Components.FindFirstComponent<DetailsList>();
            var toolbarComponent = complexCollectionComponent.Components.FindFirstComponent<CommandBar>();
            var toolbarButtonsCount = toolbarComponent?.Items?.Count() ?? 0;
            
            // Selection depends on the number of toolbar buttons: 0 gives None, 1 gives Single, 2
            // or more give Multiple.
            collectionTable.SelectionMode = toolbarButtonsCount switch
            {
                0 => SelectionMode.None,
                1 => SelectionMode.Single,
                _ => SelectionMode.Multiple
            };

            var collectionItemValues = graphObject?.Get<GraphObject[]>(property.Name);

            if (collectionItemValues != null)
            {
                // If any item lacks objectType, every item, including ones that already had a
                // type, is stamped with the declared element type name.
                if (collectionItemValues.Any(i => i.Get<string>("objectType") == null))
                {
                    var itemType = property.Type.Definition.AsElementType().FullTypeName();
                    Array.ForEach(collectionItemValues, i => i.Set("objectType", itemType));
                }
            }

            collectionTable.Items = collectionItemValues;

            if (collectionTable != null && collectionTable.Items?.Any() == true)
            {
                int i = 0;
                // Items are numbered in order, so three items get indexes 0, 1 and 2.
                Array.ForEach(collectionTable.Items, a => (a as GraphObject).Set("index", i++));
            }

            // Clicking an item shows its properties unless the component already set a click
            // action.
            if (collectionTable.ItemClickAction == null)
            {
                collectionTable.ItemClickAction = new ClickAction
                {
                    Handler = new ShowPropsHandler()
                };
            }

            var collectionTitle = complexCollectionComponent.Components.FindFirstComponent<Label>();

            if (property.IsRequired(effectiveAnnotations, entityType))
            {
                collectionTitle.Required = true;
            }

            // Read-only tables get a label that targets the table and has its own id; editable
            // ones have the label's copy button turned off.
            if (disableEdit)
            {
                collectionTitle.TargetComponentId = collectionTable.Id;
                collectionTitle.Id = context.GetId(property.Name, "label");
            }
            else
            {
                collectionTitle.ShowCopyButton = false;
            }
            
            if (!context.UseFormAnnotations)
            {
                collectionTitle.Text += $" ({property.Name})";
            }
            
            collectionTitle.Tooltip = propertyAnnotation?.Get<string>(ShortTerms.Tooltip, null);
            
            //Another workaround for multivalue colums
            var multiValueList = property.Name == "actions"
                                 && this.edmScheme.IsDerivedOrSameType("cyverex.graph.rule", entityType.FullTypeName());

            // Keyed by grid position, so columns come out sorted; a later property with the same
            // position replaces the earlier one. Example: A at 3, B at 1, C at 3 gives columns B
            // then C.
            var columns = new SortedDictionary<long, (string, string, ColumnRenderOptions)>();

            foreach (var subProperty in this.GetTypeProps(propertyElementType))
            {
                var effectiveSubAnnotation = subProperty.GetPropertyAnnotation(propertyElementType, effectiveAnnotations);
                // Only positive positions make columns; a missing position compares false and is
                // left out.
                var position = effectiveSubAnnotation.GetTermIntValue(ShortTerms.GridColumnPosition);
                
                if (position > 0)
                {
                    var decorateAsMultiline = effectiveSubAnnotation?.Get<bool?>(ShortTerms.DecorateAsMultiline);
                    var format = effectiveSubAnnotation?.Get<string>(ShortTerms.FormatValue, null);
                    var nullValueDecorator = effectiveSubAnnotation?.Get<string>(ShortTerms.NullValueDecorator);

                    // Render options exist only when multiline or a format is set; a null-value
                    // decorator alone does not create them.
                    ColumnRenderOptions renderOptions = (decorateAsMultiline is null && string.IsNullOrWhiteSpace(format)) ? null : new ColumnRenderOptions()
                    {
                        MultilineString = decorateAsMultiline,
                        Formatter = format,
                        NullValueDecorator = nullValueDecorator
                    };
                    
                    columns[position.Value] = (subProperty.Name,
                        effectiveSubAnnotation?.Get<string>(ShortTerms.DisplayName, null)
                        ?? StringUtils.ToDisplayName(subProperty.Name),
                        renderOptions);
                }
            }

            collectionTable = complexCollectionComponent.Components.FindFirstComponent<DetailsList>();

            // The flag marks the "actions" collection on rule types or their derivatives;
            // ConvertToColumns then folds a "disabled" column into the first column before the
            // five-column cap applies.
            collectionTable.Columns = ConvertToColumns(columns.Values, multiValueList).Take(MaxComplexColumnCount).ToArray();

            // A lone column gets a minimum width of 300.
            if (collectionTable.Columns.Count() == 1)
            {
                collectionTable.Columns.First().MinWidth = 300;
            }
            
            var collectionValues = graphObject?.Get<GraphObject[]>(property.Name);

            if (disableEdit && graphObject != null && (collectionValues == null || collectionValues.Length == 0))
            {
                //skip disabled dummy collections
            }
            else
            {
                // Items are renumbered and reassigned from a second read of the same property.
                if (collectionValues != null && collectionValues.Length > 0)
                {
                    var i = 0;
                    Array.ForEach(collectionValues, a => a.Set("index", i++));
                    collectionTable.Items = collectionValues;
                }

                if (context.UseFormAnnotations)
                {
                    // In form-annotation mode the order is recomputed with the new-object flag,
                    // replacing the value set at construction.
                    complexCollectionComponent.FormOrder = propertyAnnotation?.GetAdminFormOrder(graphObject == null) ?? long.MaxValue;
                }

                // For "va_gpo" properties the collection is handed to GpoTransformers as a
                // two-column property and value view, and its output replaces the collection
                // component, taking the collection's form order when form annotations are used.
                if (property.Name.StartsWith("va_gpo"))
                {
                    var gpoEntityType = $"{entityType.FullTypeName()}/{property.Name}";
                    // The display name is looked up under a "<entity type>/<property>" key rather
                    // than the property annotation.
                    var displayName = effectiveAnnotations.GetTermValue<string>(gpoEntityType, ShortTerms.DisplayName)
                        ?? StringUtils.ToDisplayName(property.Name);
                    
                    collectionTable.Style = null;
                    ModifiedObject[] values = new[]
                    {
                        new ModifiedObject()
                        {
                            PropertyName = displayName,
                            Id = property.Name,
                            NewValue = ((object[])collectionTable.Items ?? Array.Empty<object>()).Select(i => JObject.FromObject(i))
                        }
                    };
                    
                    collectionTable.Columns = new Column[]
                    {
                        new Column
                        {
                            Key = "PropertyName",
                            DisplayName = StringUtils.ToDisplayName("PropertyName"),
                            FieldName = StringUtils.ToCamelCase("PropertyName"),
                            MinWidth = 80,
                            ColumnActionsMode = ColumnActionsMode.Disabled
                        },
                        new Column
                        {
                            Key = Schemes.Resources.Strings.Values,
                            DisplayName = Schemes.Resources.Strings.Values,
                            FieldName = StringUtils.ToCamelCase("NewValue"),
                            MinWidth = 100,
                            ColumnActionsMode = ColumnActionsMode.Disabled,
                            RenderOptions = new ColumnRenderOptions
                            {
                                MultilineString = true
                            }
                        }
                    };

                    var gpoComponents = GpoTransformers.TransformGpo(collectionContext, collectionTable, values, effectiveAnnotations);

                    if (context.UseFormAnnotations)
                    {
                        gpoComponents.ForEach(c => c.FormOrder = complexCollectionComponent.FormOrder);    
                    }
                    
                    components.AddRange(gpoComponents);
                    continue;
                }

                components.Add(complexCollectionComponent);
            }
        }
        
        return components.ToArray();
    }

    /// <summary>
    /// Makes one SoftLinkCollection per property, converting each item with ToSoftLink. Null items
    /// stay null, and Items is null when there is no graph object or no value. The form order is
    /// always computed with the new-object flag false.
    /// </summary>
    public UIComponent[] FromSoftLinkCollection(IUISchemeContext context, IEdmStructuredType entityType,
        IEnumerable<IEdmProperty> softLinksCollection, effectiveAnnotation[] effectiveAnnotations, GraphObject? graphObject)
    {
        var components = new List<UIComponent>();

        foreach (var property in softLinksCollection)
        {
            var propertyAnnotation = property.GetPropertyAnnotation(entityType, effectiveAnnotations);
            var propertyDisplayName = propertyAnnotation?.Get<string>(ShortTerms.DisplayName, null) 
                                      ?? StringUtils.ToDisplayName(property.Name);
            
            var propertyTooltip = propertyAnnotation?.Get<string>(ShortTerms.Tooltip, null);
            
            var softLinkCollection = new SoftLinkCollection
            {
                Id = context.GetId(property.Name),
                Label = propertyDisplayName,
                Tooltip = propertyTooltip,
                FormOrder = propertyAnnotation?.GetAdminFormOrder(false) ?? long.MaxValue,
                Items = graphObject?.Get<GraphObject[]>(property.Name)?.Select(i =>
                {
                    if (i == null)
                    {
                        return null;
                    }
                    
                    var softLink = i.ToSoftLink();
                    return softLink;
                }).ToArray()
            };
            
            components.Add(softLinkCollection);
        }

        return components.ToArray();
    }

    /// <summary>
    /// Makes one clickable column per entry; the "severity" column shows only an icon. For the job
    /// case, a "disabled" column is removed and the first remaining column gets "disabled" as its
    /// switch property. Example: name, disabled and severity become a name column with the disabled
    /// switch, then severity.
    /// </summary>
    private IEnumerable<Column> ConvertToColumns(IEnumerable<(string name, string displayName, ColumnRenderOptions? renderOptions)> columns, bool isJob)
    {
        var configColumns = new List<Column>();

        foreach (var column in columns)
        {
            var isSwitch = column.name == "severity";

            configColumns.Add(new Column()
            {
                Key = column.name,
                Name = column.name,
                DisplayName = column.displayName,
                FieldName = column.name,
                ColumnActionsMode = ColumnActionsMode.Clickable,
                IconOnly = isSwitch,
                RenderOptions = column.renderOptions
            });
        }

        if (isJob)
        {
            var sw = configColumns.FirstOrDefault(c => c.Name == "disabled");
            if (sw != null)
            {
                configColumns.Remove(sw);
                var isActive = configColumns[0];
                isActive.RenderOptions ??= new ColumnRenderOptions();
                isActive.RenderOptions.SwitchProperty = "disabled";
            }
        }
        
        return configColumns;
    }
    
    /// <summary>
    /// Lists a type's properties through the schema; FromComplexCollection reads grid column
    /// annotations from this list.
    /// </summary>
    private IEnumerable<IEdmProperty> GetTypeProps(
        IEdmStructuredType structuredType)
    {
        return edmScheme.GetProperties(structuredType);
    }

    /// <summary>
    /// For a CLR enum value, returns the resource string named "&lt;EnumType&gt;_&lt;Member&gt;"
    /// from the Strings resource class, searching public and non-public static properties, and
    /// falls back to the member name. Non-enum values, and null, are returned unchanged.
    /// </summary>
    public static object DisplayValue(
        object? value)
    {
        if (value?.GetType().IsEnum == true)
        {
            var type = value.GetType();
            var prefix = type.Name;
            
            var name = type!.GetEnumName(value);

            PropertyInfo p =
                typeof(Schemes.Resources.Strings).GetProperty(prefix+"_"+name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
            return p?.GetValue(null) ?? name;
        }
        else
        {
            return value;
        }
    }

    /// <summary>
    /// Renders a single soft link as a NavigationPropertyLink whose value is the stored soft link.
    /// Clicking it shows the "scheme" control with the linked object path in a detached context;
    /// the form order is set only in form-annotation mode.
    /// </summary>
    public UIComponent CreateSoftLinkComponent(IUISchemeContext context, IEdmStructuredType structuredType, IEdmProperty complexProperty, effectiveAnnotation[] propertyAnnotations, GraphObject graphObject)
    {
        var isNested = graphObject == null;
        
        var softLink = graphObject?.Get<softLink>(complexProperty.Name);
        
        var linkObjectPath = softLink is not null ? softLink.GetObjectPath() : null;
        
        var propertyAnnotation = complexProperty.GetPropertyAnnotation(structuredType, propertyAnnotations);
        var propertyDisplayName = propertyAnnotation?.Get<string>(ShortTerms.DisplayName, null) 
                                  ?? StringUtils.ToDisplayName(complexProperty.Name);
        
        var propertyTooltip = propertyAnnotation?.Get<string>(ShortTerms.Tooltip, null);
        
        var softLinkComponent = new NavigationPropertyLink
        {
            Id = context.GetId(complexProperty.Name),
            Name = propertyDisplayName,
            Link = $"v0/" + (linkObjectPath ?? "{" + StringUtils.ToCamelCase("objectPath") + "}"),
            Tooltip = propertyTooltip,
            ModelProperty = complexProperty.Name,
            Value = softLink,
            Action = new ClickAction()
            {
                Handler = new ShowControlHandler
                {
                    ControlId = "scheme",
                    Parameters = new
                    {
                        scheme = linkObjectPath, 
                        ctx = "ctx_detached"
                    }
                }
            }
        };
        
                
        if (context.UseFormAnnotations)
        {
            softLinkComponent.FormOrder = propertyAnnotation?.GetAdminFormOrder(isNested) ?? long.MaxValue;
        }
        
        return this.AddDefaultStyles(context, softLinkComponent);
    }
}

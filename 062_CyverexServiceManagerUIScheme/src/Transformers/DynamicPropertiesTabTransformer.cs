/*
 * Builds a change-history tab for a graph object that lists its modified properties. The tab's
 * DetailsList gets one row per visible modified property, with its removed and added values.
 * Transform loads effective annotations for the object's path through the request service and
 * drops properties that IsHiddenProperty rejects. Each old and new value is rendered by a named
 * value decorator (ApplyValueDecorator) or else by the recursive pair
 * TransformValue/TransformGraphValue, which turn nested graph objects into JObjects. Rows whose id
 * starts with "va_gpo" go to GpoTransformers, and the remaining rows follow the components it
 * returns in the tab container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Lists;
using Cyverex.ServiceManager.UIScheme.Extentions;
using Cyverex.ServiceManager.UIScheme.Scheme;
using Cyverex.ServiceManager.UIScheme.Schemes.Parts;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using log4net;
using Microsoft.OData.Edm;
using Newtonsoft.Json.Linq;

namespace Cyverex.ServiceManager.UIScheme.Transformers;

internal class DynamicPropertiesTabTransformer : IUIComponentTransformer<DynamicPropertiesTab>
{
    private readonly IEnumTypeConverter enumTypeConverter;
    private readonly ILog log;
    private readonly ISchema edmSchema;
    /// <summary>
    /// Resolved once in the constructor; TransformGraphValue treats any non-entity type equal to or
    /// derived from it as a soft link whose link type becomes the "objectType" entry.
    /// </summary>
    private readonly IEdmStructuredType softLinkType;
    private readonly IUIObjectSchemaFactory objectSchemaFactory;
    private readonly IExternalRequestService requestService;

    public DynamicPropertiesTabTransformer(ISchema edmSchema, IEnumTypeConverter enumTypeConverter,
        IUIObjectSchemaFactory objectSchemaFactory, IExternalRequestService requestService, ILog log)
    {
        this.objectSchemaFactory = objectSchemaFactory;
        this.requestService = requestService;
        this.log = log;
        this.edmSchema = edmSchema;
        this.enumTypeConverter = enumTypeConverter;
        softLinkType = edmSchema.GetStructuredType("cyverex.graph.softLink");
    }

    public async Task<DynamicPropertiesTab> Transform(DynamicPropertiesTab source, IUISchemeContext parentContext,
        DynamicUIScheme dynamicUIScheme)
    {
        EnsureThat.EnsureArg.IsNotNull(source);
        // The child context passes null as its first argument and reuses the parent's context and
        // component ids, so the object schema built next describes the same object the parent
        // shows.
        var childContext = parentContext.CreateChildContext(null, parentContext.ParentContextId, 
            parentContext.ParentComponentId);
        var objectSchema = await objectSchemaFactory.Create(childContext, childContext.IsNewObject);
        // The first DetailsList in the tab is reused; its click action is cleared and its columns
        // are replaced wholesale below.
        var detailsList = source.Components.FindFirstComponent<DetailsList>();
        detailsList.ColumnClickAction = null!;
        // The camel-cased field names line up with the PropertyName, OldValue and NewValue members
        // of the ModifiedObject rows built further down.
        detailsList.Columns = new[]
        {
            new Column
            {
                Key = "PropertyName",
                DisplayName = "PropertyName".ToDisplayName(),
                FieldName = "PropertyName".ToCamelCase(),
                MinWidth = 80,
                ColumnActionsMode = ColumnActionsMode.Clickable
            },
            new Column
            {
                Key = Strings.RemovedValues,
                DisplayName = Strings.RemovedValues,
                FieldName = "OldValue".ToCamelCase(),
                MinWidth = 100,
                ColumnActionsMode = ColumnActionsMode.Clickable,
                RenderOptions = new ColumnRenderOptions
                {
                    MultilineString = true
                }
            },
            new Column
            {
                Key = Strings.AddedValues,
                DisplayName = Strings.AddedValues,
                FieldName = "NewValue".ToCamelCase(),
                MinWidth = 100,
                ColumnActionsMode = ColumnActionsMode.Clickable,
                RenderOptions = new ColumnRenderOptions
                {
                    MultilineString = true
                }
            }
        };

        // A missing list becomes empty, which yields no rows and sends control to the branch that
        // sets a blank label.
        var modifiedProperties = objectSchema.GraphObject.GetModifiedProps() ?? Array.Empty<string>();

        var nestedTypeName = objectSchema.GraphObject.GetNestedType();
        // nestedType can be null; the projection below checks for this before looking up a
        // property.
        var nestedType = edmSchema.GetEntityType(nestedTypeName);
        
        var annotations = Array.Empty<effectiveAnnotation>();
        // The original path is preferred over the object path; when both are empty the annotations
        // stay empty and every annotation lookup below returns nothing.
        var masterProp = objectSchema.GraphObject.GetOriginalPath() ?? objectSchema.GraphObject.GetObjectPath();
        if (!string.IsNullOrEmpty(masterProp))
        {
            var keys = masterProp.GetEffectiveAnnotationsPath();
            var result =
                await requestService.ExecuteActionAsync(keys);
            annotations = (result as IEnumerable<effectiveAnnotation>).ToArray();
        }

        // Hidden properties are filtered first; Select is deferred and only runs when
        // items.ToArray() is called when the rows are assigned.
        var items = modifiedProperties.Where(a => !IsHiddenProperty(nestedType, a, annotations, modifiedProperties))
            .ToArray()
            .Select(p =>
            {
                var objectProp = nestedType == null
                    ? null
                    : edmSchema.GetProperty(nestedType, p);

                // Annotation keys are "TypeName/property", e.g. type "ns.user" and p "mail" give
                // "ns.user/mail"; with no nested type the key starts with "/".
                var annoKey = nestedType?.FullTypeName() + "/" + p;
                var formatValue = annotations.GetTermValue<string>(annoKey, ShortTerms.FormatValue);
                var nullValueDecorator = annotations.GetTermValue<string>(annoKey, ShortTerms.NullValueDecorator);
                var valueDecorator = annotations.GetTermValue<string>(annoKey, ShortTerms.ValueDecorator);
                // The label keeps the raw name in parentheses, e.g. a DisplayName annotation
                // "E-mail" for p "mail" gives "E-mail (mail)".
                var propName = (annotations.GetTermValue<string>(annoKey, ShortTerms.DisplayName) ??
                                p.ToDisplayName()) + " (" + p + ")";
                var tooltip = annotations.GetTermValue<string>(annoKey, ShortTerms.Tooltip);
                // Removed and added values are read from separate keys that HistoryRecordProps
                // derives from the property name.
                var oldVal = objectSchema.GraphObject.Get<object>(HistoryRecordProps.MakeRemoved(p));

                var newVal = objectSchema.GraphObject.Get<object>(HistoryRecordProps.MakeAdded(p));

                // GPO properties set forceGetAll, so nested values keep every sub-property under
                // its raw key, even hidden or schema-unknown ones.
                var forceGetAll = p.StartsWith("va_gpo");
                
                // A decorator result wins; a null from it (no decorator name, type not found,
                // exception or null conversion) falls back to the schema-based transform at level
                // 0.
                object oldValueTransformed = ApplyValueDecorator(valueDecorator, oldVal) ??
                                             TransformValue(objectProp, oldVal, annotations, 0, forceGetAll);
                object newValueTransformed = ApplyValueDecorator(valueDecorator, newVal) ??
                                             TransformValue(objectProp, newVal, annotations, 0, forceGetAll);
                return new ModifiedObject
                {
                    Id = p,
                    PropertyName = propName,
                    OldValue = oldValueTransformed,
                    NewValue = newValueTransformed,
                    FormatValue = formatValue,
                    NullValueDecorator = nullValueDecorator,
                    Tooltip = tooltip
                };
            });
        detailsList.Items = items.ToArray();

        // This query is deferred and re-enumerated by Any, by TransformGpo and by the filter
        // below; IndexOf == 0 is the same prefix test as StartsWith above.
        var gpoItems = detailsList.Items.Cast<ModifiedObject>().Where(p => p.Id.IndexOf("va_gpo") == 0);
        
        if (gpoItems.Any())
        {
            detailsList.Label = Strings.General;
            // Expects the tab's first component to be a container whose first component is the
            // container that receives the GPO components, with the general list appended last.
            var tabsContainer = (source.Components.First() as UIContainer)!.Components.First() as UIContainer;
            var gpoTransformers = GpoTransformers.TransformGpo(parentContext, detailsList, gpoItems, annotations);
            
            // Rows already handled as GPO items are removed from the general list, matching a
            // ModifiedObject by Id or a gpoPolicySetting by name.
            detailsList.Items = detailsList.Items.Where(i =>
                !gpoItems.Any(g => g.Id == (i as ModifiedObject)?.Id || g.Id == (i as gpoPolicySetting)?.name)).ToArray();
            tabsContainer!.Components = gpoTransformers.AddToTail(detailsList);
        }
        else
        {
            // A single space rather than an empty label is set when there are no GPO rows.
            detailsList.Label = " ";
        }


        return source;
    }

    /// <summary>
    /// Checks run in order: a null value with a NullValueDecorator annotation returns that text,
    /// graph objects and sequences of them recurse, enum types use the enum converter or a
    /// beautified string, other values with possible values use the converter, and anything else is
    /// returned unchanged.
    /// </summary>
    private object? TransformValue(IEdmProperty? property, object? value,
        IEnumerable<effectiveAnnotation> annotations, int level, bool forceGetAll = false)
    {
        if (value == null)
        {
            var nullDecorator = property?.GetTermValue<string>(property.DeclaringType, annotations,
                ShortTerms.NullValueDecorator);
            if (nullDecorator != null)
            {
                return nullDecorator;
            }
        }
            

        if (value is GraphObject graphObject)
        {
            return TransformGraphValue(property, graphObject, annotations, level, forceGetAll);
        }

        if (value is IEnumerable<GraphObject> items)
        {
            return items.Select(item => TransformGraphValue(property, item, annotations, level, forceGetAll)).ToArray();
        }

        var possibleValues = property?.GetPropertyAnnotation(property.DeclaringType, annotations)
            ?.GetPossibleValues();
        if (property?.Type.Definition.AsElementType() is IEdmEnumType enumType)
        {
            if (possibleValues != null)
            {
                // level > 0 tells the converter the value is nested; a null display value falls
                // back to the raw value.
                return enumTypeConverter.GetDisplayValue(enumType, value, possibleValues, level > 0) ?? value;
            }

            return DisplayNameHelper.Beautify(value?.ToString(), true);
        }


        return possibleValues != null
            ? enumTypeConverter.GetDisplayValue(value, possibleValues)
            : value;
    }

    /// <summary>
    /// Returns null unless a decorator type resolves; null tells the caller to use TransformValue
    /// instead.
    /// </summary>
    private object? ApplyValueDecorator(string converterTypeName, object? value)
    {
        if (string.IsNullOrWhiteSpace(converterTypeName))
        {
            return null;
        }
        
        try
        {
            // The name is tried as given and then inside the FormControlTransformers namespace, so
            // short class names work.
            var converterType = System.Type.GetType(converterTypeName) ??
                                System.Type.GetType(
                                    "Cyverex.ServiceManager.UIScheme.Transformers.FormControlTransformers." +
                                    converterTypeName);
            if (converterType != null)
            {
                // A new converter is created on every call, so the type needs a public
                // parameterless constructor; a type that is not an IPrimitivePropertyTransformer
                // throws on the next line, and that exception is logged and yields null.
                var converterInstance = Activator.CreateInstance(converterType) as IPrimitivePropertyTransformer;
                return converterInstance!.Convert(value);
            }
        }
        catch (Exception e)
        {
            log.Error("Failed to apply converter " + converterTypeName, e);
        }
        
        return null;
    }

    /// <summary>
    /// Resolves the value's type from its own object type, else from the property's element type;
    /// an unresolved type returns the graph object unchanged.
    /// </summary>
    private object TransformGraphValue(IEdmProperty? property, GraphObject value,
        IEnumerable<effectiveAnnotation> annotations, int level, bool forceGetAll = false)
    {
        IEdmStructuredType? edmType = null;

        var typeName = value.GetObjectType();
        if (!string.IsNullOrEmpty(typeName))
        {
            edmType = edmSchema.GetStructuredType(typeName);
        }
        else
        {
            edmType = property?.Type.Definition.AsElementType() as IEdmStructuredType;
        }

        if (edmType == null)
        {
            return value;
        }

        var returnDatatype = edmType is IEdmEntityType;
        // Entity values are tagged with their type name, and soft-link values get the link type
        // when they carry no non-null "objectType" of their own.
        var returnAsParent = !returnDatatype && edmType.IsEqualOrDerivedFrom(softLinkType);
        var jObject = new JObject();
        if (returnDatatype)
        {
            jObject["objectType"] = typeName;
        }

        if (returnAsParent && !value.IsNotNullValue("objectType"))
        {
            var objectType = value.GetLinkType();
            if (!string.IsNullOrEmpty(objectType))
            {
                jObject["objectType"] = JToken.FromObject(objectType);
            }
        }

        // Properties are ordered by their PropertiesFormPosition annotation, with unpositioned
        // ones last (int.MaxValue).
        foreach (var (key, object1, edmProperty) in value.Properties
                     .Select(p => (p.Key, p.Value, edmSchema.GetProperty(edmType, p.Key)))
                     .OrderBy(p => p.Item3.GetTermIntValue(annotations, ShortTerms.PropertiesFormPosition) ?? int.MaxValue))
        {
            // Without forceGetAll, properties unknown to the schema or hidden for this type are
            // skipped.
            if (!forceGetAll && (edmProperty == null || edmProperty.IsHidden(annotations, edmType)))
            {
                continue;
            }

            // The first property, in position order, marked to show as the parent replaces the
            // whole object with its own transformed value, at the same level, and ends the loop.
            var showAsChild = edmProperty.ShowAsParentProperty(annotations, edmType);
            if (showAsChild)
            {
                return TransformValue(edmProperty, object1, annotations, level, forceGetAll);
            }

            var annoKey = (edmType?.FullTypeName() ?? edmProperty.DeclaringType?.FullTypeName()) + "/" + key;
            string propName;
            // Friendly names apply only to plain complex values; entities, soft links and forced
            // GPO values keep raw keys, and system properties keep raw keys too.
            if (!returnAsParent && !returnDatatype && !forceGetAll && edmProperty != null && !edmProperty.IsHidden(annotations, edmType))
            {
                var displayName = annotations.GetTermValue<string>(annoKey, ShortTerms.DisplayName);
                if (displayName == null)
                {
                    var isSystemProperty = annotations.GetTermBoolValue(annoKey, ShortTerms.System) == true;
                    propName = isSystemProperty ? key : key.ToDisplayName();
                }
                else
                {
                    propName = displayName;
                }
            }
            else
            {
                propName = key;
            }

            // Nested values are transformed one level deeper, which changes how enum display
            // values are produced.
            var transformedValue = TransformValue(edmProperty, object1, annotations, level + 1, forceGetAll);

            // Null results and strings that IsEmpty reports as empty are left out of the JObject.
            if (transformedValue != null)
            {
                if (transformedValue is not string transformedString ||
                    !transformedString.IsEmpty())
                {
                    jObject[propName] = JToken.FromObject(transformedValue);
                }
            }
        }

        return jObject;
    }

    /// <summary>
    /// A property the schema does not know is never hidden. One marked hidden always is. One marked
    /// HideWhenVirtualized is hidden when an annotation on the same type lists it as a native
    /// source and the annotated virtual property is also modified. E.g. native "a" mapped to
    /// virtual "v" with both modified shows only "v".
    /// </summary>
    private bool IsHiddenProperty(IEdmEntityType? nestedType, string propertyName, IEnumerable<effectiveAnnotation>? annotations, IEnumerable<string> modifiedProps)
    {
        var property = edmSchema.GetProperty(nestedType, propertyName);
        if (property is null)
        {
            return false;
        }
        
        if (property.IsHidden(annotations, nestedType))
        {
            return true;
        }

        // With no modified properties there is nothing to hide it behind, so it stays visible.
        if (modifiedProps is not {} || !modifiedProps!.Any())
        {
            return false;
        }

        if (property.GetPrimitiveTermValue<bool>(annotations, ShortTerms.HideWhenVirtualized, nestedType) == true)
        {
            var typeName = nestedType.FullTypeName();
            foreach (var effectiveAnnotation in annotations!)
            {
                var nativeProps = effectiveAnnotation.Get<IEnumerable<string>>(
                    ShortTerms.MappedFromNativeProperty);
                if (nativeProps is {} && nativeProps.Any())
                {
                    // The annotation target is "TypeName/property"; the first segment must match
                    // the nested type and the last names the virtual property.
                    var path = effectiveAnnotation.target.Split("/");
                    if (path.First() == typeName)
                    {
                        var varProp = path.Last();
                        
                        if (nativeProps != null && nativeProps.Any(m => m.Is(propertyName)) &&
                            modifiedProps.Any(a => a.Is(varProp)))
                        {
                            return true;
                        }
                    }
                }
            }
        }
        
        return false;
    }
}

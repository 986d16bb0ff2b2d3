/*
 * Turns schema operation metadata into UI form descriptions. ToSpecifier reads annotation terms
 * keyed by the operation's signature and builds an OperationSpecifier with toolbar order, titles,
 * icon, dependency list, footer and one OperationParamAnnotation per annotated parameter.
 * OperationParamToFormField maps a single operation parameter, plus an OperationParamAnnotation
 * like those ToSpecifier produces, to a form-field annotation. A picker annotation takes
 * precedence over the parameter's type. Otherwise the EDM type name chooses a text box, dropdown,
 * date-time box or checkbox, and any other type yields null.
 */
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Forms;
using Cyverex.ServiceManager.UIScheme.Core.Lists;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using Cyverex.ServiceManager.UIScheme.Transformers;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Cyverex.ServiceManager.UIScheme.Extentions
{
    public static class ActionExtentions
    {
        /// <summary>
        /// Every lookup uses operation.Signature as the annotation target. Terms that are absent
        /// fall back to defaults: Order is -1, HideFromGrid is false, and ParameterAnnotations is
        /// an empty array rather than null.
        /// </summary>
        public static OperationSpecifier ToSpecifier(this Schema.Contracts.Models.Operation operation, IEnumerable<Schema.Contracts.Models.Schema.effectiveAnnotation> annotations)
        {
            // The "as" cast leaves the icon null when the term is missing or is not a GraphObject.
            // Icon then becomes null through the null-conditional call below.
            var iconGraphObject = annotations
                .GetTermValue(operation.Signature, ShortTerms.Icon) as GraphObject;

            var okButtonName = annotations.GetTermValue<string>(operation.Signature, ShortTerms.OkButtonTitle);
            var cancelButtonName = annotations.GetTermValue<string>(operation.Signature, ShortTerms.CancelButtonTitle);
            var actionGroupName = annotations.GetTermValue<string>(operation.Signature, ShortTerms.ActionGroupName);

            // The footer is always built, so an annotated OK or Cancel title reaches the dialog;
            // with neither title set both texts stay null.
            var footer = new FormFooter
            {
                OkText = okButtonName,
                CancelText = cancelButtonName
            };

            // Dependencies are flattened into one semicolon-separated string, so ["a","b"] becomes
            // "a;b". Unlike the parameter method, an empty array here gives an empty string
            // instead of null.
            var dependsOn = annotations.GetTermValue<string[]>(operation.Signature, ShortTerms.DependsOn);
            string dependsFrom = dependsOn != null ? string.Join(";", dependsOn) : null;

            return new OperationSpecifier
            {
                Operation = operation,
                Order = annotations.GetTermIntValue(operation.Signature, ShortTerms.ActionToolbarPosition) ?? -1,
                DisplayName = annotations.GetTermValue<string>(operation.Signature, ShortTerms.DisplayName),
                Title = annotations.GetTermValue<string>(operation.Signature, ShortTerms.ActionTitle),
                Description = annotations.GetTermValue<string>(operation.Signature, ShortTerms.ConfirmationText),
                DependsOn = dependsFrom,
                HideFromGrid = annotations.GetTermBoolValue(operation.Signature, ShortTerms.HideActionFromGrid) ?? false,
                Icon = iconGraphObject?.Get<string>(ShortTerms.IconId, null),
                ParameterAnnotations = annotations
                    .GetTermValue<IEnumerable<GraphObject>>(operation.Signature, ShortTerms.ActionParameters)?
                    .Select(v => new OperationParamAnnotation(v))
                    .ToArray() ?? Array.Empty<OperationParamAnnotation>(),
                Footer = footer,
                GroupName = actionGroupName
            };
        }

        /// <summary>
        /// prmAnnotations may be null and is read with null-conditional access throughout, except
        /// in the picker branch, which only runs when it is non-null. The returned object's
        /// concrete type depends on the picker annotation and the EDM type name.
        /// </summary>
        public static FormFieldAnnotation OperationParamToFormField(
            this OperationParam prm,
            OperationParamAnnotation prmAnnotations
        )
        {
            // The type's string form, such as "Edm.String", is the switch key below.
            var type = prm.Type.ToString();

            // Every enum type is folded into one switch case, whatever its own full name is.
            if (prm.Type is IEdmEnumType) type = "Edm.Enum";

            // Null and empty dependency arrays both become null. For example, ["country"] becomes
            // "country" and ["a","b"] becomes "a;b".
            string dependsFrom = prmAnnotations?.DependsOn?.Length > 0 ? string.Join(";", prmAnnotations.DependsOn) : null;

            // A picker is checked before the type switch, so a parameter of any type that has a
            // picker annotation becomes an object picker.
            if (prmAnnotations?.Picker != null)
            {
                // Only the first entity set is used for querying. First() throws when the list is
                // empty.
                var entitySet = prmAnnotations.Picker.EntitySets.First();

                // Sorting is disabled only when SupportsSorting is exactly false, so a null value
                // keeps the column clickable. Render options exist only when a format string is
                // given. The picker's Name comes from the annotation name, not from prm.Name.
                // QueryPath prefixes the set path with "v0/", so "users" becomes "v0/users". Scope
                // is set only when the scope has a name.
                return new ObjectPickerAnnotation
                {
                    Columns = prmAnnotations.Picker.Columns.Select(c =>
                        new Column
                        {
                            FieldName = c.Name,
                            isResizable = false,
                            ColumnActionsMode = c.SupportsSorting == false ? ColumnActionsMode.Disabled : ColumnActionsMode.Clickable,
                            Name = c.DisplayName,
                            RenderOptions = string.IsNullOrEmpty(c.FormatValue) ? null : new ColumnRenderOptions
                            {
                                Formatter = c.FormatValue,
                                NullValueDecorator = c.NullValueDecorator
                            }
                        }).ToArray(),
                    Name = prmAnnotations.Name,
                    Label = prmAnnotations.DisplayName ?? prmAnnotations.Name.ToDisplayName(),
                    PopupTitle = StringUtils.ToDisplayName($"{Strings.Select} {entitySet.Name ?? prmAnnotations.Name}"),
                    PopupCloseButtonName = Strings.Select,
                    Path = prmAnnotations.Picker.Path,
                    Multiselect = prmAnnotations.Picker.MultiSelect,
                    QueryPath = $"v0/{entitySet.Path}",
                    SelectPropertyName = entitySet.Select,
                    Required = !prm.IsOptional,
                    Filter = entitySet.Filter,
                    Type = prm.Type.FullTypeName(),
                    Tooltip = prmAnnotations.Tooltip,
                    Scope = prmAnnotations.Picker?.Scope?.Name != null
                        ? new Scope(prmAnnotations.Picker.Scope.Name, prmAnnotations.Picker.Scope?.Path)
                        : null,
                    DependsFrom = dependsFrom,
                    defaultValue = prmAnnotations.DefaultValue
                };
            }

            // Types without a case fall through to the final return and produce no field.
            switch (type)
            {
                // A string parameter with possible values becomes a dropdown, and one without them
                // becomes a text box.
                case "Edm.String":
                    var pvs = prmAnnotations?.PossibleValues?.Items;
                    if (pvs != null && pvs.Any())
                    {
                        // Items without a Name are dropped. Key and Value prefer the item's Value
                        // as a string and fall back to its Name, while Text prefers the Name. For
                        // example, {Name "High", Value 3} gives Key "3", Value "3" and Text
                        // "High".
                        var options = pvs
                            .Where(pv => pv?.Name != null)
                            .Select(pv => new DropdownOption
                            {
                                Key = pv.Value?.ToString() ?? pv.Name,
                                Text = pv.Name ?? pv.Value?.ToString(),
                                Value = (pv.Value?.ToString() ?? pv.Name)
                            })
                            .ToArray();
                        // A blank default preselects the first option.
                        if (string.IsNullOrWhiteSpace(prmAnnotations?.DefaultValue))
                            options[0].Selected = true;
                        else
                        {
                            // A default is matched against the option Value, not the Text. When
                            // nothing matches, no option is selected.
                            var option = options.FirstOrDefault(o => o.Value?.ToString() == prmAnnotations.DefaultValue);
                            if (option != null) option.Selected = true;
                        }
                        // The dropdown reports "Edm.Enum" as its type even though the parameter is
                        // a string.
                        return new DropDownFieldAnnotation
                        {
                            Name = prm.Name,
                            Label = prmAnnotations?.DisplayName ?? prm.Name.ToDisplayName(),
                            Required = !prm.IsOptional,
                            Type = "Edm.Enum",
                            Options = options,
                            DependsFrom = dependsFrom,
                            Tooltip = prmAnnotations?.Tooltip
                        };
                    }

                    return new TextFieldAnnotation()
                    {
                        Name = prm.Name,
                        Label = prmAnnotations?.DisplayName ?? prm.Name.ToDisplayName(),
                        Required = !prm.IsOptional,
                        Type = type,
                        Pattern = prmAnnotations?.Pattern,
                        DependsFrom = dependsFrom,
                        PlaceHolder = prmAnnotations?.Placeholder,
                        IsMultiline = prmAnnotations?.Multiline,
                        Value = prmAnnotations?.DefaultValue,
                        IsConfidential = prmAnnotations?.Confidential,
                        Tooltip = prmAnnotations?.Tooltip,
                        Disabled = prmAnnotations?.ReadOnly,
                        Note = prmAnnotations?.Note
                    };


                // Integers use the same text box as strings, with no dropdown and no Note. Type
                // stays "Edm.Int32", so the field can still be told apart from a string.
                case "Edm.Int32":
                    return new TextFieldAnnotation()
                    {
                        Name = prm.Name,
                        Label = prmAnnotations?.DisplayName ?? prm.Name.ToDisplayName(),
                        Required = !prm.IsOptional,
                        Type = type,
                        Pattern = prmAnnotations?.Pattern,
                        DependsFrom = dependsFrom,
                        PlaceHolder = prmAnnotations?.Placeholder,
                        IsMultiline = prmAnnotations?.Multiline,
                        Value = prmAnnotations?.DefaultValue,
                        IsConfidential = prmAnnotations?.Confidential,
                        Tooltip = prmAnnotations?.Tooltip,
                        Disabled = prmAnnotations?.ReadOnly
                    };

                case "Edm.DateTime":
                case "Edm.DateTimeOffset":

                    // Both date and time parts are shown for either EDM type.
                    var dateTimeField =  new DateTimeBoxAnnotation()
                    {
                        Name = prm.Name,
                        Label = prmAnnotations?.DisplayName ?? prm.Name.ToDisplayName(),
                        Required = !prm.IsOptional,
                        Type = type,
                        DependsFrom = dependsFrom,
                        PlaceHolder = prmAnnotations?.Placeholder,
                        Tooltip = prmAnnotations?.Tooltip,
                        ShowDate = true,
                        ShowTime = true,
                        Value = prmAnnotations?.DefaultValue != null ? DateTime.Parse(prmAnnotations?.DefaultValue, null, DateTimeStyles.AssumeUniversal) : null,
                        DateValidation = new Validation
                        {
                            Errors = new ValidationErrors
                            {
                                Required = Strings.FieldRequired,
                                Pattern = Strings.InvalidDateFormat
                            }
                        },
                        TimeValidation = new Validation
                        {
                            Errors = new ValidationErrors
                            {
                                Required = Strings.FieldRequired,
                                Pattern = Strings.InvalidTimeFormat
                            }
                        },
                    };

                    return dateTimeField;

                case "Edm.Boolean":
                    // The checkbox sets no Required flag.
                    return new CheckboxFieldAnnotation()
                    {
                        Name = prm.Name,
                        Label = prmAnnotations?.DisplayName ?? prm.Name.ToDisplayName(),
                        Type = type,
                        Value = prmAnnotations?.DefaultValue == "true",
                        DependsFrom = dependsFrom,
                        Tooltip = prmAnnotations?.Tooltip,
                        Note = prmAnnotations?.Note
                    };
                case "Edm.Enum":
                    var enumType = prm.Type as IEdmEnumType;

                    var pvss = prmAnnotations?.PossibleValues?.Items;
                    var members = enumType.Members;
                    if (pvss?.Any() == true)
                        members = members.Where(p => pvss.FirstOrDefault(pp => p.Value.Value == pp.GetLongValue()) != null);

                    // Members named "undefined" never become options. An option's Key and Value
                    // are the member name, and its Text is the matching item's Name or, when none
                    // exists, the member name in display form.
                    var options2 = members
                        .Where(m => m != null && m.Name != "undefined")
                        .Select(m => new DropdownOption
                        {
                            Key = m.Name,
                            Text = pvss?.FirstOrDefault(pp => pp.GetLongValue() == m.Value.Value)?.Name ??
                                   m.Name.ToDisplayName(),
                            Value = m.Name
                        })
                        .ToArray();
                    // An empty or whitespace default preselects the first option; nothing is
                    // preselected when filtering leaves no member, for example when every matching
                    // member is named "undefined".
                    if (string.IsNullOrWhiteSpace(prmAnnotations?.DefaultValue))
                    {
                        if (options2.Length > 0) options2[0].Selected = true;
                    }
                    else
                    {
                        // The default is compared with the member name, not its number. For
                        // example, "High" selects the member named High, but "3" matches nothing.
                        var option = options2.FirstOrDefault(o => o.Value?.ToString() == prmAnnotations.DefaultValue);
                        if (option != null) option.Selected = true;
                    }
                    return new DropDownFieldAnnotation
                    {
                        Name = prm.Name,
                        Label = prmAnnotations?.DisplayName ?? prm.Name.ToDisplayName(),
                        Required = !prm.IsOptional,
                        Type = type,
                        Options = options2,
                        DependsFrom = dependsFrom,
                        Tooltip = prmAnnotations?.Tooltip,
                        Note = prmAnnotations?.Note
                    };
            }

            // Reached only by types the switch does not handle.
            return null;
        }
    }
}

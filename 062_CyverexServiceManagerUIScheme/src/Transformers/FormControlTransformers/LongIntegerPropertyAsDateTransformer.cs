/*
 * Shows Int64 Windows file-time values as read-only dates. A positive value other than
 * long.MaxValue goes through the CreateDateValue hook and the field is typed "date". Zero,
 * negative values and long.MaxValue show the text returned by the NilValue hook. The two
 * subclasses override those hooks: one moves account expiry back a day and truncates it to a date,
 * the other changes the empty-value text. All three are non-default, so the transformer set picks
 * them only on explicit request.
 */
using System;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.UIScheme.Transformers.FormControlTransformers;

public class LongIntegerPropertyAsDateTransformer : PrimitivePropertyTransformer
{
    public override bool Default { get; } = false;

    public LongIntegerPropertyAsDateTransformer() : base(new[]
    {
        EdmPrimitiveTypeKind.Int64
    })
    {
    }

    public override UIComponent Create(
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
        object propertyValue)
    {
        var label = MakeLabel(hideLabel, context.UseFormAnnotations, displayName, name);

        string type = null;
        object value = null;

        // A value that is not a boxed long, including null, leaves both value and type null, so
        // the field is empty and untyped.
        if (propertyValue is long long_value)
        {
            // The guard also keeps negative values away from DateTime.FromFileTime, which rejects
            // them.
            if (long_value != long.MaxValue && long_value > 0)
            {
                value = CreateDateValue(long_value);
                type = "date";
            }
            else
                value = NilValue();
        }

        // The field is always disabled, never required and has no model path, so edits are never
        // written back whatever isReadonly says.
        return new TextField
        {
            Required = false,
            Id = context.GetId(name),
            Type = type,
            Label = label,
            Disabled = true,
            Errors = new ValidationErrors
            {
                Required = Strings.FieldRequired
            },
            Value = value,
            Tooltip = tooltip,
            ModelProperty = null
        };
    }

    /// <summary>
    /// FromFileTime reads the value as 100-nanosecond intervals since 1601 UTC and returns local
    /// time.
    /// </summary>
    protected virtual DateTime CreateDateValue(long value)
        => DateTime.FromFileTime(value);

    protected virtual string NilValue()
        => Strings.Never;
}

/// <summary>
/// The stored instant falls on the day after the displayed expiry date, so the hook shifts it back
/// by one day.
/// </summary>
public class AccountExpiresTransformer : LongIntegerPropertyAsDateTransformer
{
    protected override DateTime CreateDateValue(long value)
    {
        // The local time from the base is shifted before the time part is cut off, so any hour on
        // the stored day maps to the previous calendar date at midnight.
        var t = base.CreateDateValue(value);
        
        // Expiration day is 1~24h 31 of Dec and it stores as 0~23h 01 of Jan
        t = t.AddDays(-1);
        return t.Date;
    }
}

/// <summary>
/// Display and conversion stay as in the base; only the text for zero, negative or maximal values
/// differs.
/// </summary>
public class LastLogonTimestampTransformer : LongIntegerPropertyAsDateTransformer
{
    protected override string NilValue()
        => Strings.NoSuchValues;
}

/*
 * Base class for the primitive-kind transformers. It stores the kinds a subclass accepts, answers
 * CanCreate from that list and supplies the label rule. Each subclass implements Create. Default
 * tells the transformer set whether it may choose the transformer without an explicit request;
 * subclasses override it to opt out.
 */
using System;
using System.Linq;
using Cyverex.ServiceManager.UIScheme.Core;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.UIScheme.Transformers.FormControlTransformers;

public abstract class PrimitivePropertyTransformer : IPrimitivePropertyTransformer
{
    protected EdmPrimitiveTypeKind[] AllowedPrimitives { get; }
    public virtual bool Default { get; } = true;

    protected PrimitivePropertyTransformer(EdmPrimitiveTypeKind[] allowedPrimitives)
    {
        AllowedPrimitives = allowedPrimitives;
    }

    /// <summary>
    /// Example: with displayName "Name" and name "cn", the result is "Name (cn)" when annotations
    /// are off and "Name" when they are on. A hidden label gives null.
    /// </summary>
    protected string MakeLabel(bool hideLabel, bool useFormAnnotations, string displayName, string name)
    {
        string label = null;
        if (!hideLabel)
        {
            label = displayName;

            if (!useFormAnnotations)
            {
                label += $" ({name})";
            }
        }

        return label;
    }

    /// <summary>
    /// Matching is exact, so a subclass accepts only the kinds passed to its constructor.
    /// </summary>
    public bool CanCreate(EdmPrimitiveTypeKind primitiveKind) => AllowedPrimitives
        .Any(kind => primitiveKind == kind);

    public virtual object Convert(object value)  => value;

    public abstract UIComponent Create(IUISchemeContext context, string name, string displayName,
        EdmPrimitiveTypeKind primitiveKind, bool isRequired, bool? isReadonly, bool hideLabel, bool? isConfidential,
        string tooltip, string placeholder, string pattern, object propertyValue);
}

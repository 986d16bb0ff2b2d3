/*
 * Handles Duration properties by turning a TimeSpan into its ISO 8601 duration text and then
 * building the same text field as the string transformer.
 */
using System;
using System.Xml;
using Cyverex.ServiceManager.UIScheme.Core;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.UIScheme.Transformers.FormControlTransformers
{
    public class TimeSpanPropertyTransformer : StringPropertyTransformer
    {
        public TimeSpanPropertyTransformer() 
            : base(new[] { EdmPrimitiveTypeKind.Duration })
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
            if (propertyValue is TimeSpan value)
            {
                // XmlConvert gives the xsd:duration form, so 1 hour 30 minutes becomes "PT1H30M";
                // values of other types pass through unchanged.
                propertyValue = XmlConvert.ToString(value);
            }

            // The placeholder argument is replaced by null, so duration fields never show the
            // caller's placeholder. The base's password rules still apply through the name or the
            // confidential flag.
            return base.Create(
                context, 
                name, 
                displayName, 
                primitiveKind, 
                isRequired, 
                isReadonly, 
                hideLabel, 
                isConfidential, 
                tooltip, 
                null, 
                pattern, 
                propertyValue);
        }
    }
}

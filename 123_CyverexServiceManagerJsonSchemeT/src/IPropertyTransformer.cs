/*
 * Turns the descriptions of one property into a single form field.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;
public interface IPropertyTransformer
{
    FormField Transform(PropertyDescriptions properyDescriptions);
}

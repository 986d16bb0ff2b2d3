/*
 * Binds the objectPicker entity set to IObjectPickerProvider through BaseRuleController; this
 * class adds no actions of its own.
 */
using Microsoft.AspNet.OData.Routing;

using Cyverex.Api.Core.Contracts.Providers;

using Cyverex.Api.OData.Admin.Contracts.Model;

namespace Cyverex.Api.OData.Admin.Controllers
{
    [ODataRoutePrefix("objectPickers")]
    public sealed class ObjectPickersController : BaseRuleController<objectPicker, IObjectPickerProvider>
    {
        public ObjectPickersController(IObjectPickerProvider provider) : base(provider)
        {
        }
    }
}

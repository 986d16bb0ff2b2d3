/*
 * Wraps an untyped EDM entity object in a SimpleCreatedODataResult, so a controller can return a
 * created response for a runtime-typed entity.
 */
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Formatter;
using Microsoft.AspNetCore.Mvc;

namespace Cyverex.ServiceManager.Configuration.Routing.Extensions;

internal static class ODataControllerExtensions
{
    internal static IActionResult CreatedEx(this ODataController controller, EdmEntityObject entityObject)
    {
        return new SimpleCreatedODataResult<EdmEntityObject>(entityObject);
    }
}

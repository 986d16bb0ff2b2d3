using Cyverex.ServiceManager.JsonScheme.Logic.Serialization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Serialization;

namespace Cyverex.ServiceManager.JsonScheme.Api;

/// <summary>
/// Abstraction for json scheme controllers
/// </summary>
public abstract class SchemeControllerBase : ControllerBase
{
	/// <summary>
	/// Converts an object to a json result which generated in a different way than the regular api to make backend properties lowercase and frontend properties pascal
	/// </summary>
	/// <param name="value"></param>
	/// <returns></returns>
	protected static JsonResult Json(object value) => new(value, JsonSettings.Default);
}

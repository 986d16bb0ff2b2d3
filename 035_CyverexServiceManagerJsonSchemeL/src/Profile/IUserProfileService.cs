/*
 * Contract for named user profile elements grouped by element class: delete one, fetch one as a
 * JSON token, list a class's elements as strings, and save a JSON object, which returns a JObject.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.JsonScheme.Logic.Profile;

public interface IUserProfileService
{
    Task DeleteElementAsync(string elementClass, string name);

    Task<JToken> GetElementAsync(string elementClass, string name);

    Task<IEnumerable<string>> GetElementsAsync(string elementClass);

    Task<JObject> SaveElementAsync(string elementClass, string name, JObject scheme);
}

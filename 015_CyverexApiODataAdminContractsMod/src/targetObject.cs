/*
 * Points at an object by Id, with a display name, the name of its id field and its identity type.
 */
namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class targetObject
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string IdFieldName { get; set; }
        public string IdentityType { get; set; }
    }
}

/*
 * A webQuery subtype with no members of its own, set apart only by its type.
 */
namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class objectPicker : webQuery
    {
    }
}

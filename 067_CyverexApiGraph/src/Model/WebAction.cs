/*
 * Sealed Rule subtype with no members of its own, annotated in GraphApiConfig with
 * GetOnPostSetSupported false.
 */
namespace Cyverex.Api.Graph.Model
{
    public sealed class WebAction : Rule
    {
    }
}

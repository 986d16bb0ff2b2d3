/*
 * Turns a parsed OData path into a relative URL-style string by walking its segments in order and
 * growing one StringBuilder. Ordinary segments are translated and appended. Operation and
 * operation-import segments may instead append an entity-set path, or restart the builder from a
 * type name. A restart by return type also flags the next ordinary segment, which then restarts
 * the builder from its own type. Leading slashes are trimmed from the result.
 */
using System.Linq;
using System.Text;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Provider.Query;

internal static class PathExtension
{
    public static string ToUrlPath(this ODataPath path)
    {
        var sb = new StringBuilder();
        var translator = new ResourcePathTranslator(false);

        ODataPathSegment previous = null;
        // Set when an operation's result has no entity set, so the following segment supplies a
        // type name instead of being translated.
        var setReturnType = false;

        foreach (var segment in path)
        {
            if (segment is OperationImportSegment)
            {
                var oi = (segment as OperationImportSegment).OperationImports.FirstOrDefault();
                if (oi.EntitySet is EdmPathExpression exp) sb.Append(exp.Path);
                else
                {
                    sb = oi.Operation.ReturnType != null ?
                        new StringBuilder(oi.Operation.ReturnType.FullName()) :
                        new StringBuilder("Edm.Untyped");

                    setReturnType = true;
                }
            }
            else if (segment is OperationSegment)
            {
                var os = segment as OperationSegment;
                var op = os.Operations.FirstOrDefault();

                // Only a bound operation whose binding parameter type matches the previous
                // segment's type changes the builder; any other operation segment leaves it
                // unchanged.
                if (op.IsBound && previous != null && op.Parameters.First().Type.Definition == previous.EdmType)
                {
                    if (op.EntitySetPath != null)
                    {
                        // Skip(1) drops the binding parameter; for an entity-set path of
                        // bindingParameter/Members this appends /Members.
                        foreach (var item in op.EntitySetPath.PathSegments.Skip(1))
                        {
                            sb.Append('/');
                            sb.Append(item);
                        }
                    }
                    else if (os.EntitySet != null)
                    {
                        sb = new StringBuilder(os.EntitySet.Name);
                    }
                    else
                    {
                        sb = op.ReturnType != null ?
                            new StringBuilder(op.ReturnType.FullName()) :
                            new StringBuilder("Edm.Untyped");

                        setReturnType = true;
                    }
                }
            }
            else if (setReturnType)
            {
                sb = new StringBuilder(segment.EdmType.FullTypeName());
                setReturnType = false;
            }
            else
            {
                sb.Append(segment.TranslateWith(translator));
            }

            previous = segment;
        }

        return sb.ToString().TrimStart('/');
    }
}

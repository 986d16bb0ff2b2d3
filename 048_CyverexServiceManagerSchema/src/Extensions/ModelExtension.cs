/*
 * Serializes an OData EDM model as CSDL XML into an in-memory string, flushing the writer so
 * buffered output reaches the builder first.
 */
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Csdl;
using System.Text;
using System.Xml;

namespace Cyverex.ServiceManager.Schema.Extensions;

public static class ModelExtension
{
    public static string ToXml(this IEdmModel model)
    {
        var s = new StringBuilder();

        using (var xw = XmlWriter.Create(new StringWriter(s)))
        {
            var res = CsdlWriter.TryWriteCsdl(model, xw, CsdlTarget.OData, out var errors);

            xw.Flush();
            // The buffer is read inside the using block, after the explicit flush, because the
            // XmlWriter may still hold unwritten output until flushed.
            return s.ToString();
        }
    }
}

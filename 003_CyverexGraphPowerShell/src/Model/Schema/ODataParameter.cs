/*
 * Schema description of one method parameter; ToString gives its type and name separated by a
 * space.
 */
using System;

namespace Cyverex.Graph.PowerShell.Model.Schema
{
    public sealed class ODataParameter : ODataSchemaObject
    {
        public ODataType Type { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1}", Type, Name);
        }
    }
}

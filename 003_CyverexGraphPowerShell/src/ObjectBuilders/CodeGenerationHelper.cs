namespace Cyverex.Graph.PowerShell.ObjectBuilders
{
    using Cyverex.Graph.Client.OData.Schema;
    using Cyverex.Graph.Common;
    using System;
    using System.Linq;
    using System.Management.Automation;

    /// <summary>
    /// This class is used to generate pseudo code based on schema metadata.
    /// </summary>
    internal static class CodeGenerationHelper
    {
        /// <summary>
        /// Converts input schema to PSScriptMethod.
        /// </summary>
        /// <param name="name">The method name.</param>
        /// <param name="op">Schema type descriptor with operation metadata.</param>
        /// <param name="psObject">PowerShell psObject.</param>
        /// <returns>Output <see cref="PSObject"/>.</returns>
        public static PSObject AddMethod(string name, ODataOperationDescriptor op, PSObject psObject)
        {
            ExceptionHelper.CheckArgumentNotNull(psObject, "psObject");

            // The binding parameter is supplied by the object itself, so it is left out of the
            // script parameter list; "a", "b" gives "$a, $b".
            var args = string.Join(", ", op.Parameters.Where(o => !StringComparer.OrdinalIgnoreCase.Equals(o.Name, "bindingParameter")).Select(o => "$" + o.Name));
            // With no parameters the script block has no param line rather than an empty param().
            var paramsLine = args.Length > 0 ? $"param({args})" : string.Empty;
            // Single quotes are doubled so the name stays inside the PowerShell single-quoted
            // string; o'x becomes o''x.
            var quotedName = name?.Replace("'", "''");
            psObject.Methods.Add(new PSScriptMethod(name, ScriptBlock.Create($@"
{paramsLine}
    $this.InvokeMethod('{quotedName}', $PSBoundParameters)
")));

            return psObject;
        }
    }
}

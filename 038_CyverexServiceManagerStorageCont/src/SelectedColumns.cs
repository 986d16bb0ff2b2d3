#region Usings directives

using System.Collections.Generic;
using Cyverex.ServiceManager.Storage.Contracts.Models;

#endregion

namespace Cyverex.ServiceManager.Storage.Contracts
{
    /// <summary>
    /// Class that represents the selected columns in a query
    /// </summary>
    public class SelectedColumns
    {
        #region Properties

        /// <summary>
        /// Scope of query
        /// </summary>
        public string Scope { get; set; }

        /// <summary>
        /// Selected columns/properties
        /// </summary>
        public IEnumerable<string> Expressions { get; set; }

        /// <summary>
        /// Source
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Selected Columns
        /// </summary>
        public IEnumerable<PropDefinition> Properties { get; set; }

        #endregion
    }
}

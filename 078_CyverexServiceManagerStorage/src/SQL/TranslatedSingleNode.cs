/*
 * Carries an expression string together with the SelectedColumn it belongs to; both are set
 * through internal properties.
 */
using Microsoft.OData.UriParser;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Extensions;

namespace Cyverex.ServiceManager.Storage.SQL
{
    internal class TranslatedSingleNode
    {
        internal string Expression { get; set; }
        internal SelectedColumn Column { get; set; }
    }
}

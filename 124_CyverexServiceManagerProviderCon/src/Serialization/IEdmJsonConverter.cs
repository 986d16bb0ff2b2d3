/*
 * Declares a contract that turns an OData EDM object into a JSON string.
 */
using System;
using Microsoft.AspNet.OData;

namespace Cyverex.ServiceManager.Provider.Contracts.Serialization
{
    [Obsolete]
    public interface IEdmJsonConverter
    {
        string CreateJsonString(IEdmObject source);
    }
}

/*
 * Declares an Exchange schema over OData EDM types. It is initialised from an ISchemaReader and
 * exposes a native model. It maps a structured type to its native type, answers whether queries or
 * property sets are supported, and lists the mapped and user-writable properties.
 */
using System.Collections.Generic;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts
{
    public interface IExchangeSchema
    {
        void Init(ISchemaReader reader);

        IEdmModel NativeModel { get; }

        IEdmStructuredType GetNativeType(IEdmStructuredType type);

        bool IsQuerySupported(IEdmStructuredType type, string name);

        bool IsPropertySetSupported(IEdmStructuredType type);

        string GetSoftDeletedQuery(IEdmStructuredType type);

        IEnumerable<IEdmProperty> MappedCasProps { get; }

        IEnumerable<IEdmProperty> MappedRcptProps { get; }

        IEnumerable<IEdmProperty> MappedPlaceProps { get; }

        IEnumerable<IEdmProperty> MappedCalendarProps { get; }

        IEnumerable<string> UserWritableProps { get; }
    }
}

/*
 * Pairs a property set's Guid Id, the merge key, with its name.
 */
using System;

namespace Cyverex.ServiceManager.ActiveDirectory.Schema
{
    internal sealed class AdSchemaPropertySet
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}

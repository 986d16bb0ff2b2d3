/*
 * Holds three arrays of schema properties, grouped as added, removed and updated; no comparison
 * logic lives here.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Schema
{
    public class PropertyDifference
    {
        public Contracts.Models.Schema.schemaProperty[] Added { get; set; }
        public Contracts.Models.Schema.schemaProperty[] Removed { get; set; }
        public Contracts.Models.Schema.schemaProperty[] Updated { get; set; }
    }
}

/*
 * An extension entry: its id, version, enabled flag and setting values.
 */
using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class @extension
    {
        public string ExtensionID { get; set; }
        public string Version { get; set; }
        public bool Enabled { get; set; }
        public IEnumerable<settingValue> ExtensionSettings { get; set; }
    }
}

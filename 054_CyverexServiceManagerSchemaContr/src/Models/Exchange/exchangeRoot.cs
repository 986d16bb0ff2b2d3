/*
 * Root entity for an Exchange system, exposing name, version and status strings that are read from
 * and written to the inherited member store. Each property carries both DefaultSet and Computed.
 * These attributes are only markers here, and the setters stay public, so code can still assign
 * these values directly.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Exchange
{
    public class exchangeRoot : entity
    {
        [DefaultSet]
        [Computed]
        public string name
        {
            get { return GetMember<string>("name"); }
            set
            {
                SetMember(value, "name");
            }
        }

        [DefaultSet]
        [Computed]
        public string version
        {
            get { return GetMember<string>("version"); }
            set
            {
                SetMember(value, "version");
            }
        }

        [DefaultSet]
        [Computed]
        public string status
        {
            get { return GetMember<string>("status"); }
            set
            {
                SetMember(value, "status");
            }
        }
    }
}

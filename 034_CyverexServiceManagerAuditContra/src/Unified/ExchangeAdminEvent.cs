/*
 * Holds an Exchange admin record with its parameters, modified properties and session data, and
 * adds the parameters to the base text form.
 */
using System.Linq;

namespace Cyverex.ServiceManager.Audit.Contracts.Unified
{
    public class ExchangeAdminEvent : UnifiedLogEvent
    {
        public string ModifiedObjectResolvedName { get; set; }

        public NameValuePair[] Parameters { get; set; }

        public UnifiedModifiedProperty[] ModifiedProperties { get; set; }

        public bool ExternalAccess { get; set; }


        public string OriginatingServer { get; set; }

        public string OrganizationName { get; set; }

        public string AppId { get; set; }

        public string ClientAppId { get; set; }

        public string SessionId { get; set; }

        public override string ToString()
        {
            // A null Parameters gives an empty list, so the output ends with Params: and nothing
            // after it; two parameters print as A = 1; B = 2.
            var @params = string.Join("; ", Parameters?.Select(p => p.Name + " = " + p.Value) ?? Enumerable.Empty<string>());
            return (base.ToString() + "  Params: " + @params);
        }
    }
}

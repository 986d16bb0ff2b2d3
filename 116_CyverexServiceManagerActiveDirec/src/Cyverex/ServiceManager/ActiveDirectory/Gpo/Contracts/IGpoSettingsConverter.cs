/*
 * Declares a contract that turns an untyped GPO report object into policy settings for a domain,
 * with the domain SID optional.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Contracts
{
    public interface IGpoSettingsConverter
    {
        IEnumerable<gpoPolicySetting> ConvertFromGpoReport(
            object report,
            string domainId,
            string domainSid = null
        );
    }
}

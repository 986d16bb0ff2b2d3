using System.Security.Principal;
using System.Text.RegularExpressions;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils
{
    public static class SddlPatcher
    {
        // Regex to locate SDDL Control Access, SDDL and Control Access full name records >
        // ...(?<SD>(?:O:\w+)?(?:G:\w+)?(?:D:.*)?(?:S:.*)?(?:\([ADOULMXRSPZTF]+;[CIONPDSAFTCR]*;(?:[A-Z]+|0x[0-9a-fA-F]+);[a-fA-F0-9\-]*;[a-fA-F0-9\-]*;\w+\))+)...
        private static readonly Regex SidRegex = new("(?<SD>(?:O:\\w+)?(?:G:\\w+)?(?:D:.*)?(?:S:.*)?(?:\\([ADOULMXRSPZTF]+;[CIONPDSAFTCR]*;(?:[A-Z]+|0x[0-9a-fA-F]+);[a-fA-F0-9\\-]*;[a-fA-F0-9\\-]*;\\w+\\))+)");

        // Regex to locate SDDL Owner and Group records within the SDDL record >
        // ...(?<=[OG]:)(?'Sid'\w{2})...
        private static readonly Regex OwnerSidRegex = new("(?<=[OG]:)(?'Sid'\\w{2})");

        // Regex to locate SDDL DACL and SACL records within the SDDL record >
        // ...(?<=\([ADOULMXRSPZTF]+;[CIONPDSAFTCR]*;(?:[A-Z]+|0x[0-9a-fA-F]+);[a-fA-F0-9\-]*;[a-fA-F0-9\-]*;)(?'Sid'\w{2})(?=\))...
        private static readonly Regex AceSidRegex = new("(?<=\\([ADOULMXRSPZTF]+;[CIONPDSAFTCR]*;(?:[A-Z]+|0x[0-9a-fA-F]+);[a-fA-F0-9\\-]*;[a-fA-F0-9\\-]*;)(?'Sid'\\w{2})(?=\\))");

        // Mapping Aliases to Well Known SIDs to enable search retrieving Domain Specific SIDs
        private static readonly Dictionary<string, WellKnownSidType> SidAliasToKnownSid = new()
        {
            { "LA", WellKnownSidType.AccountAdministratorSid },
            { "LG", WellKnownSidType.AccountGuestSid },
            { "DA", WellKnownSidType.AccountDomainAdminsSid },
            { "DU", WellKnownSidType.AccountDomainUsersSid },
            { "DG", WellKnownSidType.AccountDomainGuestsSid },
            { "DC", WellKnownSidType.AccountComputersSid },
            { "DD", WellKnownSidType.AccountControllersSid },
            { "CA", WellKnownSidType.AccountCertAdminsSid },
            { "SA", WellKnownSidType.AccountSchemaAdminsSid },
            { "EA", WellKnownSidType.AccountEnterpriseAdminsSid },
            { "PA", WellKnownSidType.AccountPolicyAdminsSid },
            { "RS", WellKnownSidType.AccountRasAndIasServersSid },
            { "RO", WellKnownSidType.WinNewEnterpriseReadonlyControllersSid }
        };

        public static string ReplaceSid(string input, SecurityIdentifier domainSid)
        {
            // Alias replacement happens only inside text matched as an SDDL string; other text in
            // the input is returned unchanged.
            return SidRegex.Replace(input, m =>
            {
                // SDDL Record
                if (m.Groups["SD"].Success)
                {
                    // Sub SDDL record
                    var newSd = m.Groups["SD"].Value;

                    // Overwrite original SDDL
                    newSd = OwnerSidRegex.Replace(newSd, m =>
                    {
                        // SID Alias
                        if (m.Groups["Sid"].Success)
                        {
                            var sidAlias = m.Groups["Sid"].Value;
                            //check the SDDL SID alias is known
                            if (SidAliasToKnownSid.TryGetValue(sidAlias, out var archetype))
                            {
                                // The domain SID supplies the prefix for domain-relative accounts;
                                // for example DA under S-1-5-21-x-y-z becomes S-1-5-21-x-y-z-512.
                                return new SecurityIdentifier(archetype, domainSid).Value;
                            }
                        }

                        return m.Value;
                    });

                    // Overwrite original SDDL
                    newSd = AceSidRegex.Replace(newSd, m =>
                    {
                        // SID Alias
                        if (m.Groups["Sid"].Success)
                        {
                            var sidAlias = m.Groups["Sid"].Value;
                            //check the SDDL SID alias is known
                            if (SidAliasToKnownSid.TryGetValue(sidAlias, out var archetype))
                            {
                                return new SecurityIdentifier(archetype, domainSid).Value;
                            }
                        }

                        return m.Value;
                    });

                    return newSd;
                }

                return m.Value;
            });
        }
    }
}

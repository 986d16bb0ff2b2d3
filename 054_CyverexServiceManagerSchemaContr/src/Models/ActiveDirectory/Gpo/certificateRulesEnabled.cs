/*
 * IgnoreCertificateRules = 0, so the default value is IgnoreCertificateRules.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum certificateRulesEnabled
{
    IgnoreCertificateRules,
    EnforceCertificateRules
}

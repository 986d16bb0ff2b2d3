/*
 * Marks a gpoCertificate entry as a root certificate and adds no members of its own.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    public class gpoRootCertificate : gpoCertificate
    {
        public gpoRootCertificate()
        {
            // Base constructors run first, so this type replaces the ones they set.
            this.SetObjectType("microsoft.ad.gpoRootCertificate");
        }
    }
}

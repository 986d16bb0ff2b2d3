/*
 * A gpoCertificate with no extra members; only its object type, microsoft.ad.gpoEFSRecoveryAgent,
 * sets it apart.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoEFSRecoveryAgent : gpoCertificate
{
    public gpoEFSRecoveryAgent() : base()
    {
        this.SetObjectType("microsoft.ad.gpoEFSRecoveryAgent");
    }
}

using System.Collections;
using System.Collections.Generic;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager
{
    internal partial class CPSHost
    {
        // The commands a child PowerShell session's host is handed by its session service (PSSessionService)
        public delegate string RunReplicationProcessAction();
        public delegate void CheckLicenseIntAction(IDictionary<string, bool> extStatuses, List<PmExtension> pmExtModules, PSQueryPolicyRule retPolicy,
            HashSet<string> extUsedInRule, out bool showFreeWareBanner, bool isHybridWorkingMode);
        public delegate List<PmExtension> GetModulesAction();
        public delegate Hashtable GetADCacheAction();
        public delegate void UpdateADCacheAction(string dn, Hashtable info);
        public delegate Hashtable GetSelfServiceHashAction();
        public delegate void SetSelfServiceHashAction(Hashtable info);
    }
}

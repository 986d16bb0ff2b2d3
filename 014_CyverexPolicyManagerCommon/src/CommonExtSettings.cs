namespace Cyverex.PolicyManager.Common
{
       /// <summary>
       /// Setting keys; all but the first share the "CyverexInternal_" prefix.
       /// </summary>
       public static class CommonExtSettings
    {
        public const string CyverexInternalExt = "CyverexInternal";
        public const string ExchangeAPIForest = "CyverexInternal_ExchangeAPIForest";
        public const string LicensedDomains = "CyverexInternal_LicensedDomains";
        public const string ExcludeGA = "CyverexInternal_ExcludeGA";
    };
}

/*
 * Holds one entry keyed by SkuId: an integer QuotaLimit, a decimal Price, a
 * LicenseEnforcementQuotaModeEnum behaviour and a Message string.
 */
using Cyverex.Api.Core;
using Cyverex.Api.Core.Contracts;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Contracts;
using Cyverex.PolicyManager.Contracts.Api;

namespace Cyverex.PolicyManager
{
    public class WebLicQuotData
    {
        public string SkuId { get; set; }
        public int QuotaLimit { get; set; }
        public decimal Price { get; set; }
        public LicenseEnforcementQuotaModeEnum Behaviour { get; set; }
        public string Message { get; set; }
    }
}

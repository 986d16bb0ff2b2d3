/*
 * Declares license metadata accessors: host, token and key strings fetched asynchronously, the
 * installation time read synchronously, a LicenseMeta object, and counter data returned both as
 * longCounterValue items and as a GraphObject.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Licensing.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;

namespace Cyverex.ServiceManager.Licensing.Contracts.Services
{
    public interface ILicenseMetaService
    {
        Task<string> GetHostAsync();
        Task<string> GetTokenAsync();
        Task<string> GetKeyAsync();
        DateTime GetInstallationDateTime();
        Task<LicenseMeta> GetMetadataAsync();
        Task<IEnumerable<longCounterValue>> GetLicenseCounterValuesAsync();
        Task<GraphObject> GetLicenseCounterAsync();
    }
}

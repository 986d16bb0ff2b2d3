/*
 * Contract that asynchronously supplies the riskAssessmentSettings configuration model to its
 * callers.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Plugins.Contracts;

public interface IRiskAssessmentSettings
{
    Task<riskAssessmentSettings> GetAsync();
}

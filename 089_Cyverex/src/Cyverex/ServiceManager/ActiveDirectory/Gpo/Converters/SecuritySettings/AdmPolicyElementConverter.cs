/*
 * Stores an injected logger and JSON serializer on a converter derived from
 * GpoSettingConverterBase.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using log4net;

internal partial class AdmPolicyElementConverter : GpoSettingConverterBase
{
    /// <summary>
    /// Both fields are set only in the constructor and stay visible to derived classes.
    /// </summary>
    protected readonly ILog _log;
    protected readonly IJsonSerializer _jsonSerializer;

    public AdmPolicyElementConverter(ILog log, IJsonSerializer jsonSerializer)
    {
        _log = log;
        _jsonSerializer = jsonSerializer;
    }
}

using Newtonsoft.Json.Serialization;

namespace Cyverex.ServiceManager.Common.Contracts.Encryption;

/// <summary>
/// Contract resolver that protects properties marked as encrypted when they are written and unprotects them when read.
/// </summary>
public interface IEncryptedPropertyContractResolver : IContractResolver
{
}

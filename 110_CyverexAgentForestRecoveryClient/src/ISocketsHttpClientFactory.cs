/*
 * Declares a factory for SocketsHttpHandler instances, with tryGuardian defaulting to true.
 */
using System.Net.Http;

namespace Cyverex.Agent.ForestRecovery.Client;


public interface ISocketsHttpClientFactory
{
    SocketsHttpHandler Create(bool tryGuardian = true);
}

/*
 * Transport kinds named like the address templates in Constants, with implicit values 0 to 3.
 */
namespace Cyverex.PolicyManager.Common
{
    using System.ServiceModel.Channels;

    public enum EndpointType
    {
        NetTcp,
        NetPipe,
        WsHttp,
        NetPipeSession
    }
}

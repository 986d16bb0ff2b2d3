/*
 * Reads the service TCP port from the ServiceTcpPort app setting and returns 7800 when the setting
 * is blank, non-numeric, out of int range, or zero or negative.
 */
using System;
using System.Configuration;

namespace Cyverex.Api.Core.Communication
{
    public static class CommunicationHelper
    {
        public static int GetServiceTcpPort()
        {
            var tcpPort = 7800;
            try
            {
                var tcpPortStr = ConfigurationManager.AppSettings["ServiceTcpPort"];
                if (!string.IsNullOrWhiteSpace(tcpPortStr))
                {
                    // Convert.ToInt32 throws on text that is not a number or is too large, and the
                    // catch below maps that to the default.
                    tcpPort = Convert.ToInt32(tcpPortStr);
                    if (tcpPort <= 0)
                    {
                        tcpPort = 7800;
                    }
                }
            }
            catch
            {
                tcpPort = 7800;
            }
            return tcpPort;
        }
    }
}

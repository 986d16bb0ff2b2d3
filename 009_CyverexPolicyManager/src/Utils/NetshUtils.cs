using System;
using System.Diagnostics;

namespace Cyverex.PolicyManager.Utils
{
    /// <summary>
    /// Runs Windows' netsh for the HTTP.sys reservations the public API needs: URL ACLs and SSL certificate
    /// bindings. Each call returns netsh's exit code (0 = done) and its output in result; where netsh cannot be
    /// started (not Windows), -1 and the reason.
    /// </summary>
    public static class NetshUtils
    {
        public static int EnumHttpUsers(string url, out string result)
        {
            return Run($"http show urlacl url={url}", out result);
        }

        public static int AssignHttpUser(string url, string user, out string result)
        {
            return Run($"http add urlacl url={url} user=\"{user}\"", out result);
        }

        public static int RemoveHttpUser(string url, out string result)
        {
            return Run($"http delete urlacl url={url}", out result);
        }

        public static int EnumPortCert(string ip, int port, out string result)
        {
            return Run($"http show sslcert ipport={ip}:{port}", out result);
        }

        public static int AssignCertToPort(string thumbprint, string ip, int port, string appId, out string result)
        {
            return Run($"http add sslcert ipport={ip}:{port} certhash={thumbprint} appid={{{appId}}}", out result);
        }

        public static int RemoveCertFromPort(string ip, int port, out string result)
        {
            return Run($"http delete sslcert ipport={ip}:{port}", out result);
        }

        private static int Run(string arguments, out string result)
        {
            var startInfo = new ProcessStartInfo("netsh", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            try
            {
                using (var process = Process.Start(startInfo))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    result = output + error;
                    return process.ExitCode;
                }
            }
            catch (Exception exc)
            {
                result = exc.Message;
                return -1;
            }
        }
    }
}

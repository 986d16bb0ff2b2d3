// Stand-in for the SslCertBinding.Net package (not served by any registry here): CertificateBindingConfiguration
// (Query, Bind, Delete) and CertificateBinding, the members the code calls. On Windows it reads and changes the
// http.sys SSL certificate bindings through "netsh http ... sslcert ipport=..."; elsewhere there is no http.sys,
// so every call throws PlatformNotSupportedException.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;

namespace SslCertBinding.Net
{
    /// <summary>Binding options; RevocationFreshnessTime as netsh reports it.</summary>
    public class BindingOptions
    {
        public TimeSpan RevocationFreshnessTime { get; set; }
    }

    /// <summary>One http.sys SSL binding: a certificate (thumbprint in a store) bound to an ip:port for an application id.</summary>
    public class CertificateBinding
    {
        public CertificateBinding(string certificateThumbprint, string certificateStoreName, IPEndPoint ipPort, Guid appId, BindingOptions options = null)
        {
            Thumbprint = certificateThumbprint ?? throw new ArgumentNullException(nameof(certificateThumbprint));
            StoreName = certificateStoreName ?? "MY";
            IpPort = ipPort ?? throw new ArgumentNullException(nameof(ipPort));
            AppId = appId;
            Options = options ?? new BindingOptions();
        }

        public string Thumbprint { get; }
        public string StoreName { get; }
        public IPEndPoint IpPort { get; }
        public Guid AppId { get; }
        public BindingOptions Options { get; }
    }

    /// <summary>Reads and changes the http.sys SSL bindings of this machine.</summary>
    public class CertificateBindingConfiguration
    {
        /// <summary>The binding of the given ip:port (none when there is no binding), or every binding when ipPort is null.</summary>
        public CertificateBinding[] Query(IPEndPoint ipPort = null)
        {
            var args = ipPort == null ? "http show sslcert" : $"http show sslcert ipport={ipPort}";
            var (exitCode, output) = Netsh(args);
            var result = new List<CertificateBinding>();
            if (exitCode != 0)
                return result.ToArray();

            string ip = null, hash = null, store = null, app = null, freshness = null;
            foreach (var raw in (output + "\n").Split('\n'))
            {
                var line = raw.Trim();
                var colon = line.IndexOf(':');
                if (line.Length == 0)
                {
                    if (ip != null && hash != null)
                    {
                        var options = new BindingOptions();
                        if (int.TryParse(freshness, out var seconds))
                            options.RevocationFreshnessTime = TimeSpan.FromSeconds(seconds);
                        result.Add(new CertificateBinding(hash, string.IsNullOrEmpty(store) ? "MY" : store,
                            IPEndPoint.Parse(ip), Guid.TryParse(app, out var g) ? g : Guid.Empty, options));
                    }
                    ip = hash = store = app = freshness = null;
                    continue;
                }
                if (colon < 0)
                    continue;
                var name = line.Substring(0, colon).Trim();
                var value = line.Substring(colon + 1).Trim();
                if (name.StartsWith("IP:port", StringComparison.OrdinalIgnoreCase)) ip = value;
                else if (name.StartsWith("Certificate Hash", StringComparison.OrdinalIgnoreCase)) hash = value;
                else if (name.StartsWith("Certificate Store Name", StringComparison.OrdinalIgnoreCase)) store = value == "(null)" ? null : value;
                else if (name.StartsWith("Application ID", StringComparison.OrdinalIgnoreCase)) app = value;
                else if (name.StartsWith("Revocation Freshness Time", StringComparison.OrdinalIgnoreCase)) freshness = value;
            }
            return result.ToArray();
        }

        /// <summary>Binds the certificate to the ip:port, replacing a binding that is there.</summary>
        public void Bind(CertificateBinding binding)
        {
            if (binding == null)
                throw new ArgumentNullException(nameof(binding));
            if (Query(binding.IpPort).Length > 0)
                Delete(binding.IpPort);
            var (exitCode, output) = Netsh($"http add sslcert ipport={binding.IpPort} certhash={binding.Thumbprint} " +
                $"appid={{{binding.AppId}}} certstorename={binding.StoreName}");
            if (exitCode != 0)
                throw new InvalidOperationException($"Binding the certificate to {binding.IpPort} failed: {output}");
        }

        /// <summary>Removes the binding of the ip:port.</summary>
        public void Delete(IPEndPoint ipPort)
        {
            if (ipPort == null)
                throw new ArgumentNullException(nameof(ipPort));
            var (exitCode, output) = Netsh($"http delete sslcert ipport={ipPort}");
            if (exitCode != 0)
                throw new InvalidOperationException($"Deleting the binding of {ipPort} failed: {output}");
        }

        private static (int, string) Netsh(string arguments)
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("http.sys certificate bindings exist only on Windows.");
            var info = new ProcessStartInfo("netsh", arguments)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(info)!;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Cyverex.PolicyManager.Tests
{
    /// <summary>
    /// The policy manager service started as its Main starts it with /console, under Mono, from a copy of the built
    /// program in the test's own temp folder (the configuration databases are made beside the program), its TCP port
    /// (ServiceTcpPort) a free one on this machine.
    /// </summary>
    internal sealed class PolicyManagerProcess : IDisposable
    {
        public string Folder { get; }
        public int Port { get; }
        private readonly Process _process;

        public int ProcessId => _process.Id;

        public PolicyManagerProcess()
        {
            var built = typeof(PolicyManagerProcess).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "PolicyManagerDir").Value;
            Folder = Path.Combine(Path.GetTempPath(), "pm-tests-" + Guid.NewGuid().ToString("N"));
            Copy(Path.GetFullPath(built), Folder);
            Port = FreePort();
            new XDocument(new XElement("configuration",
                new XElement("appSettings", new XElement("add", new XAttribute("key", "ServiceTcpPort"), new XAttribute("value", Port)))))
                .Save(Path.Combine(Folder, "Cyverex.PolicyManager.exe.config"));

            // the program finds its folder from its assembly's code base in the Windows form (file:///C:/...): on Linux
            // that leaves the path without its leading '/', so it is started in the root folder
            var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(Folder, "Cyverex.PolicyManager.exe")}\" /console")
            {
                WorkingDirectory = "/",
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            _process = Process.Start(psi);
        }

        /// <summary>The first line the console run writes, once the service has started.</summary>
        public string ReadStartLine()
        {
            var line = Task.Run(() => _process.StandardOutput.ReadLine());
            Assert(line.Wait(TimeSpan.FromSeconds(120)), "the service did not start within 120 s");
            return line.Result;
        }

        /// <summary>Presses Enter: the service stops; its exit code.</summary>
        public int Stop()
        {
            _process.StandardInput.WriteLine();
            Assert(_process.WaitForExit(60000), "the service did not stop within 60 s");
            return _process.ExitCode;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            _process.Dispose();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        private static void Assert(bool condition, string message)
        {
            if (!condition)
                throw new TimeoutException(message);
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from))
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

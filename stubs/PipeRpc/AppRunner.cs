// Stand-in for the PipeRpc library (not served here): starts the child program that serves the other
// end of the pipes, and ends it when disposed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace PipeRpc
{
    /// <summary>How the child treats its pipe: ConnectAndDisconnect = it connects at start and leaves when the host closes it.</summary>
    public enum PipeRpcServerMode
    {
        ConnectAndDisconnect
    }

    public class ClientStartInfo
    {
        public ClientStartInfo(string fileName, string workingDirectory, IDictionary<string, string> environment, string[] args)
        {
            FileName = fileName;
            WorkingDirectory = workingDirectory;
            Environment = environment;
            Args = args ?? new string[0];
        }

        public string FileName { get; }
        public string WorkingDirectory { get; }
        public IDictionary<string, string> Environment { get; }
        public string[] Args { get; }
    }

    public class AppRunner : IDisposable
    {
        private const int ExitWaitMs = 5000;
        private Process _process;

        public AppRunner(PipeRpcServerMode mode)
        {
            Mode = mode;
        }

        public PipeRpcServerMode Mode { get; }

        public void Start(ClientStartInfo info)
        {
            var psi = new ProcessStartInfo(info.FileName)
            {
                WorkingDirectory = info.WorkingDirectory,
                UseShellExecute = false
            };
#if NETFRAMEWORK
            psi.Arguments = string.Join(" ", info.Args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
#else
            foreach (var arg in info.Args)
            {
                psi.ArgumentList.Add(arg);
            }
#endif
            if (info.Environment != null)
            {
                foreach (var pair in info.Environment)
                {
                    psi.Environment[pair.Key] = pair.Value;
                }
            }
            _process = Process.Start(psi);
        }

        public void Dispose()
        {
            if (_process == null)
            {
                return;
            }
            // the child leaves once the host closed its pipe; one that does not is ended
            if (!_process.WaitForExit(ExitWaitMs))
            {
#if NETFRAMEWORK
                _process.Kill();
#else
                _process.Kill(true);
#endif
            }
            _process.Dispose();
            _process = null;
        }
    }
}

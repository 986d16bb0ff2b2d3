using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Cyverex.PolicyManager.Tests
{
    // one service at a time: they share the machine's log file and data folder
    [Collection("policy manager service")]
    public class ServiceStartTests
    {
        [Fact]
        public void Console_switch_runs_the_service_until_Enter_and_logs_its_start()
        {
            int processId;
            using (var service = new PolicyManagerProcess())
            {
                processId = service.ProcessId;
                Assert.Equal("Daltator Administration Service is running. Press Enter to stop.", service.ReadStartLine());
                Assert.Equal(0, service.Stop());
            }

            // the log folder sits under the machine's common application data (/usr/share on Linux, for Mono and .NET alike); lines carry the process id
            var log = File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Cyverex Software", "AdminAssistant", "Logs", "DebugLog.log")).Where(l => l.Contains($" {processId} ")).ToList();
            Assert.Contains(log, l => l.EndsWith("INFO Daltator Administration Service started "));
            Assert.Contains(log, l => l.EndsWith("INFO Daltator Administration Service stopped "));
        }
    }
}

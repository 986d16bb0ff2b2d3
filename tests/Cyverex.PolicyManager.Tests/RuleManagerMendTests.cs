using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Cyverex.PolicyManager.Tests
{
    /// <summary>
    /// Members of the built program called as its own code calls them, loaded from the build output.
    /// </summary>
    public class RuleManagerMendTests
    {
        [Fact]
        public void A_web_result_written_to_the_trace_log_has_every_records_password_masked()
        {
            var built = typeof(PolicyManagerProcess).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "PolicyManagerDir").Value;
            var program = Assembly.LoadFrom(Path.Combine(Path.GetFullPath(built), "Cyverex.PolicyManager.exe"));
            // PSSessionService.DoAction logs a web command's JsonResultData through this
            var cutPwdFromJson = program.GetType("Cyverex.PolicyManager.PSSessionService").GetMethod("CutPwdFromJson");

            var logged = (string)cutPwdFromJson.Invoke(null, new object[] { "[{\"Name\":\"ann\",\"Password\":\"First1\",\"Id\":1},{\"Name\":\"bob\",\"Password\":\"Second2\",\"Id\":2}]" });

            Assert.Equal("[{\"Name\":\"ann\",\"Password\":\"******\",\"Id\":1},{\"Name\":\"bob\",\"Password\":\"*******\",\"Id\":2}]", logged);
        }
    }
}

using Xunit;

namespace Cyverex.PolicyManager.Tests
{
    /// <summary>
    /// Members of the program called as its own code calls them.
    /// </summary>
    public class RuleManagerEdgeCaseTests
    {
        [Fact]
        public void A_web_result_written_to_the_trace_log_has_every_records_password_masked()
        {
            // PSSessionService.DoAction logs a web command's JsonResultData through this (the class is internal)
            var cutPwdFromJson = typeof(DbManager).Assembly.GetType("Cyverex.PolicyManager.PSSessionService").GetMethod("CutPwdFromJson");

            var logged = (string)cutPwdFromJson.Invoke(null, new object[] { "[{\"Name\":\"ann\",\"Password\":\"First1\",\"Id\":1},{\"Name\":\"bob\",\"Password\":\"Second2\",\"Id\":2}]" });

            Assert.Equal("[{\"Name\":\"ann\",\"Password\":\"******\",\"Id\":1},{\"Name\":\"bob\",\"Password\":\"*******\",\"Id\":2}]", logged);
        }
    }
}

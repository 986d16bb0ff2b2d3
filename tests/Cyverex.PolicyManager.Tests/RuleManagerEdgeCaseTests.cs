using System;
using System.Reflection;
using System.Runtime.Serialization;
using Cyverex.PolicyManager.AccessCheck;
using Newtonsoft.Json;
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

        [Fact]
        public void An_approval_stored_by_an_earlier_version_for_a_cloud_initiator_runs_as_that_initiator()
        {
            // RunReusableActionRule reads a stored approval's context and fixes it up before the approved action runs
            var objectId = Guid.NewGuid();
            var context = JsonConvert.DeserializeObject<ExecutionOperationContext>("{\"InitiatorName\":\"Ann (ann@contoso.com)\",\"InitiatorObjectId\":\"" + objectId + "\"}");
            var rulesService = FormatterServices.GetUninitializedObject(typeof(DbManager).Assembly.GetType("Cyverex.PolicyManager.RulesService"));
            var fix = rulesService.GetType().GetMethod("FixApprovalExecOpContextOfPrevVersions", BindingFlags.Instance | BindingFlags.NonPublic);

            fix.Invoke(rulesService, new object[] { context });

            Assert.Equal(objectId, context.AdminPrincipal.GetMs365Identity().ObjectId);
        }
    }
}

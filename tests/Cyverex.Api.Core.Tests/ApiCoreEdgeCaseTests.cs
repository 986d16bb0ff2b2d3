using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Converters;
using Cyverex.Api.Core.Contracts.Extensions;
using Cyverex.Api.Core.Contracts.Handlers;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.RuleExecutors;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.Api.OData.Admin.Controllers;
using Cyverex.PolicyManager.Common;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json.Linq;
using Owin;
using Xunit;

namespace Cyverex.Api.Core.Tests
{
    [Collection("api servers")]
    public class ApiCoreEdgeCaseTests
    {
        // The servers' error handler (055) answers a failure of a later middleware with an error status, not the
        // default success status.
        [Fact]
        public void ErrorHandler_LaterMiddlewareFails_AnswersServerError()
        {
            string url = "http://127.0.0.1:" + ServerTests.FreePort();
            using (WebApp.Start(url, app =>
            {
                app.Use(typeof(ErrorHandler));
                app.Run(context => { throw new InvalidOperationException("failed"); });
            }))
            using (var http = new HttpClient())
            {
                HttpResponseMessage response = http.GetAsync(url + "/").Result;
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            }
        }

        // A JSON array whose first element is null converts like any other array of values.
        [Fact]
        public void JObjectToDictionary_ArrayWithNullFirst_ConvertsToStrings()
        {
            Dictionary<string, object> result = JObject.Parse("{\"members\":[null,\"b\"]}").ToDictionary();
            Assert.Equal(new[] { "", "b" }, (string[])result["members"]);
        }

        // A runbook's related rules survive the conversion to the admin rule (the policy manager service's form) and
        // back.
        [Fact]
        public void RunbookConverter_RelatedRules_SurviveRoundTrip()
        {
            IAdminObjectConverter<PSQueryPolicyRule, runbook> converter = CreateRunbookConverter();
            var graph = new runbook
            {
                Id = Guid.NewGuid().ToString(),
                Name = "Runbook",
                RelatedRulesToRun = new[] { new command { Command = "Run-Related", Order = 1 } }
            };

            runbook back = converter.ConvertToGraphObject(converter.ConvertToAdminObject(graph), null);

            Assert.Equal(new[] { "Run-Related" }, back.RelatedRulesToRun.Select(c => c.Command).ToArray());
        }

        // The commands of a converted rule can be read more than once, e.g. counted and then listed.
        [Fact]
        public void ConvertedCommands_EnumeratedTwice_GiveTheSameItems()
        {
            IAdminObjectConverter<PSQueryPolicyRule, runbook> converter = CreateRunbookConverter();
            var admin = new PSQueryPolicyRule
            {
                RuleId = Guid.NewGuid(),
                Name = "Runbook",
                QueryCommands = new List<CmdLetCommand> { new CmdLetCommand { Command = "Get-First" }, new CmdLetCommand { Command = "Get-Second" } }
            };

            IEnumerable<command> commands = converter.ConvertToGraphObject(admin, null).QueryCommands;

            Assert.Equal(2, commands.Count());
            Assert.Equal(new[] { "Get-First", "Get-Second" }, commands.Select(c => c.Command).ToArray());
        }

        // Two callers with different rights list dynamic groups one after the other: each gets the groups the policy
        // manager service lists for them.
        [Fact]
        public void DynamicGroups_TwoCallersInTurn_EachGetsTheirOwnList()
        {
            IDynamicGroupProvider provider = CreateDynamicGroupProvider(new GroupConverter());

            string[] first = provider.Get(new AuthenticationInfo { ObjectId = Guid.NewGuid() }, null).Select(g => g.Name).ToArray();
            string[] second = provider.Get(new AuthenticationInfo { ObjectId = Guid.NewGuid() }, null).Select(g => g.Name).ToArray();

            Assert.Equal(new[] { "Group 1" }, first);
            Assert.Equal(new[] { "Group 2" }, second);
        }

        // A dynamic group's flattened query parameters, read with anonymizing on, leave out a common parameter named as
        // a password, as they do a parameter of that name.
        [Fact]
        public void DynamicGroupFlatParameters_Anonymized_LeaveOutPasswordCommonParameter()
        {
            var rule = new queryMembershipRule
            {
                Id = "rule",
                QueryCommands = new[] { new command { Command = "Get-Users", CommonParameters = new List<nameValuePair> { new nameValuePair { Name = "Password", Value = "secret" } } } }
            };
            var controller = new DynamicGroupsController(CreateDynamicGroupProvider(new GroupConverter(rule))) { Request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/?AnonymizeData=true") };

            string[] ids = controller.GetFlatCommandParameters("Group 1", "rule").Select(p => p.Id).ToArray();

            Assert.DoesNotContain("Password", ids);
        }

        // A web action whose asynchronous run has not finished when the executor stops polling (about 80 s) is
        // reported as failed, not as completed.
        [Fact]
        public void WebAction_StillRunningAfterPolling_IsReportedFailed()
        {
            var communication = (ICommunicationManager)new CommunicationManagerFake().GetTransparentProxy();
            Type type = typeof(Server).Assembly.GetType("Cyverex.Api.Core.Executors.WebActionExecutor", true);
            var executor = (IWebActionExecutor)Activator.CreateInstance(type, communication, null);

            webActionResult result = executor.ExecuteCommand(new AuthenticationInfo(), Guid.NewGuid(), Guid.NewGuid(), null, null);

            Assert.Equal("Failed", result.Status);
        }

        /// <summary>
        /// The API's dynamic group provider over <see cref="CommunicationManagerFake"/>, with a cache of its own.
        /// </summary>
        private static IDynamicGroupProvider CreateDynamicGroupProvider(IAdminObjectConverter<PSGroupPolicyRule, dynamicGroup> converter)
        {
            var communication = (ICommunicationManager)new CommunicationManagerFake().GetTransparentProxy();
            Type cacheType = typeof(Server).Assembly.GetType("Cyverex.Api.Core.Caching.CacheService", true);
            var cache = (ICacheService)Activator.CreateInstance(cacheType, 10);
            Type providerType = typeof(Server).Assembly.GetType("Cyverex.Api.Core.Providers.DynamicGroupProvider", true);
            return (IDynamicGroupProvider)Activator.CreateInstance(providerType, communication, converter, cache, new NoServices());
        }

        private static IAdminObjectConverter<PSQueryPolicyRule, runbook> CreateRunbookConverter()
        {
            Type type = typeof(Server).Assembly.GetType("Cyverex.Api.Core.Converters.RunbookConverter", true);
            return (IAdminObjectConverter<PSQueryPolicyRule, runbook>)Activator.CreateInstance(type, true);
        }

        /// <summary>
        /// The policy manager service as the API reaches it: each caller is shown its own group, named by the order in
        /// which callers first asked; no extensions; a web action keeps running.
        /// </summary>
        private sealed class CommunicationManagerFake : RealProxy
        {
            private readonly List<AuthenticationInfo> callers = new List<AuthenticationInfo>();

            public CommunicationManagerFake() : base(typeof(ICommunicationManager))
            {
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                object result;
                switch (call.MethodName)
                {
                    case "ListGroups":
                        var caller = (AuthenticationInfo)call.Args[0];
                        if (!callers.Contains(caller))
                            callers.Add(caller);
                        result = new List<PolicyRule> { new PSGroupPolicyRule { RuleId = Guid.NewGuid(), Name = "Group " + callers.Count } };
                        break;
                    case "GetModules":
                        result = new List<PmExtension>();
                        break;
                    case "GetRule":
                        result = new PSQueryPolicyRule { RuleId = (Guid)call.Args[1], WebFormDefinition = new WebFormDefinition { Schema = "{}" } };
                        break;
                    case "RunReusableActionRule":
                    case "CheckAsyncOps":
                        // the action runs on: each answer is still the asynchronous one
                        var running = new WebCommandResults { OperationStatus = OperationStatusEnum.SuccessAsync, AsyncId = "1", JsonResultData = "[]" };
                        result = call.MethodName == "CheckAsyncOps" ? (object)new List<WebCommandResults> { running } : running;
                        break;
                    default:
                        throw new NotSupportedException(call.MethodName);
                }
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }

        /// <summary>
        /// Each group keeps its name and gets the given membership rules.
        /// </summary>
        private sealed class GroupConverter : IAdminObjectConverter<PSGroupPolicyRule, dynamicGroup>
        {
            private readonly membershipRule[] rules;

            public GroupConverter(params membershipRule[] rules)
            {
                this.rules = rules;
            }

            public dynamicGroup ConvertToGraphObject(PSGroupPolicyRule adminObject, IConverterContext convertContext)
            {
                return new dynamicGroup { Name = adminObject.Name, MembershipRules = rules };
            }

            public PSGroupPolicyRule ConvertToAdminObject(dynamicGroup graphObject)
            {
                throw new NotSupportedException();
            }
        }

        private sealed class NoServices : IServiceProvider
        {
            public object GetService(Type serviceType)
            {
                return null;
            }
        }
    }
}

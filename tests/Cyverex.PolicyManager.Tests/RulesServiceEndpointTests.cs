using System;
using System.IO;
using System.ServiceModel;
using Cyverex.PolicyManager.Common;
using Xunit;

namespace Cyverex.PolicyManager.Tests
{
    /// <summary>
    /// RulesService on the TCP endpoint the host opens (BindingFactory's net.tcp binding, the address the console and
    /// the portal call). Under Mono the binding opens and serves, but Mono's WCF runs no ServiceAuthorizationManager and
    /// no external authorization policy and gives the operation no security context: a call carries no access list.
    /// </summary>
    // one service at a time: they share the machine's log file and data folder
    [Collection("policy manager service")]
    public class RulesServiceEndpointTests
    {
        [Fact]
        public void Start_creates_the_configuration_database_and_an_operation_keeps_what_it_wrote_for_the_next_call()
        {
            using (var service = new PolicyManagerProcess())
            {
                service.ReadStartLine();
                Assert.True(File.Exists(Path.Combine(service.Folder, "Cyverex.PolicyManager.db")));

                // the trial question marks the installation as configured: the first call says "first run", the next one not
                Assert.True(Call<ISettingsManager, bool>(service, s => s.IsFirstRun(FirstRunEnum.Trial)));
                Assert.False(Call<ISettingsManager, bool>(service, s => s.IsFirstRun(FirstRunEnum.Trial)));
                Assert.Equal(0, service.Stop());
            }
        }

        [Fact]
        public void A_call_that_carries_no_access_list_is_refused()
        {
            using (var service = new PolicyManagerProcess())
            {
                service.ReadStartLine();
                Assert.ThrowsAny<FaultException>(() => Call<IRulesManager, bool>(service, s => s.DeleteRule(Guid.NewGuid())));
                Assert.Equal(0, service.Stop());
            }
        }

        private static TResult Call<TContract, TResult>(PolicyManagerProcess service, Func<TContract, TResult> call)
        {
            var factory = new ChannelFactory<TContract>(BindingFactory.GetBinding(EndpointType.NetTcp), BindingFactory.GetEndpointAddress(EndpointType.NetTcp, "127.0.0.1", service.Port));
            try
            {
                return call(factory.CreateChannel());
            }
            finally
            {
                factory.Abort();
            }
        }
    }
}

/*
 * A workflow item for removing a domain controller, which adds no behaviour of its own. Each
 * override just awaits or returns the matching base member. Initialisation, verification and
 * connection therefore all behave exactly as they do in RecoveryWorkflowItem when it is given
 * removeADFRDCSettings. No settings are copied into executor job parameters here, unlike the
 * reinstall item.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public class RemoveDCWorkflowItem : RecoveryWorkflowItem<removeADFRDCSettings>
    {
        public RemoveDCWorkflowItem(removeADFRDCSettings controllerSettings,
            ILog logger,
            ISchema schema,
            RecoveryWorkflow workflow,
            IRequestService requestService,
            persistentDomainController controller,
            IHostDiscoveryService hostDiscoveryService,
            IPropertyValidator propertyValidator,
            IMessagesService messagesHelper,
            IJobContextService jobContextService)
            : base(controllerSettings, logger, schema, workflow, requestService, controller, hostDiscoveryService, propertyValidator, messagesHelper, jobContextService)
        {
        }

        public override async Task InitAsync()
        {
            await base.InitAsync();
        }

        public override async Task VerifyAsync(IJobActionContext context)
        {
            await base.VerifyAsync(context);
        }

        public override Task<hostAddress> ConnectAsync(IJobActionContext context)
        {
            // This item connects through base.ConnectAsync, whereas the reinstall and restore
            // items use ConnectDomainHostAsync.
            return base.ConnectAsync(context);
        }
    }
}

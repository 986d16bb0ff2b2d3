using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Alerting
{
    public sealed class AlertSchemaBuilder : ISchemaBuilder
    {
        public void RegisterTypes(IModelBuilder modelBuilder)
        {
            // recipientConnector is excluded from the model, so it is exposed neither as an entity
            // nor as a complex type.
            modelBuilder.Ignore<recipientConnector>();
            
            modelBuilder.AddSingleton<alertingRoot>("alerting");

            var alertType = modelBuilder.AddEntitySet<alert>("alerts");

            // dismissAll is bound to the whole alerts collection; dismiss below acts on a single
            // alert.
            var dismissAllAction = alertType.Collection
                                            .Action(nameof(operation.dismissAll));

            // All three filters are optional, so a call with no parameters passes none of them.
            dismissAllAction.CollectionParameter<string>("alertTypes").Optional();

            dismissAllAction.CollectionParameter<string>("excludedAlertTypes").Optional();

            dismissAllAction.Parameter<bool>("hiddenOnly").Optional();

            alertType.Action(nameof(operation.dismiss));

            var connectorType = modelBuilder.AddEntitySet<alertConnector>("connectors");

            var testAction = connectorType.Action(nameof(operation.test));

            // settings is optional. When it is passed, the test uses an alertConnector value given
            // in the call.
            testAction.Parameter<alertConnector>("settings").Optional();

            // The default is given as the string "true", and sendMessage reads true when the
            // caller leaves it out.
            testAction.Parameter<bool>("sendMessage").Optional().HasDefaultValue("true");

            connectorType.Action(nameof(operation.setAsDefault));

            modelBuilder.AddComplexType<attachment>();
            modelBuilder.AddComplexType<mention>();

            // Both complex types are registered before the send actions that take them as
            // collection parameters.
            var teamsSendAction = modelBuilder.AddEntity<teamsConnector>()
                                              .Action(nameof(operation.send));

            teamsSendAction.Parameter<string>(nameof(teamsConnector.subject)).Optional();

            teamsSendAction.Parameter<string>(nameof(teamsConnector.body)).Optional();

            teamsSendAction.CollectionParameter<attachment>("attachments").Optional();

            teamsSendAction.CollectionParameter<mention>("mentions").Optional();

            teamsSendAction.Parameter<string>("team").Optional();

            teamsSendAction.Parameter<string>("channel").Optional();

            var mailSendAction = modelBuilder.AddEntity<mailConnector>()
                                             .Action(nameof(operation.send));

            mailSendAction.Parameter<string>(nameof(mailConnector.from))
                          .Optional();
            // recipients is not marked Optional, so it is the one required parameter of the mail
            // send action; the SMTP action below follows the same rule.
            mailSendAction.CollectionParameter<string>(nameof(mailConnector.recipients));

            mailSendAction.Parameter<string>(nameof(mailConnector.subject))
                          .Optional();


            mailSendAction.Parameter<string>(nameof(mailConnector.body))
                          .Optional();

            mailSendAction.CollectionParameter<attachment>("attachments").Optional();


            var smtpSendAction = modelBuilder.AddEntity<smtpConnector>()
                                             .Action(nameof(operation.send));

            smtpSendAction.Parameter<string>(nameof(smtpConnector.from))
                          .Optional();
            smtpSendAction.CollectionParameter<string>(nameof(smtpConnector.recipients));

            smtpSendAction.Parameter<string>(nameof(smtpConnector.subject))
                          .Optional();


            smtpSendAction.Parameter<string>(nameof(smtpConnector.body))
                          .Optional();

            smtpSendAction.CollectionParameter<attachment>("attachments").Optional();

            // The result comes from the "connectors" entity set, so the default mail connector is
            // returned as an ordinary connector entity.
            connectorType.Collection
                         .Function(nameof(operation.getDefaultMailconnector))
                         .ReturnsFromEntitySet<alertConnector>("connectors");

            var alertRuleType = modelBuilder.AddEntitySet<alertRule>("rules");

            // Execution history is contained in the rule, so history records are reached through
            // their rule and not through a top-level set.
            alertRuleType.ContainsMany(j => j.executionHistory);

            var testRuleAction = alertRuleType.Action(nameof(operation.testRule));

            testRuleAction.Parameter<bool>("realTimeCheck").Optional();

            // changeRecord is a softLink, a reference to a record and not an embedded copy of it.
            testRuleAction.Parameter<softLink>("changeRecord").Optional();

            // This is a bound delete action, separate from a plain entity delete. It lets the
            // caller choose whether the rule's alerts and saved query are deleted with it.
            var deleteAction = alertRuleType.Action(nameof(operation.delete));

            deleteAction.Parameter<bool>("deleteAlerts")
                        .Optional();

            deleteAction.Parameter<bool>("deleteQuery")
                        .Optional();

            var entity = modelBuilder.AddEntity<entity>();

            // createAlertRule and queryAlertRule are bound to the collection of the base entity
            // type, and both return rules from the "rules" set.
            var createAlertRuleAction = entity.Collection.Action(nameof(operation.createAlertRule));

            createAlertRuleAction.Parameter<softLink>("savedQuery")
                                 .Optional();

            createAlertRuleAction.ReturnsFromEntitySet<alertRule>("rules");

            var queryAlertRuleAction = entity.Collection.Action(nameof(operation.queryAlertRule));

            // Here savedQuery is a string, while createAlertRule takes it as a softLink.
            queryAlertRuleAction.Parameter<string>("savedQuery")
                                .Optional();

            queryAlertRuleAction.ReturnsFromEntitySet<alertRule>("rules");


            var notificationRuleType = modelBuilder.AddEntity<notificationRule>();

            // A notification rule contains its channels, matching the owned channels link.
            notificationRuleType.ContainsMany(r => r.channels);
        }

        public void OnPostBuild(Microsoft.OData.Edm.EdmModel model, IAnnotationCollector annotationCollector)
        {
        }
    }
}

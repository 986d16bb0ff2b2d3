/*
 * Registers the alerting part of the data model with the model builder. It adds the "alerting"
 * singleton, the alerts, connectors and rules entity sets, and entity types for specific
 * connectors, generic entities and notification rules. It also adds the bound actions and one
 * function with their parameters, most of them optional. RegisterTypes does all of the work.
 * OnPostBuild leaves the built EdmModel unchanged.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Alerting
{
    public sealed class AlertSchemaBuilder : ISchemaBuilder
    {
        public void RegisterTypes(IModelBuilder modelBuilder)
        {
            // Keeps recipientConnector out of the model entirely.
            modelBuilder.Ignore<recipientConnector>();
            
            modelBuilder.AddSingleton<alertingRoot>("alerting");

            var alertType = modelBuilder.AddEntitySet<alert>("alerts");

            // DismissAll is bound to the alerts collection rather than to a single alert. All
            // three of its filter parameters are optional.
            var dismissAllAction = alertType.Collection
                                            .Action(Actions.Alerting.DismissAll.Name);

            dismissAllAction.CollectionParameter<string>("alertTypes").Optional();

            dismissAllAction.CollectionParameter<string>("excludedAlertTypes").Optional();

            dismissAllAction.Parameter<bool>("hiddenOnly").Optional();

            // Dismiss is bound to a single alert and takes no parameters.
            alertType.Action(Actions.Alerting.Dismiss.Name);

            var connectorType = modelBuilder.AddEntitySet<alertConnector>("connectors");

            // Test is bound to a single connector. It can take a full alertConnector as the
            // optional "settings" argument.
            var testAction = connectorType.Action(Actions.Connector.Test.Name);

            testAction.Parameter<alertConnector>("settings").Optional();

            // The default for sendMessage is given as the string "true", not as a bool.
            testAction.Parameter<bool>("sendMessage").Optional().HasDefaultValue("true");

            connectorType.Action(Actions.Connector.SetAsDefault.Name);

            // attachment and mention are registered as complex types before the send actions that
            // take collections of them.
            modelBuilder.AddComplexType<attachment>();
            modelBuilder.AddComplexType<mention>();

            // Every parameter of this Teams send action is optional, including team, channel and
            // mentions.
            var teamsSendAction = modelBuilder.AddEntity<teamsConnector>()
                                              .Action(Actions.Connector.MailSend.Name);

            teamsSendAction.Parameter<string>(Actions.Connector.TeamsSend.Parameters.Subject).Optional();

            teamsSendAction.Parameter<string>(Actions.Connector.TeamsSend.Parameters.Body).Optional();

            teamsSendAction.CollectionParameter<attachment>("attachments").Optional();

            teamsSendAction.CollectionParameter<mention>("mentions").Optional();

            teamsSendAction.Parameter<string>("team").Optional();

            teamsSendAction.Parameter<string>("channel").Optional();

            var mailSendAction = modelBuilder.AddEntity<mailConnector>()
                                             .Action(Actions.Connector.MailSend.Name);

            mailSendAction.Parameter<string>(Actions.Connector.MailSend.Parameters.From)
                          .Optional();
            // Recipients is the only send parameter that is not marked Optional. smtpConnector
            // below gets the same parameter set.
            mailSendAction.CollectionParameter<string>(Actions.Connector.MailSend.Parameters.Recipients);

            mailSendAction.Parameter<string>(Actions.Connector.MailSend.Parameters.Subject)
                          .Optional();


            mailSendAction.Parameter<string>(Actions.Connector.MailSend.Parameters.Body)
                          .Optional();

            mailSendAction.CollectionParameter<attachment>("attachments").Optional();


            var smtpSendAction = modelBuilder.AddEntity<smtpConnector>()
                                             .Action(Actions.Connector.MailSend.Name);

            smtpSendAction.Parameter<string>(Actions.Connector.MailSend.Parameters.From)
                          .Optional();
            smtpSendAction.CollectionParameter<string>(Actions.Connector.MailSend.Parameters.Recipients);

            smtpSendAction.Parameter<string>(Actions.Connector.MailSend.Parameters.Subject)
                          .Optional();


            smtpSendAction.Parameter<string>(Actions.Connector.MailSend.Parameters.Body)
                          .Optional();

            smtpSendAction.CollectionParameter<attachment>("attachments").Optional();

            // A function bound to the connectors collection, returning an entity from the
            // "connectors" set.
            connectorType.Collection
                         .Function(Functions.Connector.GetDefaultMailconnector.Name)
                         .ReturnsFromEntitySet<alertConnector>("connectors");

            var alertRuleType = modelBuilder.AddEntitySet<alertRule>("rules");

            // Declares executionHistory as a contained navigation of rules.
            alertRuleType.ContainsMany(j => j.executionHistory);

            // TestRule takes an optional realTimeCheck flag and an optional softLink change
            // record.
            var testRuleAction = alertRuleType.Action(Actions.Alerting.TestRule.Name);

            testRuleAction.Parameter<bool>("realTimeCheck").Optional();

            testRuleAction.Parameter<softLink>("changeRecord").Optional();

            // Delete takes two optional booleans that select whether related alerts and the saved
            // query go with the rule.
            var deleteAction = alertRuleType.Action(Actions.Alerting.Delete.Name);

            deleteAction.Parameter<bool>("deleteAlerts")
                        .Optional();

            deleteAction.Parameter<bool>("deleteQuery")
                        .Optional();

            var entity = modelBuilder.AddEntity<entity>();

            // CreateRule and QueryAlertRule are bound to the generic entity collection and return
            // from the "rules" set. savedQuery is a softLink for CreateRule but a string for
            // QueryAlertRule.
            var createAlertRuleAction = entity.Collection.Action(Actions.Alerting.CreateRule.Name);

            createAlertRuleAction.Parameter<softLink>("savedQuery")
                                 .Optional();

            createAlertRuleAction.ReturnsFromEntitySet<alertRule>("rules");

            var queryAlertRuleAction = entity.Collection.Action(Actions.Alerting.QueryAlertRule.Name);

            queryAlertRuleAction.Parameter<string>("savedQuery")
                                .Optional();

            queryAlertRuleAction.ReturnsFromEntitySet<alertRule>("rules");


            var notificationRuleType = modelBuilder.AddEntity<notificationRule>();

            // Declares channels as a contained navigation of notification rules.
            notificationRuleType.ContainsMany(r => r.channels);
        }

        /// <summary>
        /// Has an empty body, so nothing is added to the model after it is built.
        /// </summary>
        public void OnPostBuild(Microsoft.OData.Edm.EdmModel model, IAnnotationCollector annotationCollector)
        {
        }
    }
}

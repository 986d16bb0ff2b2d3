/*
 * Singleton root grouping the alerting collections (rules, alerts, connectors, execution history
 * and notification rules), marked DisableDeletion. Unlike the other alerting models, its
 * properties are plain auto-properties backed by ordinary fields. They never go through GetMember
 * or SetMember, so values set here cannot be read through those methods.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Contracts;
using System.CodeDom;
using Microsoft.OData.ModelBuilder;
using Cyverex.ServiceManager.Schema.Contracts.Structures.Annotations;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Alerting
{
	[DisableDeletion(Value = true)]
	public partial class alertingRoot : singletonEntity
	{
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.alertRule[] rules
		{
			get;
			set;
		}
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.alert[] alerts
		{
			get;
			set;
		}
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.alertConnector[] connectors
		{
			get;
			set;
		}
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.alertingRecord[] executionHistory
		{
			get;
			set;
		}
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.notificationRule[] notificationRules
		{
			get;
			set;
		}
		public alertingRoot ()
		{
		}
	}
}

/*
 * Record type kept in alertRule.executionHistory and alertingRoot.executionHistory that extends
 * ruleExecutionRecord with the alerts tied to it. It is marked both DisableCreation and
 * DisabledUpdate, and its one property is stored through GetMember and SetMember under the key
 * generatedAlerts.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Contracts;
using System.Reflection;
using System.CodeDom;
using Microsoft.OData.ModelBuilder;
using Cyverex.ServiceManager.Schema.Contracts.Structures.Annotations;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Alerting
{
	[DisableCreation(Value = true)]
	[DisabledUpdate(Value = true)]
	public partial class alertingRecord : ruleExecutionRecord
	{
		public alertingRecord ()
		{
		}
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.alert[] generatedAlerts
		{
			get
			{
				return this.GetMember<global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.alert[]>(memberNameOrIndex:@"generatedAlerts");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"generatedAlerts", member:value);
			}
		}
	}
}

/*
 * Defines the alert rule entity on top of rule. It adds a path, a rule type, a runtime filtering
 * setting, a saved query, a soft link to a data source script, a synchronous processing flag, an
 * open alert count, and arrays of execution history records and generated alerts. Every property
 * delegates to GetMember and SetMember keyed by its name. The class is marked DisableCreation, and
 * changeAlertRule and riskAssessmentAlertRule derive from it, fixing their object type in their
 * constructors.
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
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Alerting
{
	[DisableCreation(Value = true)]
	public partial class alertRule : rule
	{
		public alertRule ()
		{
		}
		[DefaultSet]
		[DisplayName(@"Path")]
		public string path
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"path");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"path", member:value);
			}
		}
		[DefaultSet]
		public alertRuleType ruleType
		{
			get
			{
				return this.GetMember<alertRuleType>(memberNameOrIndex:@"ruleType");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"ruleType", member:value);
			}
		}
		[DefaultSet]
		public alertRuleRuntimeFiltering runtimeFiltering
		{
			get
			{
				return this.GetMember<alertRuleRuntimeFiltering>(memberNameOrIndex:@"runtimeFiltering");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"runtimeFiltering", member:value);
			}
		}
		/// <summary>
		/// Each alertingRecord in executionHistory has its own generatedAlerts array, separate from
		/// the rule's generatedAlerts below; nothing here keeps the two in step.
		/// </summary>
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.alertingRecord[] executionHistory
		{
			get
			{
				return this.GetMember<global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.alertingRecord[]>(memberNameOrIndex:@"executionHistory");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"executionHistory", member:value);
			}
		}
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Queries.savedQuery savedQuery
		{
			get
			{
				return this.GetMember<global::Cyverex.ServiceManager.Schema.Contracts.Models.Queries.savedQuery>(memberNameOrIndex:@"savedQuery");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"savedQuery", member:value);
			}
		}
		/// <summary>
		/// dataSourceScript is held as a softLink rather than as a typed object like savedQuery
		/// above.
		/// </summary>
		public softLink dataSourceScript
		{
			get
			{
				return this.GetMember<softLink>(memberNameOrIndex:@"dataSourceScript");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"dataSourceScript", member:value);
			}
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
		public bool synchronousProcessing
		{
			get
			{
				return this.GetMember<bool>(memberNameOrIndex:@"synchronousProcessing");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"synchronousProcessing", member:value);
			}
		}
		/// <summary>
		/// openAlertCount is a stored int, not derived from generatedAlerts in this class, so it
		/// can differ from that array's length.
		/// </summary>
		public int openAlertCount
		{
			get
			{
				return this.GetMember<int>(memberNameOrIndex:@"openAlertCount");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"openAlertCount", member:value);
			}
		}
	}
}

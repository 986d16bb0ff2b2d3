/*
 * Notification rule tied to a job. It adds the job object and its id, plus arrays of execution
 * results, execution states and rule run modes, to notificationRule. Its constructor sets the
 * object type cyverex.graph.jobNotificationRule, and every property is stored through GetMember
 * and SetMember under its own name.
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
	public partial class jobNotificationRule : notificationRule
	{
		public jobNotificationRule ()
		{
			this.SetObjectType(@"cyverex.graph.jobNotificationRule");
		}
		/// <summary>
		/// job and jobId are separate stored members; setting the job object does not update jobId
		/// in this class, and nothing here keeps the two in step.
		/// </summary>
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.job job
		{
			get
			{
				return this.GetMember<global::Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.job>(memberNameOrIndex:@"job");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"job", member:value);
			}
		}
		public string jobId
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"jobId");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"jobId", member:value);
			}
		}
		/// <summary>
		/// executionResults, executionStates and runModes are independent arrays of Jobs types; no
		/// length or order relation between them is enforced here.
		/// </summary>
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.executionResult[] executionResults
		{
			get
			{
				return this.GetMember<global::Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.executionResult[]>(memberNameOrIndex:@"executionResults");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"executionResults", member:value);
			}
		}
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.executionState[] executionStates
		{
			get
			{
				return this.GetMember<global::Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.executionState[]>(memberNameOrIndex:@"executionStates");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"executionStates", member:value);
			}
		}
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.ruleRunMode[] runModes
		{
			get
			{
				return this.GetMember<global::Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.ruleRunMode[]>(memberNameOrIndex:@"runModes");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"runModes", member:value);
			}
		}
	}
}

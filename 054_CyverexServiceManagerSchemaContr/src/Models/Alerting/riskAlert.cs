/*
 * Alert subtype for risk findings that adds evidence, the target object's name, type, soft link
 * and locations, a soft link to a history record, and a computed threat description. The
 * constructor sets the object type cyverex.graph.riskAlert, and the class is marked
 * DisableCreation. All its members are System and go through GetMember and SetMember.
 * riskAssessmentAlertRule keeps these in its threatAlerts array.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Contracts;
using System.Reflection;
using System.CodeDom;
using Microsoft.OData.ModelBuilder;
using Cyverex.ServiceManager.Schema.Contracts.Structures.Annotations;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Alerting
{
	[DisableCreation(Value = true)]
	public partial class riskAlert : alert
	{
		public riskAlert ()
		{
			this.SetObjectType(@"cyverex.graph.riskAlert");
		}
		[System]
		[DefaultSet]
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.alertEvidence evidence
		{
			get
			{
				return this.GetMember<global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.alertEvidence>(memberNameOrIndex:@"evidence");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"evidence", member:value);
			}
		}
		/// <summary>
		/// targetObjectName and targetObjectType are stored strings beside the targetObject soft
		/// link; nothing here derives them from the link, so they can disagree with it.
		/// </summary>
		[System]
		[DefaultSet]
		public string targetObjectName
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"targetObjectName");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"targetObjectName", member:value);
			}
		}
		[System]
		[DefaultSet]
		public string targetObjectType
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"targetObjectType");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"targetObjectType", member:value);
			}
		}
		[System]
		[DefaultSet]
		public softLink targetObject
		{
			get
			{
				return this.GetMember<softLink>(memberNameOrIndex:@"targetObject");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"targetObject", member:value);
			}
		}
		[System]
		[DefaultSet]
		public softLink historyRecord
		{
			get
			{
				return this.GetMember<softLink>(memberNameOrIndex:@"historyRecord");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"historyRecord", member:value);
			}
		}
		/// <summary>
		/// targetObjectLocations is System but, unlike the members above it, not in the default
		/// set.
		/// </summary>
		[System]
		public string[] targetObjectLocations
		{
			get
			{
				return this.GetMember<string[]>(memberNameOrIndex:@"targetObjectLocations");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"targetObjectLocations", member:value);
			}
		}
		/// <summary>
		/// threatDescription is marked Computed yet still has a setter, and riskAssessmentAlertRule
		/// carries its own separate threatDescription member.
		/// </summary>
		[System]
		[Computed]
		public string threatDescription
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"threatDescription");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"threatDescription", member:value);
			}
		}
	}
}

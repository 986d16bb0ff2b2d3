/*
 * Alert rule for risk assessment that holds subject, severity, threat description, threat id and
 * remediation text. It also holds the expected evidence descriptors, the linked riskAlert objects,
 * exclusions, script actions and the last verification messages. The constructor sets the object
 * type cyverex.graph.riskAssessmentAlertRule, and like its base the class is marked
 * DisableCreation. Each property delegates to GetMember and SetMember under its own name.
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
	public partial class riskAssessmentAlertRule : alertRule
	{
		public riskAssessmentAlertRule ()
		{
			this.SetObjectType(@"cyverex.graph.riskAssessmentAlertRule");
		}
		/// <summary>
		/// subject and severity here have no Required or DefaultSet marks, unlike the members of
		/// the same name on alert.
		/// </summary>
		public string subject
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"subject");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"subject", member:value);
			}
		}
		public severity severity
		{
			get
			{
				return this.GetMember<severity>(memberNameOrIndex:@"severity");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"severity", member:value);
			}
		}
		/// <summary>
		/// evidence here is an array of evidenceDescriptor entries, while riskAlert.evidence is a
		/// single alertEvidence object, so the same key holds different types on the two classes.
		/// </summary>
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.evidenceDescriptor[] evidence
		{
			get
			{
				return this.GetMember<global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.evidenceDescriptor[]>(memberNameOrIndex:@"evidence");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"evidence", member:value);
			}
		}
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
		public string threatId
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"threatId");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"threatId", member:value);
			}
		}
		public string remediation
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"remediation");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"remediation", member:value);
			}
		}
		/// <summary>
		/// threatAlerts is a riskAlert array kept apart from the generatedAlerts array inherited
		/// from alertRule; nothing here keeps them in step.
		/// </summary>
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.riskAlert[] threatAlerts
		{
			get
			{
				return this.GetMember<global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.riskAlert[]>(memberNameOrIndex:@"threatAlerts");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"threatAlerts", member:value);
			}
		}
		/// <summary>
		/// exclusions lists riskExclusionItem entries, each pairing an entity soft link with a
		/// system soft link.
		/// </summary>
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.riskExclusionItem[] exclusions
		{
			get
			{
				return this.GetMember<global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.riskExclusionItem[]>(memberNameOrIndex:@"exclusions");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"exclusions", member:value);
			}
		}
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.scriptActionDescriptor[] scriptActions
		{
			get
			{
				return this.GetMember<global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.scriptActionDescriptor[]>(memberNameOrIndex:@"scriptActions");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"scriptActions", member:value);
			}
		}
		/// <summary>
		/// lastVerificationMessages is the only member in this class marked System.
		/// </summary>
		[System]
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.executionMessage[] lastVerificationMessages
		{
			get
			{
				return this.GetMember<global::Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.executionMessage[]>(memberNameOrIndex:@"lastVerificationMessages");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"lastVerificationMessages", member:value);
			}
		}
	}
}

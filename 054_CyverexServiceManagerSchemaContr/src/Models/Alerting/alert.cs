/*
 * Defines the alert entity: creation and modification times, subject, message and action text,
 * severity and status, display flags, owner and correlation ids, target items, the originating
 * rule, categories and two suppression key strings. The class also declares
 * ISuppressionKeysContainer. Each property delegates to GetMember and SetMember with a literal
 * key, so a property's getter and setter always address the same stored member. The class is
 * marked DisableCreation. changeAlert, riskAlert and systemAlert derive from it and set their own
 * object type in their constructors.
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
	public partial class alert : entity, ISuppressionKeysContainer
	{
		/// <summary>
		/// The constructor does not call SetObjectType, so a plain alert gets no type string from
		/// this class.
		/// </summary>
		public alert ()
		{
		}
		/// <summary>
		/// createdDateTime uses Generated with Insert only, while lastModifiedDateTime below adds
		/// Update; apart from the key and display name, that option is the only difference between
		/// the two.
		/// </summary>
		[System]
		[DefaultSet]
		[Generated(Option = GeneratedOption.Insert)]
		[DisplayName(@"Created date")]
		public global::System.DateTime createdDateTime
		{
			get
			{
				return this.GetMember<global::System.DateTime>(memberNameOrIndex:@"createdDateTime");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"createdDateTime", member:value);
			}
		}
		/// <summary>
		/// The option is a bitwise OR of Insert and Update, so code reading it must test each flag
		/// rather than compare the value to Insert alone.
		/// </summary>
		[System]
		[DefaultSet]
		[Generated(Option = GeneratedOption.Insert|GeneratedOption.Update)]
		[DisplayName(@"Modified date")]
		public global::System.DateTime lastModifiedDateTime
		{
			get
			{
				return this.GetMember<global::System.DateTime>(memberNameOrIndex:@"lastModifiedDateTime");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"lastModifiedDateTime", member:value);
			}
		}
		/// <summary>
		/// subject is the only member in this class marked AnrSet as well as DefaultSet.
		/// </summary>
		[DefaultSet]
		[AnrSet]
		[System]
		[DisplayName(@"Subject")]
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
		[DefaultSet]
		[System]
		[DisplayName(@"Description")]
		public string message
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"message");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"message", member:value);
			}
		}
		/// <summary>
		/// action is a single string that systemAlert hides with an obsolete auto-property, using
		/// an alertAction array instead.
		/// </summary>
		[DefaultSet]
		[System]
		[DisplayName(@"Action URI")]
		public string action
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"action");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"action", member:value);
			}
		}
		/// <summary>
		/// severity and status are the only Required members here; status, unlike severity, is not
		/// marked System.
		/// </summary>
		[Required]
		[System]
		[DefaultSet]
		[DisplayName(@"Severity")]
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
		[Required]
		[DefaultSet]
		[DisplayName(@"Status")]
		public alertStatus status
		{
			get
			{
				return this.GetMember<alertStatus>(memberNameOrIndex:@"status");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"status", member:value);
			}
		}
		[System]
		[DefaultSet]
		public bool autoHide
		{
			get
			{
				return this.GetMember<bool>(memberNameOrIndex:@"autoHide");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"autoHide", member:value);
			}
		}
		/// <summary>
		/// dismissable, metadata, correlationId and both suppression keys are marked HideColumn;
		/// autoHide is not.
		/// </summary>
		[System]
		[DefaultSet]
		[HideColumn]
		public bool dismissable
		{
			get
			{
				return this.GetMember<bool>(memberNameOrIndex:@"dismissable");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"dismissable", member:value);
			}
		}
		[System]
		[DefaultSet]
		[HideColumn]
		public string metadata
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"metadata");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"metadata", member:value);
			}
		}
		[System]
		[DefaultSet]
		[HideColumn]
		public string correlationId
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"correlationId");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"correlationId", member:value);
			}
		}
		[System]
		[DefaultSet]
		public string ownerId
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"ownerId");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"ownerId", member:value);
			}
		}
		/// <summary>
		/// targetItems, originatingAlertingRule and categories carry no attributes, so they are
		/// neither System nor in the default set.
		/// </summary>
		public entity[] targetItems
		{
			get
			{
				return this.GetMember<entity[]>(memberNameOrIndex:@"targetItems");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"targetItems", member:value);
			}
		}
		/// <summary>
		/// ruleId is stored apart from originatingAlertingRule, and setting one does not change the
		/// other in this class.
		/// </summary>
		[System]
		public string ruleId
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"ruleId");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"ruleId", member:value);
			}
		}
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.alertRule originatingAlertingRule
		{
			get
			{
				return this.GetMember<global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.alertRule>(memberNameOrIndex:@"originatingAlertingRule");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"originatingAlertingRule", member:value);
			}
		}
		public objectCategory[] categories
		{
			get
			{
				return this.GetMember<objectCategory[]>(memberNameOrIndex:@"categories");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"categories", member:value);
			}
		}
		/// <summary>
		/// suppressionKey and suppressionResolvedKey are separate strings; nothing here derives one
		/// from the other.
		/// </summary>
		[System]
		[HideColumn]
		public string suppressionKey
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"suppressionKey");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"suppressionKey", member:value);
			}
		}
		[System]
		[HideColumn]
		public string suppressionResolvedKey
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"suppressionResolvedKey");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"suppressionResolvedKey", member:value);
			}
		}
	}
}

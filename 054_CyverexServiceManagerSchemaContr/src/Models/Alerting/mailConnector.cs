/*
 * Alert connector that requires a sender and a recipient list. Its constructor sets the object
 * type cyverex.graph.mailConnector, and both members are stored through GetMember and SetMember by
 * name.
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
	[DisplayName(@"Exchange Online Connector")]
	public partial class mailConnector : alertConnector
	{
		public mailConnector ()
		{
			this.SetObjectType(@"cyverex.graph.mailConnector");
		}
		[Required]
		[DisplayName(@"Sender")]
		public string sender
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"sender");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"sender", member:value);
			}
		}
		/// <summary>
		/// recipients is a string array marked Required; whether an empty array is accepted is not
		/// decided in this class.
		/// </summary>
		[Required]
		[DisplayName(@"Recipients")]
		public string[] recipients
		{
			get
			{
				return this.GetMember<string[]>(memberNameOrIndex:@"recipients");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"recipients", member:value);
			}
		}
	}
}

/*
 * Describes a mention: display text, a name, the path of the mentioned object and an identity
 * type. Each property is stored through GetMember and SetMember under its own name.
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
	public partial class mention : GraphObject
	{
		public string text
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"text");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"text", member:value);
			}
		}
		public string name
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"name");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"name", member:value);
			}
		}
		/// <summary>
		/// objectPath is a plain string whose format is not checked here.
		/// </summary>
		public string objectPath
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"objectPath");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"objectPath", member:value);
			}
		}
		/// <summary>
		/// identityType takes a mentionIdentityType enum value, whose choices are set by that type
		/// rather than here.
		/// </summary>
		public mentionIdentityType identityType
		{
			get
			{
				return this.GetMember<mentionIdentityType>(memberNameOrIndex:@"identityType");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"identityType", member:value);
			}
		}
		public mention ()
		{
		}
	}
}

/*
 * Describes a script action offered by a risk assessment rule: a name, display name, description,
 * a validation action string and a purpose value. No member is Required, and each goes through
 * GetMember and SetMember under its own name.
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
	public partial class scriptActionDescriptor : GraphObject
	{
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
		public string displayName
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"displayName");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"displayName", member:value);
			}
		}
		public string description
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"description");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"description", member:value);
			}
		}
		/// <summary>
		/// validationAction is a plain string; nothing here checks that it names an existing
		/// action.
		/// </summary>
		public string validationAction
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"validationAction");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"validationAction", member:value);
			}
		}
		/// <summary>
		/// purpose takes a scriptActionPurpose enum value, whose choices are defined with that
		/// type.
		/// </summary>
		public scriptActionPurpose purpose
		{
			get
			{
				return this.GetMember<scriptActionPurpose>(memberNameOrIndex:@"purpose");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"purpose", member:value);
			}
		}
		public scriptActionDescriptor ()
		{
		}
	}
}

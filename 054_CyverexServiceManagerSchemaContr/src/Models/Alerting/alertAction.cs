/*
 * Describes one action attached to an alert: display text, a path, an action type and a primary
 * flag. systemAlert holds these objects in its actions array, and each property is stored through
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
	public partial class alertAction : GraphObject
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
		public alertActionType type
		{
			get
			{
				return this.GetMember<alertActionType>(memberNameOrIndex:@"type");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"type", member:value);
			}
		}
		/// <summary>
		/// primary is set per action; nothing here stops several entries in one array from all
		/// being primary.
		/// </summary>
		public bool primary
		{
			get
			{
				return this.GetMember<bool>(memberNameOrIndex:@"primary");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"primary", member:value);
			}
		}
		public alertAction ()
		{
		}
	}
}

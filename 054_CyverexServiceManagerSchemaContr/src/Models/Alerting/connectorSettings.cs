/*
 * Abstract base for connector settings that stores an objectType string as a System member through
 * GetMember and SetMember. Because the constructor is protected, only subclasses create instances.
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
	public abstract partial class connectorSettings : GraphObject
	{
		[System]
		public string objectType
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"objectType");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"objectType", member:value);
			}
		}
		protected connectorSettings ()
		{
		}
	}
}

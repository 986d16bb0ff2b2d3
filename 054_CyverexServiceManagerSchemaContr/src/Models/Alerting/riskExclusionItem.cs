/*
 * Exclusion entry for a risk assessment rule that pairs an entity soft link with a system soft
 * link, both stored through GetMember and SetMember by name.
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
	public partial class riskExclusionItem : GraphObject
	{
		/// <summary>
		/// Only entity carries LookupKey; it is a softLink, not an entity object, despite its name.
		/// </summary>
		[LookupKey]
		public softLink entity
		{
			get
			{
				return this.GetMember<softLink>(memberNameOrIndex:@"entity");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"entity", member:value);
			}
		}
		public softLink system
		{
			get
			{
				return this.GetMember<softLink>(memberNameOrIndex:@"system");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"system", member:value);
			}
		}
		public riskExclusionItem ()
		{
		}
	}
}

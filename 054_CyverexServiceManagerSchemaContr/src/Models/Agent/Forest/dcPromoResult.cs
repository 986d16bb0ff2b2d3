/*
 * Holds a result record with a message, a status string, a context string, an integer error code
 * and two reboot flags. No property has a backing field. Each getter and setter delegates to
 * GetMember and SetMember with a literal key equal to the property name. The key string, not the
 * C# property name, decides which stored member is read or written, so renaming a property leaves
 * the stored key unchanged.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Contracts;
using System.Reflection;
using System.CodeDom;
using Microsoft.OData.ModelBuilder;
using Cyverex.ServiceManager.Schema.Contracts.Structures.Annotations;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agent.Forest;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agent.Forest
{
	public partial class dcPromoResult : GraphObject
	{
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
		public string status
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"status");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"status", member:value);
			}
		}
		/// <summary>
		/// rebootRequired and retryAfterReboot are independent bools; nothing in this class ties
		/// one to the other.
		/// </summary>
		public bool rebootRequired
		{
			get
			{
				return this.GetMember<bool>(memberNameOrIndex:@"rebootRequired");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"rebootRequired", member:value);
			}
		}
		public bool retryAfterReboot
		{
			get
			{
				return this.GetMember<bool>(memberNameOrIndex:@"retryAfterReboot");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"retryAfterReboot", member:value);
			}
		}
		public string context
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"context");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"context", member:value);
			}
		}
		/// <summary>
		/// errorCode is read back as int through GetMember&lt;int&gt;, so a stored value must fit
		/// that type.
		/// </summary>
		public int errorCode
		{
			get
			{
				return this.GetMember<int>(memberNameOrIndex:@"errorCode");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"errorCode", member:value);
			}
		}
		public dcPromoResult ()
		{
		}
	}
}

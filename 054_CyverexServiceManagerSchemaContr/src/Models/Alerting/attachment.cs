/*
 * Carries one attachment: an id, a name, raw content bytes, a content type, a content location and
 * an attachment method. Every property is stored and read through GetMember and SetMember under
 * its own name.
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
	public partial class attachment : GraphObject
	{
		public string id
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"id");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"id", member:value);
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
		/// content holds bytes inline while contentLocation is a separate string; the class stores
		/// both as given and does not check that only one is set.
		/// </summary>
		public byte[] content
		{
			get
			{
				return this.GetMember<byte[]>(memberNameOrIndex:@"content");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"content", member:value);
			}
		}
		public string contentType
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"contentType");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"contentType", member:value);
			}
		}
		public string contentLocation
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"contentLocation");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"contentLocation", member:value);
			}
		}
		/// <summary>
		/// method takes an attachmentMethod enum value, whose choices are defined with that type.
		/// </summary>
		public attachmentMethod method
		{
			get
			{
				return this.GetMember<attachmentMethod>(memberNameOrIndex:@"method");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"method", member:value);
			}
		}
		public attachment ()
		{
		}
	}
}

/*
 * Abstract base for alert connectors that adds a template id, an integer version, a computed
 * configured flag and a default flag to connectedSystem. mailConnector, smtpConnector,
 * teamsConnector and recipientConnector derive from it. Because the constructor is protected, only
 * subclasses create instances.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Contracts;
using System.Reflection;
using System.CodeDom;
using Microsoft.OData.ModelBuilder;
using Cyverex.ServiceManager.Schema.Contracts.Structures.Annotations;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Alerting
{
	public abstract partial class alertConnector : connectedSystem
	{
		[System]
		public string templateId
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"templateId");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"templateId", member:value);
			}
		}
		[System]
		public int version
		{
			get
			{
				return this.GetMember<int>(memberNameOrIndex:@"version");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"version", member:value);
			}
		}
		/// <summary>
		/// configured is marked Computed and Heavy but still has a setter that writes through
		/// SetMember like any other member.
		/// </summary>
		[System]
		[Computed]
		[Heavy]
		public bool configured
		{
			get
			{
				return this.GetMember<bool>(memberNameOrIndex:@"configured");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"configured", member:value);
			}
		}
		/// <summary>
		/// The @ prefix lets the C# keyword default serve as the property name; the stored key is
		/// the plain string default.
		/// </summary>
		[System]
		public bool @default
		{
			get
			{
				return this.GetMember<bool>(memberNameOrIndex:@"default");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"default", member:value);
			}
		}
		protected alertConnector ()
		{
		}
	}
}

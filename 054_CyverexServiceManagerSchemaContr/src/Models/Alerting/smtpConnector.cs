/*
 * Alert connector for an SMTP server with optional password credentials, a required server name, a
 * port, an SSL flag, a timeout, and a required sender and recipient list. The constructor sets the
 * object type cyverex.graph.smtpConnector, and every property delegates to GetMember and
 * SetMember.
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
	[DisplayName(@"SMTP Connector")]
	public partial class smtpConnector : alertConnector
	{
		public smtpConnector ()
		{
			this.SetObjectType(@"cyverex.graph.smtpConnector");
		}
		/// <summary>
		/// credentials is a passwordCredential from the Configuration namespace and is not
		/// Required, so it may be left unset.
		/// </summary>
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.passwordCredential credentials
		{
			get
			{
				return this.GetMember<global::Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.passwordCredential>(memberNameOrIndex:@"credentials");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"credentials", member:value);
			}
		}
		[Required]
		public string server
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"server");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"server", member:value);
			}
		}
		/// <summary>
		/// This class applies no range check to port or timeout, and the unit of timeout is not
		/// stated here.
		/// </summary>
		public int port
		{
			get
			{
				return this.GetMember<int>(memberNameOrIndex:@"port");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"port", member:value);
			}
		}
		public bool useSSL
		{
			get
			{
				return this.GetMember<bool>(memberNameOrIndex:@"useSSL");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"useSSL", member:value);
			}
		}
		public int timeout
		{
			get
			{
				return this.GetMember<int>(memberNameOrIndex:@"timeout");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"timeout", member:value);
			}
		}
		/// <summary>
		/// sender and recipients are Required here, as they are on mailConnector.
		/// </summary>
		[Required]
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
		[Required]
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

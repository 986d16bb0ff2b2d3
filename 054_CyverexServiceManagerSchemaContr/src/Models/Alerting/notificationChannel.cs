/*
 * Base channel type on directoryObject that links to its connector by softLink rather than by a
 * typed alertConnector reference. The mail, teams and console channels extend it.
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
	public partial class notificationChannel : directoryObject
	{
		public softLink connector
		{
			get
			{
				return this.GetMember<softLink>(memberNameOrIndex:@"connector");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"connector", member:value);
			}
		}
		public notificationChannel ()
		{
		}
	}
}

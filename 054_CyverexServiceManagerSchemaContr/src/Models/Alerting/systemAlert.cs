/*
 * Alert subtype whose constructor sets the object type cyverex.graph.systemAlert and which
 * replaces the inherited action string with an array of alertAction entries.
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
	[DisableCreation(Value = true)]
	public partial class systemAlert : alert
	{
		public systemAlert ()
		{
			this.SetObjectType(@"cyverex.graph.systemAlert");
		}
		/// <summary>
		/// This auto-property hides alert.action with a plain field and is Obsolete with error set,
		/// so code naming it through a systemAlert reference fails to build, while access through
		/// an alert reference still reaches the base member.
		/// </summary>
		[global::System.Obsolete(message:@"Use 'actions' for system alerts", error:true)]
		public string action
		{
			get;
			set;
		}
		[System]
		[DisplayName(@"Actions")]
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.alertAction[] actions
		{
			get
			{
				return this.GetMember<global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.alertAction[]>(memberNameOrIndex:@"actions");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"actions", member:value);
			}
		}
	}
}

/*
 * Alert subtype with no members of its own; its constructor stamps the object type
 * cyverex.graph.changeAlert, which sets it apart from the other alert subtypes.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Contracts;
using System.CodeDom;
using Microsoft.OData.ModelBuilder;
using Cyverex.ServiceManager.Schema.Contracts.Structures.Annotations;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Alerting
{
	[DisableCreation(Value = true)]
	public partial class changeAlert : alert
	{
		public changeAlert ()
		{
			this.SetObjectType(@"cyverex.graph.changeAlert");
		}
	}
}

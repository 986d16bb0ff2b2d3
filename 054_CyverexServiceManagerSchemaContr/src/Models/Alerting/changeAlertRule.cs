/*
 * Alert rule subtype with no members of its own; its constructor stamps the object type
 * cyverex.graph.changeAlertRule, and like its base it is marked DisableCreation.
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
	public partial class changeAlertRule : alertRule
	{
		public changeAlertRule ()
		{
			this.SetObjectType(@"cyverex.graph.changeAlertRule");
		}
	}
}

/*
 * Report payload holding its statsReportItem array as the GraphObject member keyed "items".
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;


namespace Cyverex.ServiceManager.Statistics.Contracts
{
	public class statsReport : GraphObject
	{
		public statsReportItem[] items
		{
			get
			{
				return this.GetMember<statsReportItem[]>("items");
			}
			set
			{
				this.SetMember(value);
			}
		}
	}
}

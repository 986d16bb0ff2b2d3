/*
 * Pairs one summary entry's configuration with the columns built for it.
 */
namespace Cyverex.ServiceManager.Reporting.Html
{
	using System.Collections.Generic;

	internal class HtmlReportSummary
	{
		internal HtmlSummaryEntry Config
		{
			get;
			set;
		}

		internal List<HtmlProperty> Properties = new List<HtmlProperty>();
	}
}

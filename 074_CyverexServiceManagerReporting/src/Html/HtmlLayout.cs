/*
 * Carries one report layout's data: its columns and their count, header text, counter column,
 * config, selected modified properties, and group and summary sections.
 */
namespace Cyverex.ServiceManager.Reporting.Html
{
	using System.Collections.Generic;

	internal class HtmlLayout
	{
		internal List<HtmlProperty> Items
		{
			get; set;
		}

		internal int ColumnCount
		{
			get; set;
		}

		internal string PropertiesHeader
		{
			get; set;
		}

		internal HtmlProperty Counter
		{
			get; set;
		}

		internal HtmlReportConfig Config
		{
			get;
			set;
		}

		internal IEnumerable<string> SelectedModifiedProps
		{
			get;
			set;
		}

		internal HtmlReportGroup Group
		{
			get; set;
		}

		internal List<HtmlReportSummary> Summary
		{
			get; set;
		}
	}
}

namespace Cyverex.ServiceManager.Reporting.Html
{
	using Cyverex.ServiceManager.Jobs.Contracts;
	using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;

	using Microsoft.OData.Edm;

	using System.Collections.Generic;

	/// <summary>
	///     Describes a textual report being built.
	/// </summary>
	public class HtmlReportConfig : ReportConfig
	{
		public HtmlReportConfig(QueryParameters query)
			: base(query, reportFileFormat.html)
		{
		}

		public string Template
		{
			get; set;
		}

		/// <summary>
		///     Gets or sets the group by.
		/// </summary>
		/// <value>
		///     The group by.
		/// </value>
		public string GroupBy { get; set; }

		/// <summary>
		///     Gets or sets the group property.
		/// </summary>
		/// <value>
		///     The group property.
		/// </value>
		public IEdmProperty GroupProperty { get; set; }

		/// <summary>
		///     Gets or sets the group key.
		/// </summary>
		/// <value>
		///     The group key.
		/// </value>
		public string GroupKey { get; set; }

		/// <summary>
		///     Gets or sets the qroup image column.
		/// </summary>
		/// <value>
		///     The qroup image column.
		/// </value>
		public IEnumerable<string> GroupHeaderProperties { get; set; }

		/// <summary>
		///     Gets or sets the details properties.
		/// </summary>
		/// <value>
		///     The details properties.
		/// </value>
		public IEnumerable<string> DetailsProperties { get; set; }

		/// <summary>
		///     Gets or sets the expanded properties.
		/// </summary>
		/// <value>
		///     The expanded properties.
		/// </value>
		public IEnumerable<string> ExpandedProperties { get; set; }

		public IEnumerable<HtmlSummaryEntry> Summary
		{
			get; set;
		}
	}
}

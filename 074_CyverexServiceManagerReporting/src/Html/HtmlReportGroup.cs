namespace Cyverex.ServiceManager.Reporting.Html
{
	using System.Collections.Generic;

	/// <summary>
	///     Each group with props which it consist.
	/// </summary>
	internal class HtmlReportGroup
	{
		/// <summary>
		///     Gets or sets the group by.
		/// </summary>
		/// <value>
		///     The group by.
		/// </value>
		internal string GroupBy { get; set; }

		/// <summary>
		///     Gets or sets the group key.
		/// </summary>
		/// <value>
		///     The group key.
		/// </value>
		internal string GroupKey { get; set; }

		/// <summary>
		///     The projected properties.
		/// </summary>
		internal List<HtmlProperty> Items = new List<HtmlProperty>();
	}
}

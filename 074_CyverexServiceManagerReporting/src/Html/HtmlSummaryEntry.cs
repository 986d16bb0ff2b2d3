/*
 * Configures one report summary: its name, query options and listed properties, and whether links
 * and severity icons are added.
 */
namespace Cyverex.ServiceManager.Reporting.Html
{
	using Cyverex.ServiceManager.Provider.Contracts.Query;

	using System.Collections.Generic;

	public class HtmlSummaryEntry
	{
		public IQueryOptions QueryOptions
		{
			get; set;
		}

		public string Name
		{
			get; set;
		}

		public bool GenerateLinks
		{
			get; set;
		}

		public bool AddSeverityIcon
		{
			get; set;
		}

		public IEnumerable<string> Properties
		{
			get; set;
		}
	}
}

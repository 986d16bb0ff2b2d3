/*
 * Plain data describing one search column; SearchColumnBuilder reads its Path, Syntax,
 * IsMultiValued and MvSeparator to extract values.
 */
using System;

namespace Cyverex.PolicyManager.DB.ServiceAdoption
{
	internal sealed class SearchColumn
	{
		public long Id;
		public string Table;
		public string Name;
		public string Path;
		public bool IsMultiValued;
		public string Syntax;
		public string MvSeparator;
		public SearchColumnFlags Flags;
	}
}

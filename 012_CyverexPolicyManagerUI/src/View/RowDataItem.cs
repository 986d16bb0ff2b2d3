/*
 * Holds one row's cell strings as an ordered, position-indexed list.
 */
using System.Collections.Generic;

namespace Cyverex.PolicyManagerUI.View
{
  public class RowDataItem
  {
    public IList<string> Values { get; set; }
  }
}

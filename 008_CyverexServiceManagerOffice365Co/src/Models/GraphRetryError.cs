/*
 * Plain mutable data holder that pairs an error's type and message with a string-keyed bag of
 * extra values.
 */
using System;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
  public class GraphRetryError
  {
    public string Type { get; set; }
    public string Message { get; set; }
    public Dictionary<string, object> Props { get; set; }
  }
}

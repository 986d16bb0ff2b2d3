/*
 * Carries one product update result: its message text and its severity.
 */
using Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.ServiceManager.Plugins;

public class productUpdateResults
{
    public string text { get; set; }

    public severity severity { get; set; }
}

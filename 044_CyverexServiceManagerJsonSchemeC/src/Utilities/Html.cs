using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Utilities;

/// <summary>
/// This type of item is for showing html code even script in UI.
/// </summary>
public class Html : FormField
{
    /// <summary>
    /// The markup is sent unchanged in this string, so the front end receives whatever is put here.
    /// </summary>
    public string? Value { get; set; }
}

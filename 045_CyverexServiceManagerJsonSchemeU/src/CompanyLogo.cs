/*
 * UI item for a company logo, carrying only an optional company name.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Base;

namespace Cyverex.ServiceManager.JsonScheme.UserControls;

public class CompanyLogo : UIItem
{
    /// <summary>
    /// Company Name 
    /// </summary>
    public string CompanyName { get; set; }
}

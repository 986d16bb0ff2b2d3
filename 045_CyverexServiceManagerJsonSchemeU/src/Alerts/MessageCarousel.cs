using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.UserControls.Alerts;

/// <summary>
/// This user control is a wrapper of Carousel control that combines it with it proper layout.
/// It is specifically designed to display resources like MS Cloud and News messages but can be used for any other purpose.
/// It provides two layouts - Vertical - used in CloudCheck UserControl and Horizontal - used in Carousel UserControl on Home page.
/// User can configure or override any layout if needed. It also supports custom ItemTemplate. 
/// </summary>
public class MessageCarousel : UserControl
{
    /// <summary>
    /// Url to get the list of messages
    /// </summary>
    [Required]
    public string Url { get; set; }
    
    /// <summary>
    /// This property is used to display each message in proper style.
    /// If not provided, we will use MessageTemplate by default.
    /// </summary>
    public UIItem ItemTemplate { get; set; }
}

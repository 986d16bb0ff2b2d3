/*
 * Carries one string, ProductName, which DataAnnotations validation rejects when it is null, empty
 * or whitespace.
 */
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.Navigation
{
    public class Breadcrumb : UIComponent
    {
        [Required]
        public string ProductName { get; set; }
    }
}

/*
 * A counter widget defined by a required URL and an optional property path, built from a scheme
 * request context.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Widgets
{
    public class Counter : Widget
    {
        public Counter(ISchemeRequestContext context) : base(context)
        {
        }

        /// <summary>
        /// Only Url carries Required, so data-annotation validation fails when it is null;
        /// PropertyPath may be left unset.
        /// </summary>
        [Required]
        public string Url { set; get; }

        public string PropertyPath { set; get; }
    }
}

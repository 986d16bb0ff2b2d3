/*
 * Scheme subtype adding an optional title and icon to the inherited items, layout, role and
 * context.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Surfaces
{
    public class Callout : Scheme
    {
        public string? Title { get; set; }

        public Icon? Icon { get; set; }
    }
}

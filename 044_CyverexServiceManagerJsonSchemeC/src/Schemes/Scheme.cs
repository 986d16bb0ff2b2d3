/*
 * Base of forms, content schemes, panels, callouts and widgets, holding items, layouts, a role and
 * a version. The parameterless constructor leaves Context unset, while the protected one requires
 * a context and fills UserRole from it.
 */
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.Layout;
using System.Runtime.Serialization;
using Cyverex.ServiceManager.JsonScheme.Contracts.Surfaces;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;

public class Scheme : UIContainer
{
    public UIItem[]? Items { get; set; }
    public LayoutItem[]? Layout { get; set; }
    public string? UserRole { get; set; }
    public int? Version { get; set; }
    /// <summary>
    /// IgnoreDataMember keeps Context out of data-contract serialization.
    /// </summary>
    [IgnoreDataMember]
    public ISchemeRequestContext Context { get; private set; }

    public Scheme()
    {

    }

    protected Scheme(ISchemeRequestContext context)
    {
        Context = context ?? throw new ArgumentNullException(nameof(context));

        // Takes the first Role claim's value; with no such claim, UserRole is null.
        UserRole = context.User.Claims.FirstOrDefault(c => c.Type == System.Security.Claims.ClaimTypes.Role)?.Value;
    }
}

/*
 * Carries the state of one UI scheme build: parent and complex component identifiers, the property
 * and model path being rendered, the caller's ClaimsPrincipal, and flags such as new-object,
 * template and nesting level. CreateChildContext derives a nested context for a complex or
 * navigation property, and every one of its arguments is optional.
 */
using System.Security.Claims;

namespace Cyverex.ServiceManager.UIScheme.Core;

public interface IUISchemeContext
{
    string ParentComponentId { get; }

    string ParentContextId { get; }

    string ComplexComponentId { get; }

    string ComplexPropertyName { get; }

    string NavigationPropertyName { get; }

    string ComplexModelPath { get; }

    string ODataType { get; }

    ClaimsPrincipal Principal { get; }

    string SingletonsMatchRegex { get; set; }

    string SchemePath { get; set; }

    /// <summary>
    /// GetContextId and GetId accept any number of parts, so callers can pass as many values as the
    /// identifier needs.
    /// </summary>
    string GetContextId(params object[] id);

    string GetId(params object[] id);

    bool IsNewObject { get; }

    bool IsTemplate { get; }

    int Level { get; set; }

    bool IsNestedComplex { get; }

    bool UseFormAnnotations { get; set; }
    
    string ReturnParameters { get; }

    bool IsGraph { get; set; }

    bool IsNewScheme { get; set; }

    bool IsHttp { get; set; }

    bool IsWorkflow { get; set; }

    IUISchemeContext CreateChildContext(
        string schemePath = default,
        string parentContextId = default,
        string parentComponentId = default,
        string complexComponentId = default,
        string complexPropertyName = default,
        string complexModelPath = default,
        string navigationPropertyName = default,
        string odatatype = default,
        bool isTemplate = default,
        bool isNewObject = default,
        bool? isNestedComplex = default,
        bool useFormAnnotations = default,
        string returnParameters = default);
}

/*
 * FormattableFormField subtype adding no members, so it serializes only inherited settings.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Pickers;

public class ObjectLink : FormattableFormField
{
}

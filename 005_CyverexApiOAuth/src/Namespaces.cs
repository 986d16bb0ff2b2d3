// Namespaces that 005's files import and that no part declares (their project-level contents, such as the
// resources, are not in the sources; nothing is used from them).
namespace Cyverex.Api.OAuth.Properties
{
}

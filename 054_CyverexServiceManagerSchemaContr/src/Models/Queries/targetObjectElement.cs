/*
 * Declares a dictionaryElement subtype that adds no members, so it differs from its base only in
 * its type.
 */
using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.ProcessDefinitions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Queries
{
    public class targetObjectElement : dictionaryElement
    {
    }
}

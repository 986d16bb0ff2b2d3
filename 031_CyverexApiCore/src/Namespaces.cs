// Namespaces that 031's files import and that hold nothing those files use (their contents are not in the
// sources). A namespace without types is not carried in an assembly, so they are declared here, where the
// importing files compile.
namespace Cyverex.Api.Core.Contracts.BusinessRules.BusinessRulesCollectionHolder { }
namespace Cyverex.Api.Core.Contracts.SessionProviders { }
namespace Cyverex.Api.Core.Contracts.WebActionSchemes { }
namespace Cyverex.Graph.Common.FunctionResult { }
namespace Cyverex.PolicyManager.Common.ManagementPackEntities { }
namespace Cyverex.PolicyManager.Common.Rule { }
namespace Cyverex.Api.OData.Admin.Contracts.Misc { }

// Namespaces that files of this part name in `using` lines, whose own files are not in the corpus.
// Cyverex.PolicyManager.Telemetry is the service's (009) namespace; nothing of it is used here.
namespace Cyverex.PolicyManager.Telemetry { }
namespace Cyverex.PolicyManager.Common.Model.Replication { }
namespace Cyverex.PolicyManager.Common.Data { }

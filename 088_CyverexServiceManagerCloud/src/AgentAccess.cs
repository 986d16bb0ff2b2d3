using System.Runtime.CompilerServices;

// The forest-recovery agent registers these storage clients (Azure file SAS, Azure REST, S3) and their
// parameters itself (061's AddStorageServices), as the service does in AddCloudServices.
[assembly: InternalsVisibleTo("Cyverex.Agent.ForestRecovery")]

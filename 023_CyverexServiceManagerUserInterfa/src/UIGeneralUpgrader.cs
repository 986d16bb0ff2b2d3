/*
 * Fulfils the UI upgrader contract without changing anything: UpgradeAsync returns an already
 * completed task for any pair of versions, so callers awaiting it go on at once.
 */
namespace Cyverex.ServiceManager.UserInterface;

using log4net;
using Schema.Contracts;
using Provider.Contracts;
using Schema.Contracts.Models;
using Storage.Contracts;

public class UIGeneralUpgrader : IUserInterfaceUpgrader
{
    private readonly ILog logger;
    private readonly ISchema schema;
    private readonly IRequestService requestService;

    public UIGeneralUpgrader(IRequestService requestService, ISchema schema, ILog logger) {
        this.requestService = requestService;
        this.logger = logger;
        this.schema = schema;
    }

    // No upgrade step is defined for the current UI version.
    public Task UpgradeAsync(int currentVersion, int newVersion) => Task.CompletedTask;
}

/*
 * Builds one fixed user-interface root object and passes it to the base singleton provider under
 * the name "userInterface", storing the given logger.
 */
namespace Cyverex.ServiceManager.UserInterface;

using log4net;
using Provider.Contracts;
using Schema.Contracts.Models;
using Schema.Contracts.Models.UI;

public class UIRootProvider : BaseSingletonProvider
{
    private readonly ILog logger;

    public UIRootProvider(ILog logger) : base("userInterface", CreateInstance())
    {
        this.logger = logger;
    }

    private static userInterfaceRoot CreateInstance()
    {
        var instance = new userInterfaceRoot();
        // The id is the enum member's name from ToString, so each root built here gets the same
        // id.
        instance.id = WellKnownId.UserInterfaceRoot.ToString();
        instance.objectName = "userInterface";
        instance.builtIn = true;
        instance.objectType = "cyverex.graph.userInterfaceRoot";

        return instance;
    }
}

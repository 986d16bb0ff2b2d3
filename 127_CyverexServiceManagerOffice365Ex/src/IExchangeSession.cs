/*
 * Disposable session contract that runs a command with parameters given as a dictionary (null by
 * default) or as an object, or runs a pipeline of commands over input; each call returns shell
 * objects asynchronously.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.PowerShell.Contracts;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts
{
    public interface IExchangeSession : IDisposable
    {
        Task<IEnumerable<IShellObject>> InvokeAsync(string command, IDictionary parameters = null);
        Task<IEnumerable<IShellObject>> InvokeAsync(string command, object parameters);
        Task<IEnumerable<IShellObject>> InvokePipelineAsync(IEnumerable<PipelineCommand> commands, IEnumerable input);
    }
}

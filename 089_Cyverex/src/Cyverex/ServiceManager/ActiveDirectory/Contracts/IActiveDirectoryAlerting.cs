/*
 * Raises and dismisses alerts about schema loading and partition access. The raise methods for
 * schema load take the exception that caused them, and each dismiss method takes the AdDomain
 * whose alert it clears.
 */
using Cyverex.ServiceManager.ActiveDirectory.Schema;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    interface IActiveDirectoryAlerting
    {
        Task AlertSchemaLoadAsync(Exception error);

        Task AlertForestSchemaLoadAsync(AdDomain partition, Exception error);

        Task AlertPartitionAccessAsync(AdDomain partition);

        Task DismissSchemaLoadAlertAsync(AdDomain partition);

        Task DismissPartitionAccessAlertAsync(AdDomain partition);
    }
}

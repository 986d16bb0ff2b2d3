/*
 * Exposes the Active Directory recycle bin as a virtual object and runs its two actions. GetProps
 * builds the bin's own entry from the partition id, IsRoot recognises request paths that target
 * it, and RunActionAsync dispatches "getByIds" and "undelete". Both actions resolve the domain
 * from the path's partition id, create an AdRequestExecutor and look objects up by GUID. getByIds
 * returns only objects flagged isDeleted. undelete restores one object to a computed distinguished
 * name, retries once with default values for missing mandatory attributes when the restore fails
 * with a class violation, and returns the re-read object.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Ldap;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using EnsureThat;
using log4net;
using Microsoft.OData.Edm;
using NameParseException = Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions.NameParseException;

namespace Cyverex.ServiceManager.ActiveDirectory.Providers
{
    /// <summary>
    /// Service Manager recycle bin operations.
    /// </summary>
    internal sealed class RecycleBin : IRecycleBin
    {
        private readonly ILog logger;
        /// <summary>
        /// Schema entity type resolved once in the constructor; IsRoot compares request paths
        /// against it by reference.
        /// </summary>
        private readonly IEdmEntityType binType;
        private readonly IAdDomainManager domainManager;
        private readonly IPropertyConverter converter;
        private readonly ILookupService lookup;
        private readonly IAdSchemaHolder schemaHolder;
        private readonly IPerfCounterService perfCounterService;

        public RecycleBin(
            IAdDomainManager domainManager,
            IPropertyConverter converter,
            ILookupService lookup,
            IAdSchemaHolder schemaHolder,
            IPerfCounterService perfCounterService,
            ISchema schema,
            ILog logger)
        {
            // Only the logger is checked here; the other dependencies are stored as passed.
            EnsureArg.IsNotNull(logger, nameof(logger));
            this.logger = logger;
            this.domainManager = domainManager;
            this.converter = converter;
            this.lookup = lookup;
            this.schemaHolder = schemaHolder;
            this.perfCounterService = perfCounterService;
            this.binType = schema.GetEntityType("microsoft.ad.msAdRecycleBin");
        } // constructor

        public bool IsRoot(IRequestPath path)
        {
            return path.EntityType == binType && path.IsActiveDirectory();
        } // IsRoot

        /// <summary>
        /// Action names are matched exactly; any other name raises ActionNotFoundException.
        /// </summary>
        public async Task RunActionAsync(ActionRequest request)
        {
            if (request.Action == "getByIds")
                await GetDeletedObjectsAsync(request);
            else if (request.Action == "undelete")
                await UndeleteAsync(request);
            else
                throw new ActionNotFoundException(request.Action);
        } // RunAction

        /// <summary>
        /// The id joins the partition GUID and the well-known recycle-bin GUID, each as 32 hex
        /// digits without dashes, giving a 64-character id. Guid.Parse throws if the partition id
        /// is not a GUID.
        /// </summary>
        public GraphObject GetProps(IRequestPath path)
        {
            var id = path.GetPartitionId();
            var recyclebin = new msAdRecycleBin()
            {
                name = "Recycle Bin",
                builtIn = true,
                managedSystemId = id,
                id = Guid.Parse(id).ToString("N") + WellKnownId.RecycleBin.ToString("N")
            };

            return recyclebin;
        } // GetProps

        /// <summary>
        /// Every id must parse as a GUID and name an object flagged isDeleted. A malformed id
        /// throws InvalidActionParameterException and any other object throws
        /// ObjectIdNoFoundException, so one bad id fails the whole request and no partial list is
        /// set. Results keep the order of the input ids.
        /// </summary>
        private async Task GetDeletedObjectsAsync(ActionRequest request)
        {
            EnsureArg.IsNotNull(request.Parameters);

            request.Parameters.TryGetValue("ids", out var ids);
            request.Parameters.TryGetValue("objectType", out _);
            var paramValues = ids as IEnumerable<string>;
            EnsureArg.IsNotNull(paramValues);
            logger.Info("Executing action " + request.Action + " Ids: " + string.Join(" ", paramValues));
            var domain =
                await domainManager.GetByIdAsync(request.Path.GetPartitionId());
            var executor = new AdRequestExecutor(logger, perfCounterService, converter, lookup, schemaHolder.AdSchema,
                true, false);
            var values = new List<GraphObject>();
            foreach (string param in paramValues)
            {
                if (!Guid.TryParse(param, out var guid))
                {
                    throw new InvalidActionParameterException(request.Action, "ids");
                }

                var entity = await executor.GetByGuidAsync(domain, guid);
                if (!entity.Get<bool>("isDeleted", false))
                {
                    throw new Contracts.Exceptions.ObjectIdNoFoundException(guid);
                }

                values.Add(entity);
            }

            request.SetResult(values);
        } // GetDeletedObjectsAsync

        private async Task UndeleteAsync(ActionRequest request)
        {
            EnsureArg.IsNotNull(request.Parameters);

            request.Parameters.TryGetValue("id", out var id);
            request.Parameters.TryGetValue("properties", out var propertiesParam);
            request.Parameters.TryGetValue("objectType", out _);
            var paramValue = id as string;
            EnsureArg.IsNotNull(paramValue);
            logger.Info("Executing action " + request.Action + " Id: " + paramValue);
            var domain =
                await domainManager.GetByIdAsync(request.Path.GetPartitionId());
            var executor = new AdRequestExecutor(logger, perfCounterService, converter, lookup, schemaHolder.AdSchema,
                true, false);

            if (!Guid.TryParse(paramValue, out var guid))
            {
                throw new InvalidActionParameterException(request.Action, "id");
            }

            var entity = await executor.GetByGuidAsync(domain, guid);
            // Unlike getByIds, a non-deleted object only logs a warning, and the restore is still
            // attempted.
            if (!entity.Get<bool>("isDeleted", false))
            {
                logger.Warn($"The object {id} is not deleted");
            }

            // Caller properties are merged into a fresh GraphObject, which is then edited and sent
            // as the restore request.
            var props = new GraphObject();
            if (propertiesParam is GraphObject propsObject)
            {
                props.Merge(propsObject);
            }

            // Without an explicit DN, one is built from the deleted object's RDN and a parent. For
            // "CN=Item1\0ADEL:…,CN=Deleted Objects,DC=corp" with parent "OU=Staff,DC=corp", the
            // text before \0ADEL: is kept, giving "CN=Item1,OU=Staff,DC=corp". A caller-supplied
            // lastKnownParent wins over the stored one.
            var dn = props.Get<string>("distinguishedName");
            if (string.IsNullOrEmpty(dn))
            {
                var newParent = props.Get<string>("lastKnownParent") ?? entity.Get<string>("lastKnownParent");
                var currentDn = entity.Get<string>("distinguishedName")?.Split(@"\0ADEL:").FirstOrDefault();
                if (string.IsNullOrEmpty(currentDn))
                {
                    logger.Warn($"Unable to construct a new DN. Current: {dn}");
                    throw new NameParseException(dn);
                }

                dn = string.Join(",", currentDn, newParent);
            }

            // lastKnownParent only feeds the DN computation, so it is removed before the restore;
            // the chosen DN is always set.
            props.Remove("lastKnownParent");
            props.Set("distinguishedName", dn, false);

            try
            {
                logger.Info($"Undeleting {entity} New DN: {dn}");
                await executor.UndeleteAsync(guid, domain, props);
            }
            catch (Contracts.Exceptions.ClassViolationException e)
            {
                logger.Warn($"AD undeleting failed. Entity: {entity} Error: {e.Message}");
                var ldapClass =
                    entity
                        .GetObjectType()?.Split('.')
                        .LastOrDefault(); // get the object type without schema ('microsoft.ad.user')
                if (ldapClass == null)
                    throw;
                var newProps = new GraphObject();

                // set all mandatory attributes
                foreach (var mandatoryAttribute in schemaHolder.AdSchema
                    .GetMandatoryAttributes(ldapClass))
                {
                    // An attribute counts as missing only when neither the deleted object nor the
                    // caller's properties hold a non-null value. Bool, Int and Int64 syntaxes get
                    // false, 0 and 0L; attributes of other syntaxes are left unset.
                    if (!entity.IsNotNullValue(mandatoryAttribute.LdapDisplayName) &&
                        !props.IsNotNullValue(mandatoryAttribute.LdapDisplayName))
                    {
                        logger.Warn(
                            $"Mandatory attribute {mandatoryAttribute.LdapDisplayName} is missing. Syntax: {mandatoryAttribute.Syntax}");
                        if (mandatoryAttribute.Syntax == ActiveDirectorySyntax.Bool)
                        {
                            newProps.Set(mandatoryAttribute.LdapDisplayName, false, false);
                        }
                        else if (mandatoryAttribute.Syntax == ActiveDirectorySyntax.Int)
                        {
                            newProps.Set(mandatoryAttribute.LdapDisplayName, 0, false);
                        }
                        else if (mandatoryAttribute.Syntax == ActiveDirectorySyntax.Int64)
                        {
                            newProps.Set(mandatoryAttribute.LdapDisplayName, 0L, false);
                        } // it is strange there is no string based option. Many are string based but mandatory.
                    }
                } // foreach

                // If no default was added, the original exception is rethrown with its stack
                // instead of retrying.
                if (newProps.IsEmpty())
                    throw;
                props.Merge(newProps);
                logger.Info($"Undeleting {entity} New DN: {dn}");
                await executor.UndeleteAsync(guid, domain, props);
            }


            // The object is re-read by GUID after the restore, so the result reflects what Active
            // Directory now stores.
            request.SetResult(await executor.GetByGuidAsync(domain, guid));
        } // UndeleteAsync
    }
}

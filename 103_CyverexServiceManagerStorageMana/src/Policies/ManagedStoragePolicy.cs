/*
 * Pre-process policy for requests whose entity type is managedStorage or derived from it,
 * forwarding each to the storage service that the factory picks by entity type, id or path.
 * Create, modify and get are forwarded to one service and search to every service; when the
 * factory finds no single service, the request passes through untouched. Four named actions are
 * handled directly and stamped with this policy's id as handler. Deletion is split across two
 * calls: PreDeleteAsync stores a credential no other system uses in the request's policy data, and
 * PostDeleteAsync deletes that credential after the storage is gone.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using EnsureThat;
using Microsoft.Extensions.Primitives;

namespace Cyverex.ServiceManager.Storage.Management.Policies
{
    public sealed class ManagedStoragePolicy : Policy.Contracts.Policy
    {
        private readonly ISchema schema;
        /// <summary>
        /// Both entity types are looked up once in the constructor and compared by reference in the
        /// handlers.
        /// </summary>
        private readonly IEdmEntityType storageType;
        private readonly IEdmEntityType fileStorageType;
        private readonly IRequestService requestService;
        private readonly IStorageServiceFactory serviceFactory;

        public ManagedStoragePolicy(ILog logger, ISchema schema, IStorageServiceFactory storageServiceFactory, IRequestService requestService)
            : base(logger, PolicyType.PreProcess, BuiltinPolicyId.ManagedStorage)
        {
            this.storageType = schema.GetEntityType("cyverex.graph.managedStorage");
            this.fileStorageType = schema.GetEntityType("cyverex.graph.fileStorage");
            this.serviceFactory = storageServiceFactory;
            this.requestService = requestService;
            this.schema = schema;
        }       

        public override async Task PreCreateAsync(CreateRequest request)
        {
            if (!IsStorageRequest(request))
            {
                return;
            }

            // The concrete type comes from the submitted item's object type, falling back to the
            // request's entity type when the item or its type is absent.
            var type = schema.GetEntityType(request.Item?.GetObjectType()) ?? request.EntityType;

            // Only derived storage types may be created; creating the base managedStorage type
            // itself is rejected.
            if (type == this.storageType)
            {
                throw new BadRequestException();
            }

            var svc = this.serviceFactory.GetByType(type);

            if (svc != null)
            {
                await svc.PreCreateAsync(request);   
            }
        }
        
        public override async Task PostCreateAsync(CreateRequest request)
        {
            if (!IsStorageRequest(request))
            {
                return;
            }

            // After creation the type is read from the created entity instead of the submitted
            // item.
            var type = schema.GetEntityType(request.CreatedEntity?.GetObjectType()) ?? request.EntityType;           

            if (type == this.storageType)
            {
                throw new BadRequestException();
            }

            var svc = this.serviceFactory.GetByType(type);

            if (svc != null)
            {
                await svc.PostCreateAsync(request);
            }
        }

        public override async Task PreModifyAsync(ModifyRequest request)
        {
            // Only entity updates are forwarded; other kinds of modify request pass through.
            if (IsStorageRequest(request) && request is UpdateEntityRequest updateRequest)
            {
                var svc = await this.serviceFactory.GetByIdAsync(updateRequest.EntityId);

                if (svc != null)
                {
                    await svc.PreModifyAsync(updateRequest);
                }                
            }
        }

        public override async Task PostModifyAsync(ModifyRequest request)
        {
            if (IsStorageRequest(request) && request is UpdateEntityRequest updateRequest)
            {
                var svc = await this.serviceFactory.GetByIdAsync(updateRequest.EntityId);

                if (svc != null)
                {
                    await svc.PostModifyAsync(updateRequest);
                }
            }
        }        

        public override async Task PreSearchAsync(SearchRequest request)
        {
            if (IsStorageRequest(request))
            {               
                // A search has no single target entity, so every storage service gets a chance to
                // adjust it, one after another.
                var svcs  = await this.serviceFactory.GetAsync();
                
                foreach(var svc in svcs)
                {
                    await svc.PreReadAsync(request);
                }
            }
        }

        public override async Task PreGetAsync(GetObjectRequest request)
        {
            if (IsStorageRequest(request))
            {
                var svc = await this.serviceFactory.GetByPathAsync(request.Path.ToString(true));

                if (svc != null)
                {
                    await svc.PreReadAsync(request);
                }               
            }
        }

        public override async Task PostGetAsync(GetObjectRequest request)
        {
            if (IsStorageRequest(request))
            {
                var svc = await this.serviceFactory.GetByPathAsync(request.Path.ToString(true));

                if (svc != null)
                {
                    await svc.PostReadAsync(request);
                }                
            }
        }

        public override async Task PreExecuteAsync(ActionRequest request)
        {
            // acquireStorage needs both initiator parameters; the storage id is the path's last
            // key and the acquired location becomes the action result.
            if (request.IsMatch("acquireStorage", storageType))
            {               
                var id = request.GetParameter("inititatorId", (string)null);
                var type = request.GetParameter("inititatorType", (string)null);
                var isReadonly = request.GetParameter("readOnly", false);

                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(type))
                {
                    throw new BadRequestException();
                }

                var svc = await this.serviceFactory.GetByIdAsync(request.Path.LastKey);

                if (svc == null)
                {
                    throw new NotFoundException();
                }

                var location = await svc.AcquireAsync(request.Path.LastKey, id, type, isReadonly);

                request.SetResult(location);
                request.SetHandlerId(this.Id);
            }

            else if (request.IsMatch("getStorageCrendentials", this.storageType))
            {
                // The local names are swapped relative to acquireStorage, but the values reach
                // GetCredentialsAsync in the same order as there: inititatorId value, then
                // inititatorType value.
                var type = request.GetParameter("inititatorId", (string)null);
                var id = request.GetParameter("inititatorType", (string)null);
                var isReadonly = request.GetParameter("readOnly", false);

                if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(id))
                {
                    throw new BadRequestException();
                }

                var svc = await this.serviceFactory.GetByIdAsync(request.Path.LastKey);

                if (svc == null)
                {
                    throw new NotFoundException();
                }

                var credentials = await svc.GetCredentialsAsync(request.Path.LastKey, type, id, isReadonly);

                request.SetResult(credentials);
                request.SetHandlerId(this.Id);
            }

            else if (request.IsMatch("addNetworkStorage", this.fileStorageType))
            {
                var name = request.GetParameter("name", (string)null);
                // EnsureArg throws if location, account or password is null or empty; name may be
                // null.
                var location = EnsureArg.IsNotNullOrEmpty(request.GetParameter("location", (string)null));
                var account = EnsureArg.IsNotNullOrEmpty(request.GetParameter("account", (string)null));
                var password = EnsureArg.IsNotNullOrEmpty(request.GetParameter("password", (string)null));
                var attach = request.GetParameter("attach", false);
                var isTemporary = request.GetParameter("temporary", false);

                // The factory result must implement INetworkStorageService; any other result,
                // including null, ends in NotFoundException.
                var type = this.serviceFactory.GetByType(this.schema.GetEntityType("cyverex.graph.networkStorage"));

                if (type is not INetworkStorageService svc)
                {
                    throw new NotFoundException();
                }

                var storage = await svc.CreateStorageAsync(name, location, account, password, attach, isTemporary);
   
                request.SetResult(storage);
                request.SetHandlerId(this.Id);
            }

            else if (request.IsMatch("delete", this.fileStorageType))
            {
                // The removePlanEntries flag is held in isReadonly and passed as DeleteAsync's
                // second argument.
                var isReadonly = request.GetParameter("removePlanEntries", false);
                var deleteBackups = request.GetParameter("deleteBackups", false);
                // The id is the key belonging to the fileStorage segment of the path, not
                // necessarily its final key.
                var id = request.Path.LastKeyByType(this.fileStorageType);
                var svc = await this.serviceFactory.GetByIdAsync(id);

                if (svc == null)
                {
                    throw new NotFoundException();
                }

                await svc.DeleteAsync(id, isReadonly, deleteBackups);

                // Delete sets no result, only the handler id.
                request.SetHandlerId(this.Id);
            }
        }

        public override async Task PreDeleteAsync(DeleteRequest request)
        {
            if (IsStorageRequest(request))
            {               
                // Any failure while gathering cleanup data is logged as a warning and swallowed,
                // so the deletion proceeds without credential cleanup.
                try
                {
                    var expand = new ExpandOption("credential");
                    var path = GraphPath.Build(GraphPath.Storages, request.EntityId, "cyverex.graph.networkStorage");
                    // The storage is read as a networkStorage with its credential expanded; the
                    // null check below also covers a missing storage.
                    var storage = await this.requestService.TryGetAsync<networkStorage>(path, new[] { "temporary" }, new[] {  expand });

                    if (storage?.credential == null)
                    {
                        return;
                    }

                    var connectedSystems = await this.requestService.SearchAllAsync(
                      GraphPath.Build(GraphPath.Credentials, storage.credential.id, "connectedSystems"));
                   
                    // The credential is kept for cleanup only when no connected system other than
                    // this storage uses it. Example: connected systems [S] for storage S stores
                    // it; [S, T] does not, because T differs.
                    if (!connectedSystems.Any(s => !s.GetId().IsIdEqual(storage.id)))
                    {
                        // Stored under this policy's id so PostDeleteAsync can read it back from
                        // the same request.
                        request.SetPolicyData(this.Id, storage.credential);
                    }
                }
                catch (Exception ex) 
                {
                    this.logger.Warn($"Failed to handle pre-delete action for {request.EntityType.Name}", ex);
                }
            }
        }        

        public override async Task PostDeleteAsync(DeleteRequest request)
        {
            // Policy data is present only when PreDeleteAsync found a credential used by no other
            // system.
            if (IsStorageRequest(request) && request.GetPolicyData(this.Id) is GraphObject credential)
            {                               
                this.logger.Info($"Storage deletion cleanup. Id: {request.EntityId} Creds: {credential.GetId()}");

                // The orphaned credential is deleted with the SystemSync execution flow.
                await this.requestService.DeleteAsync(GraphPath.Build(GraphPath.Credentials, credential.GetId()), ExecutionFlow.SystemSync);
            }
        }

        private bool IsStorageRequest(Request request)
        {       
            // Matches the base managedStorage type and every type derived from it.
            return request.EntityType.IsEqualOrDerivedFrom(this.storageType);
        }
    }
}

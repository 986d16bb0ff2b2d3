namespace Cyverex.ServiceManager.Cache{using Cyverex.ServiceManager.Configuration.Contracts;using Cyverex.ServiceManager.Configuration.Contracts.Providers;using Cyverex.ServiceManager.Policy.Contracts;using Cyverex.ServiceManager.Provider.Contracts;using Cyverex.ServiceManager.Provider.Contracts.Extensions;using Cyverex.ServiceManager.Provider.Contracts.Requests;using Cyverex.ServiceManager.Schema.Contracts;using Cyverex.ServiceManager.Schema.Contracts.Extensions;using Cyverex.ServiceManager.Schema.Contracts.Models;using EnsureThat;using log4net;using Microsoft.OData.Edm;using System;using System.Collections.Generic;using System.Linq;using System.Threading.Tasks;internal sealed class ManagementSystemInvalidateCachePolicy:Policy{private readonly IManagementSystems managementSystems;private readonly IRequestService requestService;private readonly IEdmEntityType managedTenantType;private readonly IEdmEntityType connectionCredentialType;private readonly IEdmEntityType managedPartitionType;private readonly IEdmEntityType consentType;public ManagementSystemInvalidateCachePolicy(ILog logger,IManagementSystems managementSystems,IRequestService requestService,ISchema schema):base(logger,PolicyType.Internal,BuiltinPolicyId.ManagementSystemInvalidateCache){EnsureArg.IsNotNull(managementSystems,nameof(managementSystems));EnsureArg.IsNotNull(schema,nameof(schema));this.managementSystems=managementSystems;this.requestService=requestService;this.managedTenantType=schema.GetEntityType("cyverex.graph.managedTenant");this.connectionCredentialType=schema.GetEntityType("cyverex.graph.connectionCredential");this.managedPartitionType=schema.GetEntityType("cyverex.graph.managedPartition");this.consentType=schema.GetEntityType("cyverex.graph.consent");}
#region Tenant/Credential/Partition CRUD Policy Functions
/// <summary>
/// Called after a new entity of type is created.
/// </summary>
/// <param name="request">Request object containing data about the requested action.</param>
public override async Task PostCreateAsync(CreateRequest request){// Update/Create mananagement systems
// Tenants and partitions are refreshed under their own id, formatted as 32 hex digits with no
// hyphens ("N"). A credential has no cache entry of its own to build on create, so the systems
// that link to it are refreshed instead.
if(request.EntityType==this.managedTenantType){this.logger.Info("Tenant post creation. Tenant Id: "+request?.Id.ToString("N"));await this.managementSystems.OnUpdateManagementSystem(new ManagedSystemUpdateArgs(request?.Id.ToString("N")));}else if(request.EntityType==this.managedPartitionType){this.logger.Info("AD domain post creation. Id: "+request?.Id.ToString("N"));await this.managementSystems.OnUpdateManagementSystem(new ManagedSystemUpdateArgs(request?.Id.ToString("N")));}else if(request.EntityType==this.connectionCredentialType){this.logger.Info("Connection credential post creation. Id: "+request?.Id.ToString("N"));// Handle Cached Credentials
// The search reads credentials/{id}/managedSystems and selects only objectName, since only each
// system's id is used. Systems are refreshed one at a time, each awaited before the next.
// PreDeleteAsync runs the same lookup before a credential is deleted, because the link can no
// longer be queried afterwards. It stores the result in the request's policy data under this
// policy's Id so PostDeleteAsync can drop each system.
IEnumerable<GraphObject> managedSystems=await GetCredSystemsAsync(this.requestService,request?.Id.ToString("N"));foreach(string id in managedSystems.Select(x=>x.GetId())){await this.managementSystems.OnUpdateManagementSystem(new ManagedSystemUpdateArgs(id));}}}/// <summary>
/// Called when an entity is modified internal or external so cached ADUC, Intune must be flushed.
/// </summary>
/// <param name="request">Request object containing data about the requested action.</param>
public override async Task PostModifyAsync(ModifyRequest request){List<string> managementSystemsToUpdate=new List<string>();// Update/Create mananagement systems
// A property update on a tenant or partition refreshes that entity. Unlinking or relinking
// refreshes the left entity only through "credentials" for a tenant or "credential" for a
// partition, compared case-insensitively; any other navigator is ignored. A plain LinkRequest
// changes nothing here. A credential update, including derived credential types, refreshes the
// credential's own id, not the systems that use it. A consent update refreshes the entity one path
// level up, taken from that path's last key. At most one id is collected per request, and a null
// id is skipped rather than passed on.
if(request.EntityType==this.managedTenantType||request.EntityType==this.managedPartitionType){if(request is UpdateEntityRequest updateM){managementSystemsToUpdate.Add(updateM.EntityId);}else if(request is DeleteLinkRequest dlreq){if((dlreq.LeftEntityType==this.managedTenantType&&dlreq.PropertyName.Equals("credentials",StringComparison.OrdinalIgnoreCase))||(dlreq.LeftEntityType==this.managedPartitionType&&dlreq.PropertyName.Equals("credential",StringComparison.OrdinalIgnoreCase))){managementSystemsToUpdate.Add(dlreq.LeftId);}}else if(request is ModifyLinkRequest mlreq){if((mlreq.LeftEntityType==this.managedTenantType&&mlreq.PropertyName.Equals("credentials",StringComparison.OrdinalIgnoreCase))||(mlreq.LeftEntityType==this.managedPartitionType&&mlreq.PropertyName.Equals("credential",StringComparison.OrdinalIgnoreCase))){managementSystemsToUpdate.Add(mlreq.LeftId);}}else if(request is LinkRequest){}}else if(request.EntityType.IsEqualOrDerivedFrom(this.connectionCredentialType)&&request is UpdateEntityRequest update){string id=update.EntityId;managementSystemsToUpdate.Add(id);}else if(request.EntityType==this.consentType&&request is UpdateEntityRequest){string id=request.Path.GetParentPath().LastKey;managementSystemsToUpdate.Add(id);}foreach(string? id in managementSystemsToUpdate){if(id!=null){await this.managementSystems.OnUpdateManagementSystem(new ManagedSystemUpdateArgs(id));}}}/// <summary>
/// Called before entity is deleted, if data is needed to perform a post deletion cache update.
/// </summary>
/// <param name="request">Request object containing data about the requested action.</param>
public override async Task PreDeleteAsync(DeleteRequest request){if(request.EntityType.IsEqualOrDerivedFrom(this.connectionCredentialType)){this.logger.Info("Connection credential pre deletion cleanup. Id: "+request.EntityId);GraphObject policyData=new GraphObject();policyData.Set("managedSystems",await GetCredSystemsAsync(this.requestService,request?.EntityId));request.SetPolicyData(this.Id,policyData);}}/// <summary>
/// Called after an entity has been deleted, only on this controller. Not used in relation to connections
/// which are linked to different device providing controllers.
/// </summary>
/// <param name="request">Request object containing data about the requested action.</param>
public override async Task PostDeleteAsync(DeleteRequest request){if(request.EntityType==this.managedTenantType){this.logger.Info("Tenant post deletion cleanup. Tenant Id: "+request.EntityId);await this.managementSystems.OnDeleteManagementSystem(new ManagedSystemUpdateArgs(request.EntityId));}else if(request.EntityType==this.managedPartitionType){this.logger.Info("AD domain post deletion cleanup. Id: "+request.EntityId);await this.managementSystems.OnDeleteManagementSystem(new ManagedSystemUpdateArgs(request.EntityId));}else if(request.EntityType.IsEqualOrDerivedFrom(this.connectionCredentialType)){this.logger.Info("Connection credential post deletion cleanup. Id: "+request.EntityId);await this.managementSystems.OnDeleteManagementSystem(new ManagedSystemUpdateArgs(request.EntityId));if(request.GetPolicyData(this.Id) is GraphObject policyData&&policyData.GetAsGraphCollection("managedSystems") is IEnumerable<GraphObject> managedSystems){foreach(string id in managedSystems.Select(x=>x.GetId())){await this.managementSystems.OnDeleteManagementSystem(new ManagedSystemUpdateArgs(id));}}}}
#endregion
#region Utility Functions
/// <summary>
/// Get management systems for specific credential.
/// </summary>
/// <param name="requestService">RequestService object to fetch data with.</param>
/// <param name="id">Id of credential to fetch.</param>
/// <returns>Credential collection.</returns>
private static async Task<IEnumerable<GraphObject>> GetCredSystemsAsync(IRequestService requestService,string id){return await requestService.SearchAllAsync(new string[]{GraphPath.Credentials,id,"managedSystems"},attributes:new string[]{"objectName"});}
#endregion
}}

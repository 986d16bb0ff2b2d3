/*
 * Models a managed Azure tenant as a managedSystem with its cloud type, a list of connection
 * credentials and an Azure sync configuration.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.AzureSync;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Collections;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.Azure;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  public class managedTenant : managedSystem
  {
    [Required]
    [DefaultSet]
    [HideColumn]
    public azureCloudType azureCloud
    {
      get => GetMember<azureCloudType>();
      set => SetMember(value);
    }

    /// <summary>
    /// Unlike managedPartition, which keeps one passwordCredential, a tenant holds an array of base
    /// connectionCredential values.
    /// </summary>
    public connectionCredential[] credentials
    {
      get => GetMember<connectionCredential[]>();
      set => SetMember(value);
    }
    
    public azureSyncConfiguration syncServer 
    { 
      get => GetMember<azureSyncConfiguration>();
      set => SetMember(value); 
    }
  }
}

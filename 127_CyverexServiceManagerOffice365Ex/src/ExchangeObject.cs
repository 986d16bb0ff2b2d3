/*
 * Base for DirectoryPresentationObject and AcePresentationObject. It extends GraphObject with
 * object-state, computer-name and runspace members, each read and written through the inherited
 * GetMember and SetMember.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

using System.Text.Json.Serialization;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts;

public class ExchangeObject : GraphObject
{
    public string objectState {get{return GetMember<string>();}set{SetMember(value);}}
    public string pSComputerName {get{return GetMember<string>();}set{SetMember(value);}}
    public bool pSShowComputerName {get{return GetMember<bool>();}set{SetMember(value);}}
    public Guid runspaceId {get{return GetMember<Guid>();}set{SetMember(value);}}
}

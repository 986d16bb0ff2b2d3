
/*
 * Adds an identity string and a validity flag to ExchangeObject, both stored through
 * GetMember/SetMember.
 */
namespace Cyverex.ServiceManager.Office365.Exchange.Contracts;

public class DirectoryPresentationObject : ExchangeObject
{
    public string identity {get{return GetMember<string>();}set{SetMember(value);}}
    public bool isValid {get{return GetMember<bool>();}set{SetMember(value);}}
}

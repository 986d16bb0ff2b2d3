/*
 * Models a conditional access application link, adding to its base a principalId string kept in
 * the inherited member store under that key.
 */
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ConditionalAccess
{
    public class conditionalAccessApplication : conditionalAccessEntityLink
    {

        public String principalId
        {
            get { return GetMember<String>("principalId"); }
            set
            {
                SetMember(value, "principalId");
            }
        }

    }
}

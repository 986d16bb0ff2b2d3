/*
 * Converts a plain password in an update of a user-derived AD type into the attributes Active
 * Directory stores it in. PreModifyAsync replaces the password property with unicodePwd and
 * pwdLastSet. IsHandledType decides which entity types qualify, using a set built on first use.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Policies
{
    using System.Text;
    using System.Threading.Tasks;
    using Cyverex.ServiceManager.Policy.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Requests;
    using Microsoft.OData.Edm;
    using Cyverex.ServiceManager.Schema.Contracts;
    using System.Linq;
    using System.Collections.Generic;
    using Cyverex.ServiceManager.Schema.Contracts.Constants;

    sealed class PasswordPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        private readonly ISchema schema;
        private HashSet<IEdmEntityType> pwdTypes;

        public PasswordPolicy(log4net.ILog logger, ISchema schema) : 
            base (logger, PolicyType.Enricher, BuiltinPolicyId.PasswordReset)
        {
            this.schema = schema;
        }

        public override Task PreModifyAsync(ModifyRequest request)
        {
            if (request is UpdateEntityRequest entityRequest
                && entityRequest.Item.IsValueSet("password"))
            {
                if (IsHandledType(request.EntityType))
                {
                    // Do password overwrite if requested and applicable
                    var password = entityRequest.Item.Get("password", (string)null);
                    // Active Directory takes unicodePwd as the password wrapped in double quotes
                    // and encoded as UTF-16LE, which is what Encoding.Unicode produces.
                    entityRequest.Item.Set("unicodePwd", Encoding.Unicode.GetBytes("\"" + password + "\""));
                    // In Active Directory, writing -1 to pwdLastSet stamps it with the current
                    // time.
                    entityRequest.Item.Set("pwdLastSet", -1);
                    // Removing password keeps the plain value out of the update that is sent
                    // onward.
                    entityRequest.Item.Remove("password");
                }
            }

            return Task.CompletedTask;
        }

        private bool IsHandledType(IEdmEntityType entityType)
        {
            // The set holds microsoft.ad.user and its subtypes. It stays null if that type is
            // absent from the schema, so the build is retried on the next call.
            if (pwdTypes == null)
            {
                var userType = schema.GetEntityType("microsoft.ad.user");
                if (userType != null)
                {
                    var userTypes = schema.GetTypeHierarchy(userType, true).OfType<IEdmEntityType>()
                    .ToHashSet();
                    userTypes.Add(userType);

                    this.pwdTypes = userTypes;
                }
            }

            return (pwdTypes != null && pwdTypes.Contains(entityType));
        }
    }
}

/*
 * Fills in generated passwords where restoring an account would otherwise leave it without a
 * usable one. On update of a directory object, if the account is being enabled, the schema gives
 * its type a password property and the live pwdLastSet is 0, a generated default password goes
 * into the platform patch. If the account is not being enabled and the update sets pwdLastSet to a
 * nonzero value, that value is rewritten to -1. On creating a user, any restored passwordProfile
 * is replaced by a new profile holding a generated password. Both hooks do their work
 * synchronously and return completed tasks.
 */
using log4net;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
    public class PasswordHandler : IRestoreHandler
    {
        private readonly IPasswordGenerator generator;
        private readonly ISchema schema;
        private readonly ILog logger;

        public PasswordHandler( IPasswordGenerator generator, ISchema schema, ILog logger )
        {
            this.generator = generator;
            this.schema = schema;
            this.logger = logger;
        }

        public Task OnPreUpdateAsync( UpdateTarget target, EntityUpdate entityUpdate, RestoreContext context )
        {
            if( target.LiveObject.IsDirectoryObject() )
            {
                // The default of false means only an explicit true for account enabled in the
                // changed properties takes this branch; a missing value falls through to the
                // pwdLastSet branch.
                if( entityUpdate.ChangedProps.Get( Schema.Contracts.Constants.PropName.AccountEnabled, false ) )
                {
                    // The object type must be known and the schema must define a password property
                    // for it, otherwise no password is generated.
                    if( target.ObjectType is not null &&
                        schema.GetStructuredProperty( target.ObjectType, Schema.Contracts.Constants.PropName.Password ) is not null )
                    {
                        var pwdLastSet = target.LiveObject.Get( Schema.Contracts.Constants.PropName.PwdLastSet );
                        // Generation happens only when the live value is a long equal to 0; a
                        // missing value or one of another type skips it.
                        if( pwdLastSet is long pwdLastSetLast &&
                            pwdLastSetLast == 0 )
                        {
                            // The password goes into the platform patch with false as the last
                            // argument, alongside the enabling change.
                            entityUpdate.PlatformPatch.Set( Schema.Contracts.Constants.PropName.Password,
                                                            generator.GenerateDefault(), false );
                            logger.Info( $"Password generated for the entity {target.LiveObject} PwdLastSet: {pwdLastSet}" );
                        }
                    }
                }
                else if( entityUpdate.ChangedProps.IsValueSet( Schema.Contracts.Constants.PropName.PwdLastSet ) &&
                         entityUpdate.ChangedProps.Get<long>( Schema.Contracts.Constants.PropName.PwdLastSet ) != 0 )
                {
                    // if user does not have to change password for next login, then set pwdLastSet = -1 will make user blocked
                    // so it equates to the user having to change password on next login and makes them cannot login
                    // this returns the pwdLastSet to its original value
                    entityUpdate.ChangedProps.Set( Schema.Contracts.Constants.PropName.PwdLastSet, -1L, false );
                }
            }

            return Task.CompletedTask;
        }

        public Task OnPreCreateAsync( CreationTarget target, EntityUpdate entityUpdate, RestoreContext context )
        {
            // The check compares the target's type with the schema's user entity type; creation of
            // any other type passes through unchanged.
            if( target.ObjectType == schema.GetEntityType( "microsoft.graph.user" ) )
            {
                // The backed-up passwordProfile is removed first so only the newly generated one
                // is sent with the create.
                entityUpdate.RemoveValue( "passwordProfile" );

                var passwordProfile = new PasswordProfile
                {
                    password = generator.GenerateDefault()
                };

                entityUpdate.PlatformPatch.Set( "passwordProfile", passwordProfile, false );
                // Only the path is logged, never the generated password.
                logger.Info( "Password generated for the entity beaing created. Path: " + target.Path );
            }
            return Task.CompletedTask;
        }
    }
}

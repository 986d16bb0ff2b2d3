/*
 * Gives typed access to a TokenValidationParameters object that is reached only through
 * reflection, with the type found in a caller-supplied assembly by WrapperTypes.Find. The
 * constructor resolves one PropertyInfo per exposed property and fails fast if any is absent. It
 * then wraps the given object, or creates a new one when null is passed. Every accessor forwards
 * to PropertyInfo.GetValue or SetValue on that single wrapped object. GetInstance hands the
 * configured object back to code that needs the real type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Cyverex.Api.OAuth.Wrappers
{
    public sealed class TokenValidationParametersWrapper
    {
        /// <summary>
        /// The wrapped target object; all thirteen accessors read and write this one instance, so
        /// changes made through the wrapper show up on the object GetInstance returns.
        /// </summary>
        private readonly object instance;
        /// <summary>
        /// Property handles on the target type, one per wrapper property, resolved once in the
        /// constructor so accessors never look them up again.
        /// </summary>
        private readonly PropertyInfo requireExpirationTimePropertyInfo;
        private readonly PropertyInfo requireSignedTokensPropertyInfo;
        private readonly PropertyInfo saveSigninTokenPropertyInfo;
        private readonly PropertyInfo validateActorPropertyInfo;
        private readonly PropertyInfo validateAudiencePropertyInfo;
        private readonly PropertyInfo validateIssuerPropertyInfo;
        private readonly PropertyInfo validateIssuerSigningKeyPropertyInfo;
        private readonly PropertyInfo validateLifetimePropertyInfo;
        private readonly PropertyInfo validAudiencePropertyInfo;
        private readonly PropertyInfo validIssuerPropertyInfo;
        private readonly PropertyInfo validIssuersPropertyInfo;
        private readonly PropertyInfo issuerSigningKeyPropertyInfo;
        private readonly PropertyInfo issuerSigningKeysPropertyInfo;

        public TokenValidationParametersWrapper(Assembly assembly, object instance)
        {
            var type = WrapperTypes.Find(assembly, "TokenValidationParameters");
            // Each lookup searches for the nameof of the matching wrapper property, so renaming a
            // wrapper property changes the name sought on the target type. A property that is not
            // found throws TypeLoadException carrying that name.
            requireExpirationTimePropertyInfo = type.GetProperty(nameof(RequireExpirationTime));
            if (null == requireExpirationTimePropertyInfo)
            {
                throw new TypeLoadException(nameof(RequireExpirationTime));
            }
            requireSignedTokensPropertyInfo = type.GetProperty(nameof(RequireSignedTokens));
            if (null == requireSignedTokensPropertyInfo)
            {
                throw new TypeLoadException(nameof(RequireSignedTokens));
            }
            saveSigninTokenPropertyInfo = type.GetProperty(nameof(SaveSigninToken));
            if (null == saveSigninTokenPropertyInfo)
            {
                throw new TypeLoadException(nameof(SaveSigninToken));
            }
            validateActorPropertyInfo = type.GetProperty(nameof(ValidateActor));
            if (null == validateActorPropertyInfo)
            {
                throw new TypeLoadException(nameof(ValidateActor));
            }
            validateAudiencePropertyInfo = type.GetProperty(nameof(ValidateAudience));
            if (null == validateAudiencePropertyInfo)
            {
                throw new TypeLoadException(nameof(ValidateAudience));
            }
            validateIssuerPropertyInfo = type.GetProperty(nameof(ValidateIssuer));
            if (null == validateIssuerPropertyInfo)
            {
                throw new TypeLoadException(nameof(ValidateIssuer));
            }
            validateIssuerSigningKeyPropertyInfo = type.GetProperty(nameof(ValidateIssuerSigningKey));
            if (null == validateIssuerSigningKeyPropertyInfo)
            {
                throw new TypeLoadException(nameof(ValidateIssuerSigningKey));
            }
            validateLifetimePropertyInfo = type.GetProperty(nameof(ValidateLifetime));
            if (null == validateLifetimePropertyInfo)
            {
                throw new TypeLoadException(nameof(ValidateLifetime));
            }
            validAudiencePropertyInfo = type.GetProperty(nameof(ValidAudience));
            if (null == validAudiencePropertyInfo)
            {
                throw new TypeLoadException(nameof(ValidAudience));
            }
            validIssuerPropertyInfo = type.GetProperty(nameof(ValidIssuer));
            if (null == validIssuerPropertyInfo)
            {
                throw new TypeLoadException(nameof(ValidIssuer));
            }
            validIssuersPropertyInfo = type.GetProperty(nameof(ValidIssuers));
            if (null == validIssuersPropertyInfo)
            {
                throw new TypeLoadException(nameof(ValidIssuers));
            }
            issuerSigningKeyPropertyInfo = type.GetProperty(nameof(IssuerSigningKey));
            if (null == issuerSigningKeyPropertyInfo)
            {
                throw new TypeLoadException(nameof(IssuerSigningKey));
            }
            issuerSigningKeysPropertyInfo = type.GetProperty(nameof(IssuerSigningKeys));
            if (null == issuerSigningKeysPropertyInfo)
            {
                throw new TypeLoadException(nameof(IssuerSigningKeys));
            }
            // Runs only after all thirteen lookups succeed, so no target is created for an
            // incompatible type. With a null instance, Activator uses the type's public
            // parameterless constructor.
            this.instance = instance ?? Activator.CreateInstance(type);
        }

        /// <summary>
        /// Getters unbox the reflected value with a (bool) cast, so the target property must be of
        /// type bool. Setters go through SetValue, which throws if the value cannot be assigned to
        /// the target property's type.
        /// </summary>
        public bool RequireExpirationTime
        {
            set => requireExpirationTimePropertyInfo.SetValue(instance, value);
            get => (bool)requireExpirationTimePropertyInfo.GetValue(instance);
        }

        public bool RequireSignedTokens
        {
            set => requireSignedTokensPropertyInfo.SetValue(instance, value);
            get => (bool)requireSignedTokensPropertyInfo.GetValue(instance);
        }

        public bool SaveSigninToken
        {
            set => saveSigninTokenPropertyInfo.SetValue(instance, value);
            get => (bool)saveSigninTokenPropertyInfo.GetValue(instance);
        }

        public bool ValidateActor
        {
            set => validateActorPropertyInfo.SetValue(instance, value);
            get => (bool)validateActorPropertyInfo.GetValue(instance);
        }

        public bool ValidateAudience
        {
            set => validateAudiencePropertyInfo.SetValue(instance, value);
            get => (bool)validateAudiencePropertyInfo.GetValue(instance);
        }

        public bool ValidateIssuer
        {
            set => validateIssuerPropertyInfo.SetValue(instance, value);
            get => (bool)validateIssuerPropertyInfo.GetValue(instance);
        }

        public bool ValidateIssuerSigningKey
        {
            set => validateIssuerSigningKeyPropertyInfo.SetValue(instance, value);
            get => (bool)validateIssuerSigningKeyPropertyInfo.GetValue(instance);
        }

        public bool ValidateLifetime
        {
            set => validateLifetimePropertyInfo.SetValue(instance, value);
            get => (bool)validateLifetimePropertyInfo.GetValue(instance);
        }

        /// <summary>
        /// The (string) cast passes a null target value through as null.
        /// </summary>
        public string ValidAudience
        {
            set => validAudiencePropertyInfo.SetValue(instance, value);
            get => (string)validAudiencePropertyInfo.GetValue(instance);
        }

        public string ValidIssuer
        {
            set => validIssuerPropertyInfo.SetValue(instance, value);
            get => (string)validIssuerPropertyInfo.GetValue(instance);
        }

        /// <summary>
        /// The sequence is handed over as is, not copied; SetValue accepts it only if it is
        /// assignable to the target property's declared type. The getter returns whatever
        /// collection the target holds.
        /// </summary>
        public IEnumerable<string> ValidIssuers
        {
            set => validIssuersPropertyInfo.SetValue(instance, value);
            get => (IEnumerable<string>)validIssuersPropertyInfo.GetValue(instance);
        }

        /// <summary>
        /// Typed as object because the key types live in the reflected assembly; callers must pass
        /// an instance of a key type from that assembly, or SetValue throws.
        /// </summary>
        public object IssuerSigningKey
        {
            set => issuerSigningKeyPropertyInfo.SetValue(instance, value);
            get => issuerSigningKeyPropertyInfo.GetValue(instance);
        }

        /// <summary>
        /// Same as IssuerSigningKey: the value must be assignable to the target property's
        /// collection type, and the getter returns the target's own object unchanged.
        /// </summary>
        public object IssuerSigningKeys
        {
            set => issuerSigningKeysPropertyInfo.SetValue(instance, value);
            get => issuerSigningKeysPropertyInfo.GetValue(instance);
        }

        /// <summary>
        /// Returns the wrapped target itself rather than a copy, for code that expects the real
        /// TokenValidationParameters type instead of this wrapper.
        /// </summary>
        public object GetInstance()
        {
            return instance;
        }
    }
}

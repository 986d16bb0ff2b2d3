/*
 * Makes Newtonsoft.Json emit camel-case names and encrypt every property marked with
 * EncryptedAttribute. CreateProperties swaps in an EncryptedValueProvider for such properties.
 * That provider protects values on write and unprotects them on read through the shared
 * IDataEncryption.
 */
using System.Reflection;
using Newtonsoft.Json;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Newtonsoft.Json.Serialization;
using log4net;
using Cyverex.ServiceManager.Common.Contracts.Encryption;

namespace Cyverex.ServiceManager.Common.Encryption
{
	public class EncryptedPropertyContractResolver : CamelCasePropertyNamesContractResolver, IEncryptedPropertyContractResolver
	{
		private readonly ILog logger;
		private readonly IDataEncryption encryptor;

		public EncryptedPropertyContractResolver(ILog logger, IDataEncryption encryptor)
		{
			this.logger = logger;
			this.encryptor = encryptor;
		}

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            var props = base.CreateProperties(type, memberSerialization);

            foreach (var p in props)
            {
                // Looks the member up as a property by its CLR name. Fields, and members not found
                // this way, keep their default value provider.
                var pi = type.GetProperty(p.UnderlyingName);
                if (pi != null && pi.IsDefined(typeof(EncryptedAttribute), true))
                {
                    p.ValueProvider = new EncryptedValueProvider(logger, encryptor, pi);
                }
            }

            return props;
        }
    }

    internal class EncryptedValueProvider : IValueProvider
	{
        private readonly ILog logger;
        private readonly IDataEncryption encryptor;
        private readonly PropertyInfo targetProperty;

        public EncryptedValueProvider(ILog logger, IDataEncryption encryptor, PropertyInfo targetProperty)
        {
            this.logger = logger;
            this.encryptor = encryptor;
            this.targetProperty = targetProperty;
        }

        public object? GetValue(object target)
        {
            try
            {
                // Only strings are encrypted. A null, empty or non-string value falls through and
                // is written as null.
                if (targetProperty.GetValue(target) is string value)
                {
					if(!string.IsNullOrEmpty(value)) return encryptor.Protect(value);
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and does not stop serialization, so that property is written
                // as null.
                logger.Warn($"Failed to encrypt property {targetProperty.Name}: " + ex.Message);
            }

            return null;
        }

        public void SetValue(object target, object? value)
		{
			try
			{
				// A null JSON value leaves the property as it is.
				if (value != null)
				{
					var unprotected = encryptor.Unprotect(value as string);
					targetProperty.SetValue(target, unprotected);
				}
			}
			catch(Exception ex)
			{
				logger.Warn($"Failed to decrypt property {targetProperty.Name}: " + ex.Message);
				// If decryption fails, the raw value is stored instead. This lets data written
				// before encryption, for example plain "secret", still load as "secret".
				targetProperty.SetValue(target, value);
			}
		}
	}
}

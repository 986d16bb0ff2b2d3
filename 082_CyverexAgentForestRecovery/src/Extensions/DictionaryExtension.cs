using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Cyverex.Agent.ForestRecovery.Extensions
{
    public static class DictionaryExtension
    {
        /// <summary>
        /// A new T whose public fields and writable properties take the values of the entries of the
        /// same name (ignoring case); JSON values are converted to the member's type. Entries with
        /// no such member, and null values, are left out.
        /// </summary>
        public static T Copy<T>(this IDictionary<string, object?> values) where T : new()
        {
            var result = new T();
            foreach (var (name, value) in values)
            {
                if (value == null)
                {
                    continue;
                }
                var member = typeof(T).GetMember(name, MemberTypes.Field | MemberTypes.Property,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase).FirstOrDefault();
                switch (member)
                {
                    case FieldInfo field:
                        field.SetValue(result, Convert(value, field.FieldType));
                        break;
                    case PropertyInfo property when property.CanWrite:
                        property.SetValue(result, Convert(value, property.PropertyType));
                        break;
                }
            }
            return result;
        }

        private static object? Convert(object value, Type type)
        {
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            var token = value as JToken ?? JToken.FromObject(value);
            return token.ToObject(type);
        }
    }
}

/*
 * Wraps one assembly, given at construction, and reaches its types by full name through
 * reflection: it creates instances, reads enum members and calls static methods. Static helpers
 * read fields and properties and call instance methods on any object. GetSettingsContext resolves
 * two enum values with GetEnumValue and passes them to New to build a settings context from the
 * Group Policy reporting types. GetResourceString goes through InvokeStatic. Get<T> reads a named
 * value from a dictionary or a property and converts it to T, with special handling for enums and
 * nullable types.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

using Cyverex.ServiceManager.Common.Contracts;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils
{
    public class ReflectionUtils
    {
        /// <summary>
        /// Every instance method resolves type names against this assembly, which is set once in
        /// the constructor.
        /// </summary>
        private readonly Assembly _asm;

        public ReflectionUtils(Assembly assembly)
        {
            _asm = assembly;
        }

        public object? New(string typename)
        {
            return _asm.CreateInstance(typename);
        }

        /// <summary>
        /// Unlike the one-argument overload, this passes args to a matching public constructor
        /// through Activator.
        /// </summary>
        public object? New(string typename, params object?[]? args)
        {
            return Activator.CreateInstance(_asm.GetType(typename), args);
        }

        /// <summary>
        /// Binds only to non-public instance constructors, so internal constructors of the wrapped
        /// assembly can be called.
        /// </summary>
        public object? NewInternal(string typename, params object?[]? args)
        {
            return Activator.CreateInstance(
                            _asm.GetType(typename),
                            BindingFlags.Instance | BindingFlags.NonPublic, null, args, null);
        }

        public Type GetTypeByName(string typename)
        {
            return _asm.GetType(typename)!;
        }

        /// <summary>
        /// isPublic selects either public or non-public instance members, never both at once.
        /// </summary>
        public static object GetField(object instance, string name, bool isPublic = true)
        {
            if (instance == null)
            {
                return null;
            }

            var bindFlags = BindingFlags.Instance | (isPublic ? BindingFlags.Public : BindingFlags.NonPublic);
            return instance.GetType().GetField(name, bindFlags)!.GetValue(instance)!;
        }

        public static object? GetProp(object instance, string name, bool isPublic = true)
        {
            if (instance == null)
            {
                return null;
            }
            var bindFlags = BindingFlags.Instance | (isPublic ? BindingFlags.Public : BindingFlags.NonPublic);
            return instance.GetType().GetProperty(name, bindFlags)!.GetValue(instance)!;
        }

        /// <summary>
        /// Enum members are public static fields, so the object passed to GetValue is ignored.
        /// </summary>
        public object? GetEnum(Type enumType, string name)
        {
            var field = enumType.GetField(name);
            var result = field!.GetValue(enumType);
            return Convert.ChangeType(result, enumType);
        }

        public object? GetEnumValue(string enumTypeName, string enumName)
        {
            // When direct lookup returns null, every type in the assembly is scanned for an exact
            // FullName match.
            var enumType = _asm.GetType(enumTypeName) ??
                           _asm.GetTypes().FirstOrDefault(a => a.FullName == enumTypeName);
            return GetEnum(enumType, enumName);
        }

        /// <summary>
        /// Only public methods are found here; InvokeInternal looks up non-public instance methods.
        /// </summary>
        public static object Invoke(object obj, string methodName, params object[] args)
        {
            return obj.GetType().GetMethod(methodName).Invoke(obj, args);
        }

        public static object? InvokeInternal(object obj, string methodName, params object[] args)
        {
            return obj.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(obj, args);
        }

        public object? InvokeStatic(string typeName, string methodName, params object?[]? args)
        {
            var type = _asm.GetType(typeName);
            // A null argument counts as object, so an exact signature may not match. For example,
            // args (null) gives types [object], and the fallback below then takes the first static
            // method whose name passes Is and whose parameter count equals args.Length.
            var types = args!.Length > 0 ? args.Select(a => a?.GetType() ?? typeof(object)).ToArray() : Type.EmptyTypes;
            // With no arguments, an empty types array makes GetMethod match the parameterless
            // overload.
            var method = type.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                                            null,
                                            types, null) ??
               type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                            .Where(m => m.Name.Is(methodName) && m.GetParameters().Length == args.Length)
                            .FirstOrDefault();
            return method!.Invoke(null, args!);
        }

        /// <summary>
        /// Returns defaultValue when input is null or the value is missing or null. Dictionary keys
        /// must match exactly, while property names match case-insensitively.
        /// </summary>
        public static T Get<T>(object input, string name, T defaultValue = default)
        {
            if (input is null) return defaultValue;

            var val = input switch
            {
                IDictionary<string, object?> dict => dict.TryGetValue(name, out var dictVal) ? dictVal : null,
                _ => input.GetType().GetProperty(name,
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(input)
            };

            if (val is not null)
            {
                // Conversions are tried in order: an exact T, then string, then enum, then
                // Convert.ChangeType.
                if (val is T tVal)
                    return tVal;

                if (typeof(T) == typeof(string))
                {
                    return (T)(object)val.ToString()!;
                }

                Type? nType = null;
                if (typeof(T).IsEnum ||
                    NullableTFilter<T>(typeof(T), out nType) &&
                    nType.IsEnum)
                {
                    var enumType = nType ?? typeof(T);

                    // A primitive maps by number; for example, 2 becomes the enum member whose
                    // value is 2.
                    if (val.GetType().IsPrimitive)
                    {
                        return (T)Enum.ToObject(enumType, val);
                    }

                    if (val is string strVal)
                    {
                        // The name is matched case-insensitively, then retried without
                        // underscores; for example, "Read_Only" is retried as "ReadOnly".
                        if (Enum.TryParse(enumType, strVal, true, out var tempVal) ||
                            Enum.TryParse(enumType, strVal.Replace("_", ""), true, out tempVal))
                        {
                            return (T)tempVal;
                        }

                        throw new InvalidCastException($"Invalid cast from {val} to {typeof(T)}");
                    }

                    if (val is Enum)
                    {
                        // A value from another enum type is matched by member name, otherwise by
                        // its integer value.
                        return (T)(Enum.TryParse(enumType, val.ToString(), true, out var tempEnum)
                            ? tempEnum!
                            : (int)val);
                    }
                }

                // For Nullable<U>, the value is converted to U, because Convert.ChangeType cannot
                // target a Nullable type.
                if (NullableTFilter<T>(typeof(T), out var valType))
                {
                    return (T)Convert.ChangeType(val, valType);
                }
                else
                {
                    return (T)Convert.ChangeType(val, typeof(T));
                }
            }

            return defaultValue;
        }

        [return: MaybeNull]
        public string GetResourceString(string key)
        {
            // The single string argument makes InvokeStatic look for a GetString(string) overload.
            return InvokeStatic("Microsoft.GroupPolicy.Reporting.Resources.ResourcesUtil"
                                , "GetString", key)?.ToString();
        }

        /// <summary>
        /// gpoScope must be a member name of GPOScope. The data source is always Gpo, and true is
        /// passed as the third constructor argument.
        /// </summary>
        public object? GetSettingsContext(string gpoScope)
        {
            var cDataSource = this.GetEnumValue("Microsoft.GroupPolicy.Reporting.Html.SettingsDataSource", "Gpo");
            var cScope = this.GetEnumValue("Microsoft.GroupPolicy.Reporting.GPOScope", gpoScope);

            return this.New("Microsoft.GroupPolicy.Reporting.Html.SettingsContext", cDataSource, cScope, true);
        }

        /// <summary>
        /// t receives U when type is Nullable&lt;U&gt;, otherwise null.
        /// </summary>
        internal static bool NullableTFilter<T>(Type type, out Type t)
        {
            t = Nullable.GetUnderlyingType(type);
            return t != null;
        }
    }
}

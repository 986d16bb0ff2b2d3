/*
 * This abstract base gives GPO setting converters shared helpers. They read preference actions,
 * contexts, switches and flag sets from dynamic property bags, turn report objects, XML nodes and
 * collections into nested ExpandoObject dictionaries, and flatten those back to text. They also
 * build registry settings and summarize certificate blobs. Property bags are read as
 * IDictionary<string, object?>, which ExpandoObject implements, so dictionaries like those
 * ConvertToExpando builds can be passed straight to the Pref helpers. Flag sets are built by
 * chaining TryGetAndAssign, with each call taking the previous result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters;

/// <summary>
/// Base implementation of <see cref="IGpoSettingConverter"/>
/// </summary>
public abstract class GpoSettingConverterBase : IGpoSettingConverter
{
    /// <summary>
    /// Implementations turn one input object into a policy setting, or return null when it yields
    /// none.
    /// </summary>
    public abstract gpoPolicySetting? ConvertPolicySetting(
        object input,
        IGpoSettingContext context);

    /// <summary>
    /// Converts an <see cref="IEnumerable{T}"/> of <see cref="ExpandoObject"/> to key-value string
    /// </summary>
    public static string ToKeyValueString(IEnumerable<ExpandoObject> enumeration)
    {
        // Records are joined by ";\r\n", and each record's non-null entries become "Key: value"
        // joined by ", ". For example, {a:1, b:null} and {c:"x"} give "a: 1;\r\nc: x".
        return string.Join(";\r\n", enumeration.Select(exp =>
        {
            return string.Join(", ", exp.Where(kv => kv.Value != null).Select(kv =>
            {
                return $"{kv.Key}: {ConvertToString(kv.Value)}";
            }));
        }));
    }

    /// <summary>
    /// Converts time span as per W3C XML 1.0 spec
    /// </summary>
    public static TimeSpan? ConvertXmlTimeSpan(string value)
    {
        try
        {
            // Null input and a malformed duration both give null rather than throwing. For
            // example, "PT1H30M" yields 01:30:00 and "abc" yields null.
            return value is null ? default(TimeSpan?) : XmlConvert.ToTimeSpan(value);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public static preferenceAction? ConvertPrefAction(dynamic? props)
    {
        // Only the four single-letter codes map to an action; any other value, or a missing
        // "action" entry, gives null.
        return (Get<string>(props, "action") as string) switch
        {
            "C" => preferenceAction.Create,
            "R" => preferenceAction.Replace,
            "U" => preferenceAction.Update,
            "D" => preferenceAction.Delete,
            _ => null,
        };
    }

    public static preferenceContext? ConvertPrefContext(
        dynamic? props)
    {
        if (props is IDictionary<string, object?> dict &&
            dict.TryGetValue("user", out var value))
        {
            // The value must be the string "1" or "0"; a boxed integer 1 does not equal "1", so it
            // falls through to null.
            return "1".Equals(value)
                ? preferenceContext.User
                : "0".Equals(value)
                    ? preferenceContext.System
                    : null;
        }
        return null;
    }

    public static preferenceFileAttribute? ConvertPrefFileAttributes(
        dynamic? props)
    {
        // The flags are built by OR-ing each named attribute onto the empty set, so the result is never
        // null, even when no attribute is set.
        var result = default(preferenceFileAttribute);
        result = TryGetAndAssign(
            props,
            "readOnly",
            preferenceFileAttribute.ReadOnly,
            result);

        result = TryGetAndAssign(
            props,
            "archive",
            preferenceFileAttribute.Archive,
            result);

        result = TryGetAndAssign(
            props,
            "hidden",
            preferenceFileAttribute.Hidden,
            result);

        return result;
    }

    public static preferenceShareFlags? ConvertPrefNetShareFlags(dynamic? props)
    {
        var result = default(preferenceShareFlags);
        result = TryGetAndAssign(
            props,
            "allRegular",
            preferenceShareFlags.AllRegular,
            result);

        result = TryGetAndAssign(
            props,
            "allHidden",
            preferenceShareFlags.AllHidden,
            result);

        result = TryGetAndAssign(
            props,
            "allAdminDrive",
            preferenceShareFlags.AllAdminDrive,
            result);

        return result;
    }

    /// <summary>
    /// Values are unboxed through object to int, so T's underlying type must be int; an enum backed
    /// by another type throws InvalidCastException here.
    /// </summary>
    public static T TryGetAndAssign<T>(
        dynamic? props,
        string name,
        T flag,
        T result)
        where T : Enum
    {
        var intResult = (int)(object)result;
        if (props is IDictionary<string, object?> dict)
        {
            // Only the string "1" sets the bit; any other value or a missing key clears it. If
            // props is not a dictionary, result is returned unchanged. For example, result
            // ReadOnly with props {hidden:"1"} and flag Hidden gives ReadOnly|Hidden.
            if (dict.TryGetValue(name, out var value) && "1".Equals(value))
                intResult |= (int)(object)flag;
            else
                intResult &= ~(int)(object)flag;
        }
        return (T)(object)intResult;
    }

    /// <summary>
    /// The three property flags are set or cleared first, then ApplyOnce may be added from the
    /// filters.
    /// </summary>
    public preferenceOption? ConvertPrefOptions(
        dynamic? props,
        dynamic filters)
    {
        //* Bypass Error
        var result = default(preferenceOption);
        result = TryGetAndAssign(
            props,
            "bypassErrors",
            preferenceOption.BypassErrors,
            result);

        result = TryGetAndAssign(
            props,
            "userContext",
            preferenceOption.UserContext,
            result);

        result = TryGetAndAssign(
            props,
            "removePolicy",
            preferenceOption.RemoveWhenNoLongerApplied,
            result);

        // Any filter whose TypeName equals "FilterRunOnce" adds ApplyOnce, independent of the
        // property flags above.
        if (filters is IEnumerable enumerable &&
            enumerable
                .OfType<IDictionary<string, object?>>()
                .Any(filter =>
                {
                    // Filters are matched on the "TypeName" entry, which is the key
                    // ConvertToExpando adds for converted objects.
                    return filter.TryGetValue("TypeName", out var name) &&
                        "FilterRunOnce".Equals(name);
                }))
        {
            result |= preferenceOption.ApplyOnce;
        }

        // Null is returned when no option applies, so an empty option set never reaches the output.
        return result != default(preferenceOption)
            ? result
            : null;
    }

    public static preferenceSwitchValue? ConvertPrefSwitch(
        dynamic props,
        string name)
        => ConvertPrefSwitch(Get<string>(props, name));

    /// <summary>
    /// A null value falls to the default arm and gives null.
    /// </summary>
    private static preferenceSwitchValue? ConvertPrefSwitch(
        string value) => value switch
        {
            "1" => preferenceSwitchValue.Enabled,
            "0" => preferenceSwitchValue.Disabled,
            _ => null,
        };

    public static preferenceSwitchYesNo? ConvertPrefYesNo(
        dynamic props,
        string name)
        => ConvertPrefYesNo(Get<string>(props, name));

    /// <summary>
    /// Matching ignores case, so "True" gives Yes, and a null value stays null through the
    /// conditional access.
    /// </summary>
    public static preferenceSwitchYesNo? ConvertPrefYesNo(
        string value) => value?.ToLower() switch
        {
            "1" or "true" => preferenceSwitchYesNo.Yes,
            "0" or "false" => preferenceSwitchYesNo.No,
            _ => null,
        };

    public static policyState? ConvertToSwitch(
        object input,
        string name)
    {
        // A missing or null member reads as null, so the result is null rather than Disabled.
        var value = Get<bool?>(input, name);
        return value is null
            ? null
            : value.Value
                ? policyState.Enabled
                : policyState.Disabled;
    }

    public static policyState? ConvertToSwitch(object value)
    {
        // Only a boxed bool is accepted; a string such as "true" gives null.
        if (value is not bool boolVal)
            return null;
        return ConvertToPolicyState(boolVal);
    }

    public static policyState ConvertToPolicyState(
        bool boolVal)
    {
        return boolVal
            ? policyState.Enabled
            : policyState.Disabled;
    }

    public long? GetRegUInt32Setting(
        object input,
        string name)
    {
        // The named member is a registry sub-object whose Present and Value members are read next.
        var reg = Get<object>(
            input,
            name,
            null);
        // The value is reported only when Present is true. It is read as uint and widened to long,
        // so 0xFFFFFFFF stays 4294967295.
        return Get<bool>(reg, "Present", false)
            ? Get<uint>(reg, "Value", default)
            : null;
    }

    /// <summary>
    /// Null gives an empty string. Strings are checked before IEnumerable so they are not split
    /// into characters, and principals show their name, falling back to the SID.
    /// </summary>
    public static string ConvertToString(object? value)
    {
        if (value == null)
            return "";
        if (value.GetType().IsPrimitive)
            return value.ToString()!;
        if (value is string s)
            return s;
        if (value is securityPrincipal sp)
            return sp.objectName ?? sp.sid;
        if (value is IEnumerable enumerable)
            return string.Join(", ", enumerable.OfType<object>().Select(ConvertToString));
        return value.ToString()!;
    }

    public static T? Get<T>(dynamic input, string name, T? defaultValue = default)
    {
        return ReflectionUtils.Get(input as object, name, defaultValue);
    }

    /// <summary>
    /// Only a public property with that name is read. If none exists, ConvertToExpando receives
    /// null and returns null.
    /// </summary>
    public static object? GetObject(object? input, string name, Func<string?, string?>? convertTypeName = null)
    {
        if (input == null)
            return null;
        return ConvertToExpando(input.GetType()
            .GetProperty(name)?
            .GetValue(input), convertTypeName);
    }

    public static object? ConvertToExpando(
        object? input,
        Func<string?, string?>? convertTypeName,
        string[]? exclude = null)
    {
        // Any type in the System namespace, such as Guid, TimeSpan or decimal, is kept as is
        // instead of being expanded.
        bool IsSystemType(Type x)
        {
            return
                x.IsPrimitive ||
                x == typeof(string) ||
                x == typeof(DateTime) ||
                x.Namespace == "System";
        }

        var type = input?.GetType();
        // System values, and arrays of them, pass through unchanged.
        if (input == null ||
            IsSystemType(input!.GetType()) ||
            (type!.IsArray && IsSystemType(type.GetElementType()!)))
            return input;
        var typeName = type!.Name;
        // Enums become their name string.
        if (type.IsEnum)
            return input.ToString();
        if (input is XmlText xmlText)
            return xmlText.Value;
        // Attributes are ignored. A single child converts that node alone, so <a>text</a> gives
        // {a: "text"}, while zero or several children become a list, so <a/> gives {a: []}.
        if (input is XmlElement xmlElement)
        {
            var exp = (IDictionary<string, object?>)new ExpandoObject();
            if (xmlElement.ChildNodes.Count == 1)
            {
                exp.Add(xmlElement.Name, ConvertToExpando(
                    xmlElement.ChildNodes[0], convertTypeName, exclude));
            }
            else
            {
                exp.Add(xmlElement.Name, ConvertToExpando(
                    xmlElement.ChildNodes, convertTypeName, exclude));
            }
            return exp;
        }
        // An attribute array becomes one dictionary from attribute name to value.
        if (type.IsArray &&
            type.GetElementType() == typeof(XmlAttribute))
        {
            var exp = (IDictionary<string, object?>)new ExpandoObject();
            foreach (var att in (input as XmlAttribute[])!)
                exp.Add(att.Name, att.Value);
            return exp;
        }
        // Any other collection becomes a list of converted items, in enumeration order.
        if (input is IEnumerable enumerable)
        {
            var list = new List<object?>();
            foreach (var item in enumerable)
                list.Add(ConvertToExpando(item, convertTypeName, exclude));
            return list;
        }
        var dictResult = (IDictionary<string, object?>)new ExpandoObject();
        // Excluded names are skipped, and the indexer overwrites instead of throwing, so a
        // property or field named TypeName replaces the added type name.
        void SetValue(string name, object? value)
        {
            if (exclude != null && exclude.Contains(name))
                return;
            dictResult[name] = value;
        }

        // The callback can rename the type name or suppress it by returning null or empty.
        var origName = convertTypeName == null
            ? typeName
            : convertTypeName(typeName);
        if (!string.IsNullOrEmpty(origName))
            dictResult.Add("TypeName", origName);

        // Public properties are copied first, then public fields, each converted recursively with
        // the same callback and exclusions.
        foreach (var prop in input.GetType().GetProperties())
            SetValue(
                prop.Name,
                ConvertToExpando(prop.GetValue(input),
                convertTypeName,
                exclude));

        foreach (var fld in input.GetType().GetFields())
            SetValue(
                fld.Name,
                ConvertToExpando(
                fld.GetValue(input),
                convertTypeName,
                exclude));

        return dictResult;
    }

    internal static string FormatName(
        string keyPath,
        string? valueName)
    {
        // Path.Combine joins with the platform's directory separator. On Windows, "HKLM\Software"
        // with "Val" gives "HKLM\Software\Val"; an empty or null value name leaves only the key
        // path.
        if (!string.IsNullOrEmpty(valueName))
            return Path.Combine(keyPath, valueName);
        return keyPath;
    }

    internal static string FormatKeyPath(
        GPOScope scope,
        params string[] parts)
    {
        // Only the Computer scope maps to HKLM; every other scope maps to HKCU. For example, parts
        // ["Software","X"] give "HKLM\Software\X".
        var hive = scope == GPOScope.Computer
            ? "HKLM"
            : "HKCU";
        return $"{hive}\\{string.Join("\\", parts)}";
    }
    internal static gpoRegistrySetting MakeRegistrySetting(
        string keyPath,
        string? valueName,
        object? value,
        regType regType,
        GPOScope scope,
        string? command = null)
    {
        // The key path is passed as a single part, so it only gets the hive prefix.
        var path = FormatKeyPath(scope, keyPath);
        // Only the field that matches regType is filled. In an unchecked context a uint such as
        // 0xFFFFFFFF becomes -1 in number. Any byte[] fills binary whatever the type, and a
        // command starting with "**del" switches the type to Delete.
        var gpo = new gpoRegistrySetting()
        {
            name = FormatName(path, valueName),
            keyPath = path,
            valueName = valueName,
            number = regType == regType.Number
                ? value is uint uintValue
                    ? (int)uintValue
                    : value is int intValue
                        ? intValue
                        : null
                : null,
            longNumber = regType == regType.LongNumber
                ? value is ulong ulongValue ? (long)ulongValue : null
                : null,
            stringValue = regType == regType.String || regType == regType.ExpString
                ? value as string : null,
            multiString = regType == regType.MultiString
                ? value as string[] : null,
            binary = regType == regType.Binary || value is byte[]
                ? value as byte[] : null,
            regType = command?.StartsWith("**del") == true
                ? regType.Delete : regType,
            command = command
        };
        return gpo;
    }

    /// <summary>
    /// The blob is parsed as a certificate, and friendlyNames receives the friendly names of its
    /// enhanced key usages joined by ", ". Any exception yields null for both.
    /// </summary>
    internal X509Certificate2? GetCertificate(byte[] blob, out string friendlyNames)
    {
        try
        {
            var cert = new X509Certificate2(blob);
            var certName = cert.GetNameInfo(X509NameType.SimpleName, false);
            var certIssuerName = cert.GetNameInfo(X509NameType.SimpleName, true);
            var dateNotAfter = cert.NotAfter;
            var enhanceKeyUsageExtensions = cert.Extensions.OfType<X509EnhancedKeyUsageExtension>();
            var enhancedKeyUsages = enhanceKeyUsageExtensions
                .SelectMany(a => a.EnhancedKeyUsages.OfType<Oid>().Select(c => c.FriendlyName))
                .ToArray();
            friendlyNames = string.Join(", ", enhancedKeyUsages);
            return cert;
        }
        catch (Exception)
        {
        }
        friendlyNames = null;
        return null;
    }

    internal static string ComputeMD5(string data)
    {
        // The text is hashed as UTF-8 bytes and Base64 encoded, so the result is always a
        // 24-character string.
        return Convert.ToBase64String(MD5.HashData(System.Text.Encoding.UTF8.GetBytes(data)));
    }
}

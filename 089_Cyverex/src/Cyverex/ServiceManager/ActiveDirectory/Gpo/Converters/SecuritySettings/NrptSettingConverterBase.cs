/*
 * Gives NRPT converters a shared way to turn a numeric setting into resource-based display text,
 * with each subclass supplying its own resource namespace.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;

/// <summary>
/// The NRPT setting converter base class.
/// </summary>
internal abstract class NrptSettingConverterBase : GpoSettingConverterBase
{
    /// <summary>
    /// Returns the resource namespace value.
    /// </summary>
    public abstract string ResourceNs { get; }

    internal string GetResStringValue<T>(
        object input,
        string name,
        string resName = null)
        where T : Enum
    {
        var resutil = new ReflectionUtils(
            input.GetType().Assembly);

        var arrVal = Get<uint?>(
            input, name);

        // The number is read as a uint and converted to T. Its formatted name is split on commas,
        // so a combined flags value such as "A, B" yields one looked-up string per name, rejoined
        // with ", ".
        if (arrVal.HasValue)
        {
            var val = Enum.ToObject(
                typeof(T), arrVal.Value);

            if (val != null)
            {
                return string.Join(", ", $"{val}".Split(",")
                    .Select(a => resutil.GetResourceString(
                        $"{ResourceNs}.{resName ?? name}.{a.Trim()}")));
            }
        }

        // When no value is present, the shared Common.NotConfigured text is returned instead of a
        // key under ResourceNs.
        return resutil.GetResourceString($"Common.NotConfigured");
    }
}

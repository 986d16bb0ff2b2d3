/*
 * Builds a display-ready diff between the new and old JSON properties of one object, changing both
 * JObjects in place. The constructor reads the object type, keeps only the annotations aimed at
 * it, strips bookkeeping keys, then collapses '@'-grouped properties, records single values, drops
 * equal properties and renames the rest into display names. The result is read from the two
 * JObjects and the single-value properties.
 */
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.UIScheme.Core;
using Newtonsoft.Json.Linq;
using MoreLinq;
using System.Text.RegularExpressions;

namespace Cyverex.ServiceManager.UIScheme.Transformers;

internal class ModifiedProperties
{
    /// <summary>
    /// The abbreviations are joined unescaped, so each entry acts as a regex pattern, tried in list
    /// order.
    /// </summary>
    private static readonly Regex AbbriviationRegex
        = new(string.Join('|', DisplayNameHelper.Abbreviations));
    private static readonly MatchEvaluator NameFixer = FixAbbriviation;

    private readonly JObject newProps;
    private readonly string objectType;
    private readonly JObject oldProps;
    private readonly string[] reservedProps = { GpoProps.Path, GpoProps.Name, "objectType" };
    /// <summary>
    /// Only annotations whose target starts with the object type; null when no object type was
    /// found, which turns off annotation-based renaming and hiding.
    /// </summary>
    private effectiveAnnotation[] annotations;

    public ModifiedProperties(JObject newProps, JObject oldProps,
        IEnumerable<effectiveAnnotation> annotations)
    {
        this.newProps = newProps;
        this.oldProps = oldProps;

        // Read before RemoveUselessProps deletes the objectType key; the old side wins, and the
        // lookup ignores case.
        objectType = TryGetProp(oldProps, "objectType") ?? TryGetProp(newProps, "objectType");

        this.annotations = string.IsNullOrEmpty(objectType)
            ? null
            : annotations?.Where(a => a.target.StartsWith(objectType)).ToArray();

        RemoveUselessProps();
        TransformPropNames();
    }

    public bool IsOldSingleValue { get; private set; }
    public bool IsNewSingleValue { get; private set; }

    public object NewSingleValue { get; set; }
    public object OldSingleValue { get; set; }

    private void _FixPropNames(JObject props)
    {
        // ToArray takes a snapshot because Replace swaps properties out of the object during the
        // loop.
        props?.Properties()?.ToArray()?.ForEach(p =>
        {
            var propName = p.Name.ToString();

            if (reservedProps.Contains(propName))
                return;

            var name = annotations
                ?.FirstOrDefault(a => a.target.Equals($"{objectType}/{propName}",
                    StringComparison.OrdinalIgnoreCase))
                ?.Get<string>(ShortTerms.DisplayName);
            var value = p.Value;

            if (name != null)
            {
                p.Replace(new JProperty(name, value));
                return;
            }

            // A double underscore after the first character turns the name into "Left (Right)";
            // only the first two split parts are used.
            if (propName.IndexOf("__") > 0)
            {
                var pn = propName.Split("__");
                var left = StringUtils.ToPascalCase(pn[0]);
                var right = StringUtils.ToTitleName(_FixPropName(pn[1]));

                // Drops a space right after the first character, joining a one-letter first word
                // to the next word.
                if (right.Length > 2 && right[1] == ' ')
                {
                    right = right.Remove(1, 1);
                }

                propName = $"{left} ({right.Trim()})";
                p.Replace(new JProperty(propName, value));
                return;
            }

            propName = StringUtils.ToTitleName(propName);
            p.Replace(new JProperty(propName, value));
        });
    }

    private static string FixAbbriviation(Match match)
    {
        // A space after each matched abbreviation makes ToTitleName treat it as its own word.
        return $"{match} ";
    }

    private string _FixPropName(string name)
    {
        return AbbriviationRegex.Replace(name, NameFixer);
    }

    private void _RemoveUselessProps(JObject props)
    {
        props?.Remove("@odata.type");
        props?.Remove("objectType");
        props?.Remove(GpoProps.Path);
        props?.Remove("key");
        props?.Remove("index");
    }

    private bool _TransformPropNames(JObject props)
    {
        var count = 0;

        var propsByDisplayName =
               props?.Properties()
                    .GroupBy(p => p.Name.Split("@").FirstOrDefault());

        if (propsByDisplayName is not null)
        {
            // Each multi-value group's name comes from its DisplayName companion, or else from the
            // key's derived display name.
            var dynamicDisplayNames = propsByDisplayName.Where(group => group.Count() > 1)
                .ToDictionary(a => a.Key, a => (string)props[ODataProp(a.Key, GpoProps.DisplayName)]
                    ?? a.Key.ToDisplayName());

            foreach (var propName in dynamicDisplayNames.Keys)
            {
                var propDisplayName = dynamicDisplayNames[propName];

                if (string.IsNullOrWhiteSpace(propDisplayName))
                    dynamicDisplayNames[propName] = propName.ToDisplayName();

                // Traced: if keys A and B both map to "Size", they become "<A name> / Size" and
                // "<B name> / Size"; when B is visited later, its name no longer matches, so no
                // second prefix is added.
                var intersectNames = dynamicDisplayNames.Keys
                    .Where(a => a != propName
                        && string.Equals(dynamicDisplayNames[a], propDisplayName, StringComparison.OrdinalIgnoreCase))
                    .ToArray();

                if (intersectNames.Any())
                {
                    dynamicDisplayNames[propName] = $"{propName.ToDisplayName()} / {dynamicDisplayNames[propName]}";
                    foreach (var intersectName in intersectNames)
                    {   
                        dynamicDisplayNames[intersectName] = $"{intersectName.ToDisplayName()} / {dynamicDisplayNames[intersectName]}";
                    }
                }
            }

            // The deferred GroupBy runs again here and buffers all properties first, so replacing
            // and removing inside the loop is harmless.
            foreach (var group in propsByDisplayName)
            {
                var propName = group.Key;

                //MultiValueProperty
                if (group.Count() > 1)
                {
                    count++;

                    var value = props[propName];
                    var name = dynamicDisplayNames[propName];
                    // One property named after the display name and holding the base key's value
                    // replaces the whole group.
                    group.First().Replace(new JProperty(name, value));
                    group.Skip(1).ForEach(i => i.Remove());
                }
                else
                {
                    var hidden = annotations?
                        .FirstOrDefault(a => a.target.Equals($"{objectType}/{propName}",
                            StringComparison.OrdinalIgnoreCase))
                        ?.Get<bool?>(ShortTerms.HideProperty) == true;
                    if (hidden)
                    {
                        group.First().Remove();
                        continue;
                    }

                    var value = props[propName];
                }
            }
        }

        // True when any group was collapsed; TransformPropNames uses this before reading a single
        // value across sides.
        return count != 0;
    }

    private string ODataProp(string propName, string additionalProp)
    {
        return $"{propName}@cyverex.schema.{additionalProp}";
    }

    private void RemoveUselessProps()
    {
        _RemoveUselessProps(newProps);
        _RemoveUselessProps(oldProps);

        // Name is dropped from both sides when either side is missing or both Names match, so it
        // remains only when it changed.
        if (newProps == null
            || oldProps == null
            || newProps[GpoProps.Name]?.Equals(oldProps[GpoProps.Name]) == true)
        {
            newProps?.Remove(GpoProps.Name);
            oldProps?.Remove(GpoProps.Name);
        }
    }

    private void TransformPropNames()
    {
        var isNewPropsModified = _TransformPropNames(newProps);
        var isOldPropsModified = _TransformPropNames(oldProps);

        // A side counts as single-valued when exactly one of the four value keys is present
        // (case-sensitive); StringValue plus State gives two, so false.
        IsNewSingleValue = ContainsOnlySingleValue(newProps,
            GpoProps.StringValue, GpoProps.Number, GpoProps.LongNumber, GpoProps.State);
        IsOldSingleValue = ContainsOnlySingleValue(oldProps,
            GpoProps.StringValue, GpoProps.Number, GpoProps.LongNumber, GpoProps.State);

        // The new side then takes, as a string, the first of these keys it holds, ignoring case.
        if (!isNewPropsModified && IsOldSingleValue)
        {
            NewSingleValue = TryGetProp(newProps,
                GpoProps.StringValue, GpoProps.Number, GpoProps.LongNumber, GpoProps.State);
        }

        if (!isOldPropsModified && IsNewSingleValue)
        {
            OldSingleValue = TryGetProp(oldProps,
                GpoProps.StringValue, GpoProps.Number, GpoProps.LongNumber, GpoProps.State);
        }

        // Single value check for new props
        if ((newProps?.Count ?? 0) <= 1)
        {
            IsNewSingleValue = true;
            NewSingleValue = newProps?.PropertyValues().FirstOrDefault()?.Value<object>();
        }

        // Single value check for old props
        if ((oldProps?.Count ?? 0) <= 1)
        {
            IsOldSingleValue = true;
            OldSingleValue = oldProps?.PropertyValues().FirstOrDefault()?.Value<object>();
        }

        // Single values are already captured, so values equal on both sides still show there after
        // this removal.
        ExcludeEqualProperties(oldProps, newProps);
        _FixPropNames(newProps);
        _FixPropNames(oldProps);
    }

    private bool ContainsOnlySingleValue(JObject obj, params string[] names)
    {
        // False for a null obj, or for zero or several of the names present.
        return obj != null && names.Select(a => obj.ContainsKey(a)).Count(b => b) == 1;
    }

    private string TryGetProp(JObject obj, params string[] names)
    {
        if (obj == null)
            return null;

        // Returns the text of the first name found, or null.
        return names.Select(a => obj.TryGetValue(a, StringComparison.OrdinalIgnoreCase, out var result)
                ? result.ToString()
                : null)
            .FirstOrDefault(a => a != null);
    }

    private void ExcludeEqualProperties(JObject left, JObject right)
    {
        if (left == null || right == null)
            return;

        var equalProps = new HashSet<string>();

        // Right-side matches are removed at once; left ones are removed after the loop because
        // left.Properties() is still being enumerated.
        foreach (var leftValue in left.Properties())
        {
            var rightValue = right.Property(leftValue.Name);

            if (rightValue == null || leftValue.Value == null || rightValue.Value == null)
                continue;

            if (JToken.DeepEquals(leftValue.Value, rightValue.Value))
            {
                equalProps.Add(leftValue.Name);
                right.Remove(rightValue.Name);
            }
        }

        foreach (var equalProp in equalProps)
        {
            left.Remove(equalProp);
        }
    }
}

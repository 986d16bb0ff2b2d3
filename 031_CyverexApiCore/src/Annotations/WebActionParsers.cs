/*
 * Turns two JSON shapes, a form layout array and a JSON Schema properties object, into WebFormData
 * records keyed by field name, case-insensitively. Each parser has a table that maps term names to
 * getter lambdas, and Parse runs either every table term or only the requested ones. Each field's
 * non-null getter results go through WebFormData.AddProperty, either unconditionally or under a
 * condition string. The form parser walks tabs and sections and ANDs their conditions into each
 * field's own condition. WebFormData also offers helpers for listing conditional terms and testing
 * whether a term has one value across all conditions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Cyverex.Api.Core.Contracts.Annotations;
using Cyverex.Api.Core.Contracts.SessionProviders;
using Cyverex.Api.OData.Admin.Contracts.Model.Annotations;
using Newtonsoft.Json.Linq;

namespace Cyverex.Api.Core.Annotations
{
    internal static class WebActionFormParser
    {
        /// <summary>
        /// Getters read attributes of a single form control. A getter that returns null adds
        /// nothing, because AddProperty drops nulls.
        /// </summary>
        private static readonly Dictionary<string, Func<JToken, object>> TermGetters = new Dictionary<string, Func<JToken, object>>(StringComparer.OrdinalIgnoreCase)
        {
            [Terms.DisplayName] = (jToken) =>
            {
                return jToken.Value<string>("title");
            } ,
            [Terms.ReadOnly] = (jToken) =>
            {
                var v = jToken.Value<string>("readonly");
                if (string.IsNullOrWhiteSpace(v)) return null;
                // Only a case-insensitive "false" gives false. Any other non-blank text, such as
                // "no" or "0", gives true.
                return StringComparer.OrdinalIgnoreCase.Equals("false", v) ? (object)false : true;
            },
            [Terms.DecorateAsMultiline] = (jToken) =>
            {
                var controlType = jToken.Value<string>("type");
                // Returns true only for a textarea control and null otherwise, so other controls
                // never get an explicit false.
                return StringComparer.OrdinalIgnoreCase.Equals("textarea", controlType) ? true : (bool?)null;
            },
            [Terms.Placeholder] = (jToken) =>
            {
                return jToken.Value<string>("placeholder");
            },
            [Terms.ValueDecorator] = (jToken) =>
            {
                return jToken.Value<string>("dateformat");
            },
            [Terms.PatternError] = (jToken) =>
            {
                return jToken.Value<string>("validationMessage");
            },
            [Terms.FormatValue] = (jToken) =>
            {
                var controlType = jToken.Value<string>("type");
                // Only these two control types yield a format value; for every other type the term
                // is left unset.
                if (StringComparer.OrdinalIgnoreCase.Equals("datecontrol", controlType)) return "date";
                if (StringComparer.OrdinalIgnoreCase.Equals("radiobuttons", controlType)) return "radiobuttons";

                return null;
            },
            [Terms.DefaultValue] = (jToken) =>
            {
                // The attribute name read here is the term name itself.
                return jToken.Value<string>(Terms.DefaultValue);
            },
        };

        internal static IEnumerable<WebFormData> Parse(TermsCollection terms, JArray jArray)
        {
            var result = new Dictionary<string, WebFormData>(StringComparer.OrdinalIgnoreCase);
            // With IsAll, terms come from this parser's own getter table. Otherwise terms without
            // a getter are skipped later in ParseSingle.
            var effectiveTerms = terms.IsAll ? (IEnumerable<string>)TermGetters.Keys : terms.Values;
            foreach (var jToken in jArray)
            {
                var type = GetType(jToken);
                // The type comparison is case-sensitive, unlike the term and key lookups. A
                // "Section" type would therefore be parsed as a single field.
                if (type == "ctabs")
                {
                    ParseTabs(result, effectiveTerms, jToken);
                }
                else if (type == "section")
                {
                    ParseSection(result, effectiveTerms, jToken);
                }
                else
                {
                    ParseSingle(result, effectiveTerms, jToken);
                }
            }

            // Values come back in dictionary order, one per distinct key. A key that produced no
            // values is absent.
            return result.Values;
        }

        private static string GetType(JToken jToken)
        {
            return jToken.Value<string>("type");
        }

        private static string GetKey(JToken jToken)
        {
            var key = jToken.Value<string>("key");
            return key;
        }

        private static void ParseSingle(Dictionary<string, WebFormData> result, IEnumerable<string> terms, JToken jToken, string parentCondition = null)
        {
            var key = GetKey(jToken);
            // Controls without a key, such as decorative elements, contribute nothing.
            if (string.IsNullOrWhiteSpace(key)) return;
            var isNew = !result.TryGetValue(key, out var exist);
            if (isNew)
            {
                exist = new WebFormData
                {
                    Key = key,
                };
            }

            // The control's own condition is wrapped first, then the inherited one. A field
            // condition "f" under parent "p" becomes "(f) && (p)".
            var condition = CombineConditions(jToken.Value<string>("condition"), parentCondition);
            if (!isNew)
            {
                // The check runs before new values are added. It compares only against what
                // earlier occurrences of this key stored.
                ValidateDuplicateCondition(key, condition, exist);
            }

            // Later values for the same term and condition overwrite earlier ones inside
            // AddProperty, but ValidateDuplicateCondition throws first when the condition repeats.
            foreach (var t in terms)
            {
                if (!TermGetters.TryGetValue(t, out var getter))
                    continue;
                var value = getter(jToken);
                exist.AddProperty(condition, t, value);
            }

            // An empty record is not stored, so a key whose getters all returned null never
            // appears in the output.
            if (exist.Properties.Count > 0 || exist.ConditionalProperties.Count > 0)
            {
                result[key] = exist;
            }
        }

        /// <summary>
        /// The name parameter picks the child array to read. Tabs reach this method with the tab
        /// object itself and the default "items".
        /// </summary>
        private static void ParseSection(Dictionary<string, WebFormData> result, IEnumerable<string> terms, JToken jToken, string name = "items", string parentCondition = null)
        {
            var items = jToken[name] as JArray;
            if (items == null) return;

            // A section's condition and every enclosing condition are passed down to each child,
            // so nesting keeps adding AND terms.
            var sectoinCondition = CombineConditions(jToken.Value<string>("condition"), parentCondition);

            foreach (var j in items)
            {
                var jTokenType = GetType(j);
                if (jTokenType == "section")
                {
                    // The nested section always reads its "items". Its condition is combined again
                    // with the already combined condition.
                    ParseSection(result, terms, j, parentCondition: sectoinCondition);
                }
                else
                {
                    ParseSingle(result, terms, j, sectoinCondition);
                }
            }
        }

        private static void ParseTabs(Dictionary<string, WebFormData> result, IEnumerable<string> terms, JToken jToken)
        {
            // A tab container without a "tabs" array is ignored entirely.
            if (!(jToken["tabs"] is JArray jTabArray))
                return;

            foreach (var j in jTabArray)
            {
                var tabHideCondition = j.Value<string>("tabhidecondition");
                // A tab is visible when its hide condition is false. Hide "h" becomes "!(h)", and
                // a blank hide condition gives no condition. For example, a field "f" in a section
                // "s" inside that tab gets "(f) && ((s) && (!(h)))".
                var tabVisbleCondition = NegateCondition(tabHideCondition);
                ParseSection(result, terms, j, parentCondition: tabVisbleCondition);
            }
        }

        private static void ValidateDuplicateCondition(string key, string condition, WebFormData data)
        {
            // An unconditional duplicate throws only if the earlier occurrence stored
            // unconditional values. A key seen first under condition "c" and then without a
            // condition passes.
            if (string.IsNullOrEmpty(condition))
            {
                if (data.Properties.Count > 0)
                {
                    throw new InvalidOperationException(
                        string.Format(Strings.DuplicateEmptyConditionError, key));
                }
            }
            else if (data.ConditionalProperties.ContainsKey(condition))
            {
                throw new InvalidOperationException(
                    string.Format(Strings.DuplicateConditionError, key, condition));
            }
        }

        // === ВСПОМОГАТЕЛЬНЫЕ МЕТОДЫ ДЛЯ УСЛОВИЙ ===
        /// <summary>
        /// Объединяет два условия с помощью AND.
        /// Пример: CombineConditions("c1", "c2") вернет "(c1) && (c2)"
        /// </summary>
        private static string CombineConditions(string condition, string parentCondition)
        {
            bool hasCondition = !string.IsNullOrEmpty(condition);
            bool hasParent = !string.IsNullOrEmpty(parentCondition);

            // Blank counts as missing, so two blank inputs return null rather than an empty
            // string. That null lets AddProperty route values to the unconditional block.
            if (!hasCondition && !hasParent) return null;
            if (!hasCondition) return parentCondition;
            if (!hasParent) return condition;

            // Both sides are parenthesised so operators inside either condition cannot change how
            // they bind to the AND.
            return $"({condition}) && ({parentCondition})";
        }

        /// <summary>
        /// Оборачивает условие в отрицание.
        /// Пример: NegateCondition("status eq 'active'") вернет "!(status eq 'active')"
        /// </summary>
        private static string NegateCondition(string condition)
        {
            if (string.IsNullOrEmpty(condition)) return null;
            return $"!({condition})";
        }
    }

    internal static class WebActionSchemaParser
    {
        /// <summary>
        /// Getters read keywords of one JSON Schema property definition. The keys are again
        /// case-insensitive term names.
        /// </summary>
        private static readonly Dictionary<string, Func<JToken, object>> TermGetters = new Dictionary<string, Func<JToken, object>>(StringComparer.OrdinalIgnoreCase)
        {
            [Terms.MinLength] = (jToken) =>
            {
                return GetLengthValue(jToken["minLength"]);
            },
            [Terms.MaxLength] = (jToken) =>
            {
                return GetLengthValue(jToken["maxLength"]);
            },
            [Terms.Required] = (jToken) =>
            {
                // В Json Schema обязательность определяется на уровне родителя,
                // однако мы всегда трактуем ее как свойство объект.
                var valueNode = jToken["required"];
                // The array form of "required" lists the names of required child properties of an
                // object. It is ignored here instead of being read as a boolean.
                if (valueNode != null && valueNode.Type == JTokenType.Array) return null;
                return valueNode?.Value<bool>();
            },
            [Terms.DefaultValue] = (jToken) =>
            {
                var jNode = jToken["default"];
                // A missing "default" adds nothing. Otherwise the declared "type" steers how the
                // value is converted.
                if (jNode == null) return null;

                var type = jToken.Value<string>("type");

                return GetDefaultValue(jNode, type);
            } ,
            [Terms.FormatValue] = (jToken) =>
            {
                var format = jToken.Value<string>("format");
                if (StringComparer.OrdinalIgnoreCase.Equals("date", format)) return "date";
                return null;
            },
            [Terms.PossibleValue] = (jToken) =>
            {
                var enumPossibleValues = jToken["enum"];
                // Only an array "enum" counts. Each entry is stored as its ToString text, so the
                // number 1 becomes "1".
                if (enumPossibleValues == null || enumPossibleValues.Type != JTokenType.Array)
                    return null;
                return new possibleValues(((JArray)enumPossibleValues).Select(v => possibleValueItem.Create(v.ToString())).ToArray());
            },
        };

        internal static IEnumerable<WebFormData> Parse(TermsCollection terms, JObject propertiesObject)
        {
            var result = new Dictionary<string, WebFormData>(StringComparer.OrdinalIgnoreCase);
            // Terms are chosen the same way as in the form parser, but from this parser's own
            // getter table.
            var effectiveTerms = terms.IsAll ? (IEnumerable<string>)TermGetters.Keys : terms.Values;
            foreach (var jProperty in propertiesObject)
            {
                // The name comes from the property that owns the definition object, not from the
                // definition itself.
                ParsePropertyObject(result, effectiveTerms, jProperty.Value as JObject);
            }

            return result.Values;
        }

        private static string GetParentName(JObject jObject)
        {
            // For a property definition object, the parent in the token tree is its JProperty,
            // whose name becomes the record key.
            return jObject.Parent is JProperty parentProp ? parentProp.Name : null;
        }

        private static void ParsePropertyObject(Dictionary<string, WebFormData> result, IEnumerable<string> terms, JObject jObject)
        {
            var name = GetParentName(jObject);
            if (string.IsNullOrWhiteSpace(name)) return;
            // Unlike the form parser, a repeated name just keeps accumulating. Values under the
            // same condition overwrite each other silently.
            if (!result.TryGetValue(name, out var exist) || exist == null)
            {
                exist = new WebFormData
                {
                    Key = name,
                };
            }

            // Only the definition's own condition is used; there is no nesting here to combine.
            var condition = jObject.Value<string>("condition"); // Нестандартный проперти
            foreach (var t in terms)
            {
                if (!TermGetters.TryGetValue(t, out var getter))
                    continue;
                var value = getter(jObject);
                exist.AddProperty(condition, t, value);
            }

            // As in the form parser, a definition that yielded no values leaves no record.
            if (exist.Properties.Count > 0 || exist.ConditionalProperties.Count > 0)
            {
                result[name] = exist;
            }
        }

        private static object GetLengthValue(JToken t)
        {
            if (t == null) return null;
            if (t.Type != JTokenType.Array)
            {
                // A scalar length is converted to long, so a schema value of 10 becomes 10L.
                return t.Value<long>();
            }

            JArray arr = (JArray)t;
            // In the array form, only the first element is examined, and only when it is an
            // object. Its "possibleValues" text is returned, and an empty string counts as absent.
            if (arr.Count == 0 || arr[0].Type != JTokenType.Object)
                return null;
            JToken first = arr[0];
            var possibleValues = first.Value<string>("possibleValues");
            if (!string.IsNullOrEmpty(possibleValues))
                return possibleValues;
            return null;
        }

        private static object GetDefaultValue(JToken jToken, string type)
        {
            // Scalars and objects go to GetSingleValue; arrays go to GetArrayValue.
            if (jToken.Type != JTokenType.Array)
            {
                return GetSingleValue(jToken, type);
            }

            return GetArrayValue(jToken, type);
        }

        private static object GetSingleValue(JToken jToken, string type)
        {
            // Arrays are refused here so GetObjectValue can route nested arrays to GetArrayValue
            // instead.
            if (jToken == null || jToken.Type == JTokenType.Array) return null;
            if (jToken.Type == JTokenType.Object)
            {
                return GetObjectValue(jToken as JObject, type);
            }

            // A string token is kept as text whatever the declared type. With type "string", a
            // number token is converted to text too.
            if (StringComparer.OrdinalIgnoreCase.Equals("string", type) || jToken.Type == JTokenType.String)
            {
                return jToken.Value<string>();
            }

            if (StringComparer.OrdinalIgnoreCase.Equals("bool", type)
                || StringComparer.OrdinalIgnoreCase.Equals("boolean", type)
                || jToken.Type == JTokenType.Boolean)
            {
                return jToken.Value<bool>();
            }

            return null;
        }

        private static object GetArrayValue(JToken jToken, string type)
        {
            if (jToken == null || jToken.Type != JTokenType.Array)
                return null;
            var jArray = (JArray)jToken;
            if (jArray.Count > 0)
            {
                // If the first element is an object, only that first object is converted. Any
                // further elements are ignored.
                var first = jArray.FirstOrDefault();

                if (first?.Type == JTokenType.Object)
                {
                    return GetObjectValue(first as JObject, type);
                }
            }

            // With type "string" every element is read as a string. With a bool type every element
            // is read as a bool. For other types, an array of scalars yields null.
            if (StringComparer.OrdinalIgnoreCase.Equals("string", type))
            {
                return jArray.Values<string>();
            }

            if (StringComparer.OrdinalIgnoreCase.Equals("bool", type) || StringComparer.OrdinalIgnoreCase.Equals("boolean", type))
            {
                return jArray.Values<bool>();
            }

            return null;
        }

        private static object GetObjectValue(JObject jObject, string valueType)
        {
            if (jObject == null) return null;
            // Each JSON member becomes a dynamic property of the new object. Nested values are
            // converted recursively with the same declared type.
            var target = new possibleValue();
            foreach (var prop in jObject)
            {
                target.DynamicProperties[prop.Key] = prop.Value.Type == JTokenType.Array
                    ? GetArrayValue(prop.Value, valueType)
                    : GetSingleValue(prop.Value, valueType);
            }

            return target;
        }
    }

    // Класс для хранения собранных данных до назначения свойствам объекта.
    internal class WebFormData
    {
        public string Key { get; set; }
        /// <summary>
        /// This holds the values that apply with no condition.
        /// </summary>
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This maps each condition string to its own term-to-value map. Both levels compare keys
        /// case-insensitively.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> ConditionalProperties { get; } = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        public void AddProperty(string condition, string term, object value)
        {
            // Null means "not specified", so it never overwrites a value stored earlier.
            if (value == null)
                return;

            if (string.IsNullOrEmpty(condition))
            {
                Properties[term] = value;
            }
            else
            {
                // The inner map is created the first time a condition receives a value. A
                // condition therefore appears only once it has at least one term.
                if (!ConditionalProperties.TryGetValue(condition, out var conditionDict))
                {
                    conditionDict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    ConditionalProperties[condition] = conditionDict;
                }

                conditionDict[term] = value;
            }
        }
        public IEnumerable<string> GetConditions()
        {
            // The keys are returned live; they are not copied.
            return ConditionalProperties.Keys;
        }

        public HashSet<string> GetAllConditionalTerms()
        {
            // This is the union of terms used under any condition, with each term listed once.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvCondition in ConditionalProperties)
            {
                foreach (var term in kvCondition.Value.Keys)
                    result.Add(term);
            }

            return result;
        }

        // Помогает определить, можно ли схлопнуть свойства в основной блок WebFormData.Properties.
        public bool HasUniformValue(string term, out object uniformValue)
        {
            uniformValue = null;

            // Если нет условий, схлопывать не нужно.
            if (ConditionalProperties.Count == 0)
                return false;

            object firstValue = null;
            bool firstFound = false;
            int foundCount = 0;

            // Conditions lacking the term are only counted as missing. A differing value stops the
            // scan at once.
            foreach (var kvCondition in ConditionalProperties)
            {
                // Проверяем наличие свойства в конкретном условии
                if (kvCondition.Value.TryGetValue(term, out var currentValue))
                {
                    foundCount++;

                    if (!firstFound)
                    {
                        firstValue = currentValue;
                        firstFound = true;
                    }
                    else
                    {
                        // Универсальное сравнение:
                        if (!AreValuesEqual(firstValue, currentValue))
                        {
                            return false; // Нашли различие -> схлопывать нельзя
                        }
                    }
                }
            }

            // Если свойство было найдено, и оно везде одинаково:
            // Дополнительное условие: свойство должно быть во ВСЕХ условиях, которые мы рассмотрели
            if (firstFound && foundCount == ConditionalProperties.Count && ConditionalProperties.Count > 1)
            {
                uniformValue = firstValue;
                return true;
            }

            // Если свойство есть только в некоторых условиях или его нет вообще - не схлопываем.
            return false;
        }

        // Метод сравнения 
        internal static bool AreValuesEqual(object val1, object val2)
        {
            if (val1 == null && val2 == null) return true;
            if (val1 == null || val2 == null) return false;

            // Ссылочное равенство или быстрое сравнение примитивов
            if (val1 == val2) return true;

            // Спец-случай для Newtonsoft.Json.Linq.JToken (часто в at кодо-генераторах)
            if (val1 is Newtonsoft.Json.Linq.JToken jTok1 && val2 is Newtonsoft.Json.Linq.JToken jTok2)
            {
                // JToken values are compared by structure, not by reference.
                return Newtonsoft.Json.Linq.JToken.DeepEquals(jTok1, jTok2);
            }

            // Спец-случай для коллекций (сравнение десериализованных массивов вручную)
            if (val1 is System.Collections.IEnumerable enum1 && val2 is System.Collections.IEnumerable enum2)
            {
                // Strings are IEnumerable of char, so they are excluded here and compared with
                // Equals below.
                if (!(val1 is string) && !(val2 is string)) // Строки сравниваются ниже через Equals
                    return AreEnumerablesEqual(enum1, enum2);
            }

            var type1 = val1.GetType();
            var type2 = val2.GetType();

            // Если типы точно одинаковые — полагаемся на штатный метод Equals.
            if (type1 == type2)
            {
                // Boxed values of the same type use the type's own Equals. For reference types
                // without an Equals override, this is reference equality.
                return val1.Equals(val2);
            }

            // Если типы разные, но оба являются числами — сравниваем численные значения
            // Это решает проблему, когда в одно место попал System.Int32 (3), а в другое System.Int64 (3)
            if (IsNumericType(type1) && IsNumericType(type2))
            {
                // Mixed numeric types are compared as decimal, so an int 3 and a long 3 are equal.
                // A double that decimal cannot hold, such as NaN or a very large value, throws,
                // and the pair counts as unequal.
                try
                {
                    decimal dec1 = Convert.ToDecimal(val1);
                    decimal dec2 = Convert.ToDecimal(val2);
                    return dec1 == dec2;
                }
                catch
                {
                    return false;
                }
            }

            // Values of different non-numeric types, such as the string "3" and the number 3, are
            // never equal.
            return false;
        }

        private static bool AreEnumerablesEqual(System.Collections.IEnumerable enum1, System.Collections.IEnumerable enum2)
        {
            // Both sequences are materialised so counts can be compared before any element.
            var list1 = enum1.Cast<object>().ToList();
            var list2 = enum2.Cast<object>().ToList();

            if (list1.Count != list2.Count) return false;

            // The comparison is order-sensitive and applies the same rules to each pair of
            // elements, so nested collections and mixed numeric types are handled too.
            for (int i = 0; i < list1.Count; i++)
            {
                if (!AreValuesEqual(list1[i], list2[i])) // Рекурсия для проверки элементов коллекций
                    return false;
            }
            return true;
        }

        private static bool IsNumericType(Type type)
        {
            // A nullable type is unwrapped so, for example, int? is treated like int.
            Type underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null) type = underlying;

            // Only the built-in integral and floating types and decimal count as numeric; char,
            // bool and enums do not.
            return type == typeof(int) || type == typeof(long) || type == typeof(short) ||
                   type == typeof(byte) || type == typeof(decimal) || type == typeof(double) ||
                   type == typeof(float) || type == typeof(uint) || type == typeof(ulong) ||
                   type == typeof(ushort) || type == typeof(sbyte);
        }
    }
}

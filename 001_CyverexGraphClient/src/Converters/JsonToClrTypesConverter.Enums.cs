using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Graph.Common;
using Cyverex.Graph.Client.OData.Schema;

namespace Cyverex.Graph.Client.Converters
{
    /// <summary>
    /// Enum values: a Json enum value is the member name (or, for flags, names joined by commas); a number is
    /// turned into the name of the member that has it.
    /// </summary>
    public sealed partial class JsonToClrTypesConverter
    {
        public object ConvertEnum(ODataEntityRef typeRef, object value)
        {
            ExceptionHelper.CheckArgumentNotNull(typeRef, nameof(typeRef));
            var enumType = typeRef.ODataType as ODataEnumDescriptor;
            ExceptionHelper.CheckArgumentNotNull(enumType, nameof(typeRef));

            if (value == null)
            {
                return null;
            }

            var text = value.ToString();
            if (long.TryParse(text, out var number))
            {
                var member = enumType.Members.FirstOrDefault(m => m.Value == number);
                return member?.Name ?? throw new NotSupportedException(text);
            }

            var names = text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).ToArray();
            if (names.Length == 0 || (names.Length > 1 && !enumType.IsFlags))
            {
                throw new NotSupportedException(text);
            }

            var matched = names.Select(n => enumType.Members.FirstOrDefault(m => string.Equals(m.Name, n, StringComparison.OrdinalIgnoreCase))?.Name ?? throw new NotSupportedException(n));
            return string.Join(",", matched);
        }

        public IEnumerable ConvertEnumCollection(ODataEntityRef typeRef, object value)
        {
            ExceptionHelper.CheckArgumentNotNull(value, nameof(value));
            if (!ConverterUtils.IsEnumerable(value))
            {
                throw new NotSupportedException();
            }

            var list = new List<string>();
            foreach (object item in (IEnumerable)value)
            {
                list.Add((string)ConvertEnum(typeRef, item));
            }

            return list.ToArray();
        }
    }
}

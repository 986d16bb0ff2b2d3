/*
 * Builds the ResourceType and Property dynamic parameters for a cmdlet and reads back the values
 * PowerShell bound to them. The flags passed to the constructor choose which of the two parameters
 * are offered. Both Get methods clear and refill one cached dictionary and return that same
 * instance. PowerShell binds values into it, and the TryGet methods read them from it later, so a
 * further Get call wipes any values bound earlier.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;

using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.Common;

namespace Cyverex.Graph.PowerShell.Parameters
{
    internal sealed class CGraphDynamicParameter
    {
        internal CGraphDynamicParameter(CGraphDynamicParameterFalgs flags, bool resourceTypeMandatory = true)
        {
            _flags = flags;
            _resourceTypeMandatory = resourceTypeMandatory;
        }

        internal RuntimeDefinedParameterDictionary GetDynamicParameters(ODataSchema schema)
        {
            _parametersCache.Clear();

            if (_flags.HasFlag(CGraphDynamicParameterFalgs.ResourceType))
            {
                _parametersCache[ResourceTypeParameterName] = ConstructResourceTypeParameter(schema, _resourceTypeMandatory);
            }
            if (_flags.HasFlag(CGraphDynamicParameterFalgs.Property))
            {
                _parametersCache[PropertyParameterName] = ConstructPropertyParameter(schema);
            }

            return _parametersCache;
        }

        /// <summary>
        /// Used when no schema is available: the same parameters are built, but they are only
        /// checked for null or empty.
        /// </summary>
        internal RuntimeDefinedParameterDictionary GetDefaultDynamicParameters()
        {
            _parametersCache.Clear();

            if (_flags.HasFlag(CGraphDynamicParameterFalgs.ResourceType))
            {
                _parametersCache[ResourceTypeParameterName] = ConstructResourceTypeParameter(null, _resourceTypeMandatory);
            }
            if (_flags.HasFlag(CGraphDynamicParameterFalgs.Property))
            {
                _parametersCache[PropertyParameterName] = ConstructPropertyParameter(null);
            }
            return _parametersCache;
        }

        internal bool TryGetResourceType(out string value) => TryGetParameter<string>(ResourceTypeParameterName, out value);

        internal bool TryGetProperty(out string value) => TryGetParameter<string>(PropertyParameterName, out value);

        /// <summary>
        /// Returns true whenever the parameter was built, even if the user gave no value. In that
        /// case Value is null, which reads as null for string but throws when cast to a
        /// non-nullable value type.
        /// </summary>
        internal bool TryGetParameter<T>(string name, out T value)
        {
            ExceptionHelper.CheckArgumentNotNull(name, nameof(name));

            if (_parametersCache.TryGetValue(name, out RuntimeDefinedParameter parameter))
            {
                value = (T)parameter.Value;
                return true;
            }

            value = default;
            return false;
        }

        internal bool TryGetSwitchParameter(string name, out bool value)
        {
            ExceptionHelper.CheckArgumentNotNull(name, nameof(name));

            if (_parametersCache.TryGetValue(name, out RuntimeDefinedParameter parameter))
            {
                // IsSet reports whether the parameter was supplied, so an absent switch gives
                // false together with a true return.
                value = parameter.IsSet;
                return true;
            }

            value = false;
            return false;
        }

        private static RuntimeDefinedParameter ConstructResourceTypeParameter(ODataSchema schema, bool mandatory)
        {
            // Position 0 lets ResourceType be given without its name. It belongs to the Common
            // parameter set and is mandatory unless the constructor turned that off.
            Collection<Attribute> attributes = new Collection<Attribute>
            {
                new ParameterAttribute { Mandatory = mandatory, Position = 0, ParameterSetName = "Common" }
            };

            if (schema != null)
            {
                // The ValidateSet built from the schema accepts any casing of the allowed resource
                // names.
                attributes.Add(new ValidateSetAttribute(schema.GetAllPossibleResourceNames().ToArray()) { IgnoreCase = true });
            }
            else
            {
                attributes.Add(new ValidateNotNullOrEmptyAttribute());
            }

            return new RuntimeDefinedParameter(ResourceTypeParameterName, typeof(string), attributes);
        }

        private static RuntimeDefinedParameter ConstructPropertyParameter(ODataSchema schema)
        {
            // Property is never mandatory and has no position, so it must be passed by name.
            Collection<Attribute> attributes = new Collection<Attribute> { new ParameterAttribute { Mandatory = false, ParameterSetName = "Common" } };

            if (schema != null)
            {
                string[] validPropertyValues = schema.GetAllPossiblePropertyNames().ToArray();
                attributes.Add(new ValidateSetAttribute(validPropertyValues) { IgnoreCase = true });
            }
            else
            {
                attributes.Add(new ValidateNotNullOrEmptyAttribute());
            }
            return new RuntimeDefinedParameter(PropertyParameterName, typeof(string), attributes);
        }

        internal const string ResourceTypeParameterName = "ResourceType";
        internal const string PropertyParameterName = "Property";

        private readonly CGraphDynamicParameterFalgs _flags;
        /// <summary>
        /// Shared by both Get methods and the TryGet methods; it holds only the parameters that the
        /// flags selected.
        /// </summary>
        private readonly RuntimeDefinedParameterDictionary _parametersCache = new RuntimeDefinedParameterDictionary();
        private readonly bool _resourceTypeMandatory;
    }
}

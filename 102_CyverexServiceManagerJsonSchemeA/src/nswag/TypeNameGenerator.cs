using NJsonSchema;
using NJsonSchema.Generation;

namespace Cyverex.ServiceManager.JsonScheme.Api.nswag;

/// <summary>
/// Provides a default type name generator implementation which uses the actual class name as type name.
/// </summary>
public class TypeNameGenerator : DefaultTypeNameGenerator
{
	/// <summary>
	/// Prefixes an "I" to the last dotted segment of the type name hint, so
	/// "Contracts.Forms.JsonForm" becomes "Contracts.Forms.IJsonForm".
	/// </summary>
	private string FixName(JsonSchema schema, string name, string typeNameHint)
	{
		// Enums, flag enums and names ending in "client" keep the base name. Every other schema
		// takes its name from the hint, which replaces whatever the base generator produced.
		if (!schema.IsFlagEnumerable && !schema.IsEnumeration &&
			!name.EndsWith("client", StringComparison.OrdinalIgnoreCase))
		{
			var parts = typeNameHint.Split(".");
			parts[^1] = $"I{parts[^1]}";
			name = string.Join(".", parts);

		}

		return name;
	}

	/// <inheritdoc />
	protected override string Generate(JsonSchema schema, string typeNameHint)
	{
		var name = base.Generate(schema, typeNameHint);
		return FixName(schema, name, typeNameHint);
	}

	/// <inheritdoc />
	public override string Generate(JsonSchema schema, string typeNameHint,
		IEnumerable<string> reservedTypeNames)
	{
		var name = base.Generate(schema, typeNameHint, reservedTypeNames);
		return FixName(schema, name, typeNameHint);
	}
}

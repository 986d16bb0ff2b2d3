namespace Cyverex.Api.OData.Admin.Contracts.Model.Annotations
{
    /// <summary>
    /// The annotation terms a web action's properties carry (the names the service's schema terms use where it has
    /// the same term).
    /// </summary>
    public static class Terms
    {
        public const string Required = "Required";
        public const string ReadOnly = "ReadOnly";
        public const string MinLength = "MinLength";
        public const string MaxLength = "MaxLength";
        public const string DisplayName = "DisplayName";
        public const string AllowUserValue = "AllowUserValue";
        public const string Pattern = "pattern";
        public const string PatternError = "PatternError";
        public const string HideProperty = "HideProperty";
        public const string GenerationRule = "GenerationRule";
        public const string PossibleValue = "PossibleValues";
        public const string DefaultValue = "defaultValue";
        public const string DecorateAsMultiline = "DecorateAsMultiline";
        public const string Placeholder = "Placeholder";
        public const string ValueDecorator = "ValueDecorator";
        public const string FormatValue = "formatValue";
    }
}

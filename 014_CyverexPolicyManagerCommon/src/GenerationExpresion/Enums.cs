/*
 * Plain enumerations describing token kinds, token operations, join methods, conditions, case
 * conversion, character exclusion and output types. None has attributes or explicit values, so
 * each member is numbered from 0 in declaration order, and inserting or reordering members changes
 * the numbers already stored or compared.
 */
namespace Cyverex.PolicyManager.Common.GenerationExpresion
{
    public enum TokenType
    {
        Property,
        Text,
        Random
    }

    public enum TokenOperation
    {
        None,
        Left,
        Right,
        First
    }

    public enum TokenJoinMethods
    {
        Explicit,
        WithSpace,
        CustomChar
    }

    public enum TokenCondition
    {
        None,
        AllPropertiesHaveValues,
        OnePropertyHasSet,
        AllPropertiesEmpty,
        PropertyEqualsValue,
        PropertyNotEqualsValue
    }

    public enum CaseConversion
    {
        None,
        MakeLower,
        MakeUpper
    }

    public enum ExcludeChars
    {
        None,
        SamAccountNameUpn,
        Custom,
        EccentricChars,
        ExistingCharacters,
        RandomCharacter
    }

    public enum GeneretionExpressionOutputType
    {
        JavaScript,
        Powershell,
        GpoIni,
        ExpreReplace,
        Expression,
        StringCode,
        Text,
        DotNet
    }
}

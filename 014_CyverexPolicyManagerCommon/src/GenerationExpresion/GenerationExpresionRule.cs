/*
 * Builds a text expression that composes a value from an ordered list of tokens (object
 * properties, literal text, random characters), and serializes the rule to and from XML.
 * GetGenerationExpression walks Tokens once and builds one sub-expression per token by nesting
 * function calls around a base value: tail text, exclusion, first or last characters, case, and
 * condition. It then wraps the joined list in rule-level remapping, case, exclusion and length
 * calls. The same settings produce two dialects: a G-prefixed function syntax followed by the
 * property names it reads, and a PowerShell script block using PS-prefixed functions and $_
 * property access. Rule-level settings such as ExcludeCharAction and CaseOperation come from the
 * base class and apply to every token, and ToXml and FromXml share one static XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common.GenerationExpresion
{
    /// <summary>
    ///     Define a generation expression rule
    ///     Use this to generate Powershell and policy language expressions
    /// </summary>
    [Serializable]
    public class GenerationExpresionRule : BaseGenerationProperties
    {
        /// <summary>
        ///     Characters not allowed in a sAMAccountName
        /// </summary>
        private const string samExclude = "@\\\"%&*+/=?'{}|<>();:,[]` ";

        /// <summary>
        ///     Characters not allowed in a UPN
        /// </summary>
        private const string upnExclude = "@\\\"%&*+/=?'{}|<>();:,[]` ";

        /// <summary>
        ///     Defines the object tag name
        ///     Tag name must be unique [Reserved]
        /// </summary>
        /// <remarks>
        /// Must not be null when using deserialization
        /// </remarks>
        public string Tag { get; set; }

        /// <summary>
        ///     Defines the human readable name for this object
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Chooses the separator placed between token results: WithSpace gives ' ', CustomChar
        /// gives JoinChar, and any other value gives an empty separator. JoinChar is read only when
        /// TokenJoinMethod is CustomChar and JoinChar is not null or whitespace, so a JoinChar of "
        /// " falls back to the empty separator. It is inserted between single quotes without
        /// escaping.
        /// </summary>
        public TokenJoinMethods TokenJoinMethod { get; set; }
        public string JoinChar { get; set; }

        /// <summary>
        ///     List of tokens and their properties
        /// </summary>
        public List<GenerationToken> Tokens { get; set; }

        /// <summary>
        /// Serialize current instance object to XML
        /// </summary>
        /// <returns></returns>
        public string ToXml()
        {
            // The declaration is written by hand and the writer's own is omitted. This keeps the
            // text saying utf-8 even though it is written into a StringBuilder, where the writer
            // would otherwise declare utf-16.
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            // Entitize writes line breaks inside text as character references, so multi-line
            // values keep their \r characters when read back. This matters for possible-value
            // lists, which GetEscapedPossibleValue splits on \r.
            var xmlSettings = new XmlWriterSettings
            {
                Indent = true,
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = true,
                NewLineHandling = NewLineHandling.Entitize
            };
            using (var writer = XmlWriter.Create(sb, xmlSettings))
            {
                // Disposing the writer at the end of the using block flushes it, and sb is read
                // only after that, so the returned text is complete.
                _serializer.Serialize(writer, this);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses text produced by ToXml back into a new rule through the static serializer, which
        /// is built once when the type is initialized and reused by both methods. Prohibit makes a
        /// document carrying a DTD throw, and a null XmlResolver means no external resources are
        /// fetched. Malformed or mismatched XML makes Deserialize throw InvalidOperationException,
        /// and a null xml makes the StringReader constructor throw.
        /// </summary>
        public static GenerationExpresionRule FromXml(string xml)
        {
            using (XmlReader reader = new XmlTextReader(new StringReader(xml)) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })
            {
                return (GenerationExpresionRule)_serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Special serializer for the sub-ser class
        /// </summary>
        private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(GenerationExpresionRule));

        public bool LimitLength { get; set; }
        public bool AddPSTailFormProperty { get; set; }
        public string PSTailFormProperty { get; set; }
        public bool UseRemapChars { get; set; }
        public string RemapCharsString { get; set; }

        public int MaxLength { get; set; }

        /// <summary>
        /// Add AD variable prefix for properties in Powershell expression
        /// </summary>
        /// <param name="inList"></param>
        /// <returns></returns>
        private static List<string> ConvertoPSTokenProperty(List<string> inList)
        {
            // Prefixes each property name with $_. so it is read from the current PowerShell
            // pipeline object, and quotes names containing spaces through FixPropertyName.
            // Example: ["mail", "Display Name"] becomes ["$_.mail", "$_.'Display Name'"]. A new
            // list is returned and a null input list throws when enumerated.
            var result = new List<string>();
            foreach (var s in inList)
            {
                result.Add($"$_.{FixPropertyName(s)}");
            }

            return result;
        }

        /// <summary>
        /// Converts excude string to Powershell array quoted list
        /// </summary>
        /// <param name="excludeCharsStr"></param>
        /// <param name="excludeAdditionalCharsStr"></param>
        /// <returns></returns>
        private static string ConvertToPSExcludeList(string excludeCharsStr, string excludeAdditionalCharsStr)
        {
            // Seperate each states
            var sb = new StringBuilder();
            // Turns each character of both strings, in order, into a single-quoted PowerShell
            // literal and joins them with commas for use inside an @( ) array. A single quote is
            // doubled, as PowerShell quoting requires. Example: "a'b" and "c" give
            // 'a','''','b','c'. Two empty inputs give an empty string, which the call sites render
            // as @().
            var charAddedTable = new List<char>();
            foreach (var c in excludeCharsStr)
            {
                if (charAddedTable.Contains(c))
                {
                    continue;
                }

                // The comma is decided from sb's length rather than a loop index, so the second
                // loop continues the same list without a leading comma even when the first string
                // was empty.
                if (sb.Length != 0)
                {
                    sb.Append(',');
                }

                sb.AppendFormat("'{0}'", c == '\'' ? "''" : c.ToString());
            }

            foreach (var c in excludeAdditionalCharsStr)
            {
                if (charAddedTable.Contains(c))
                {
                    continue;
                }

                if (sb.Length != 0)
                {
                    sb.Append(',');
                }

                sb.AppendFormat("'{0}'", c == '\'' ? "''" : c.ToString());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Turns a multi-line list of possible values into a comma-separated argument list for a
        /// condition call, where each line is either a property reference written as #Name# or a
        /// literal. With forPs true, references become ($_.Name) and literals are single-quoted
        /// with quotes doubled. Otherwise references stay bare and are added to generationPropName,
        /// while literals get backslash-escaped quotes. Example with forPs false: "#dept#\r\nit's"
        /// gives dept,'it\'s' and adds dept to the set. Null or whitespace input gives an empty
        /// string.
        /// </summary>
        private string GetEscapedPossibleValue(string inStr, bool forPs, ref HashSet<string> generationPropName)
        {
            var result = new List<string>();

            if (!string.IsNullOrWhiteSpace(inStr))
            {
                // Split the string by \r, trim all states
                var states = inStr.Split('\r');
                // Splitting on \r alone leaves a \n at the start of each following line, which the
                // Trim below removes. A blank line in the middle still becomes the empty literal
                // ''.
                foreach (var s in states)
                {
                    var value = s.Trim(new[] { ' ', '\r', '\n', '\t' });
                    // The check needs more than three characters, so a one-character name such as
                    // #a# is kept as the literal '#a#'. Trim('#') then strips every leading and
                    // trailing #, so ##x## yields x.
                    if (value.Length > 3 && value.StartsWith("#") && value.EndsWith("#"))
                    {
                        value = value.Trim(new[] { '#' });
                        if (forPs)
                        {
                            value = $"($_.{value})";
                        }
                        else
                        {
                            // Only the non-PowerShell form collects referenced names; the GpoIni
                            // branch merges this set into the property list it returns.
                            generationPropName.Add(value);
                        }
                    }
                    else
                    {
                        // Escape string value
                        if (forPs)
                        {
                            value = value.Replace("'", "''");
                        }
                        else
                        {
                            value = value.Replace("'", @"\'");
                        }

                        value = $"'{value}'";
                    }

                    result.Add(value);
                }

                return string.Join(",", result);
            }

            return string.Empty;
        }

        /// <summary>
        /// Wraps a property name in single quotes when its trimmed form contains a space, so
        /// PowerShell member access such as $_.'Display Name' parses. Quotes already at the ends
        /// are stripped first so a name is not quoted twice, while surrounding whitespace is left
        /// in place. Null, whitespace-only and space-free names are returned unchanged, e.g.
        /// givenName stays givenName.
        /// </summary>
        private static string FixPropertyName(string strIn)
        {
            if (!string.IsNullOrWhiteSpace(strIn))
            {
                if (strIn.Trim().IndexOf(' ') != -1)
                {
                    return "'" + strIn.Trim('\'') + "'";
                }
            }

            return strIn;
        }

        /// <summary>
        ///     Return the generation expression in the requested output language
        /// </summary>
        /// <returns>string</returns>
        public string GetGenerationExpression(GeneretionExpressionOutputType type = GeneretionExpressionOutputType.Powershell)
        {
            // Each token yields one sub-expression, wrapped from the inside out: base value,
            // optional tail text, token exclusion, first or last cut, token case, and token
            // condition. The joined list is then wrapped in remapping, rule case, rule exclusion
            // and the length limit, in that order, so the limit sees the final characters. A type
            // other than GpoIni or Powershell throws NotImplementedException, and a null Tokens
            // list throws when enumerated.
            var result = string.Empty;
            if (type == GeneretionExpressionOutputType.GpoIni)
            {
                // genPropTable collects, case-insensitively and once each, the property names the
                // GpoIni expression reads. The result is the expression between {{ and }}, then
                // ~@~, then those names joined by commas, e.g.
                // {{GJoinByCharF([givenName,sn],'')}}~@~givenName,sn.
                var genPropTable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var finalExpr = string.Empty;
                var tokensExpr = new List<string>();

                foreach (var token in Tokens)
                {
                    var tmpExpr = string.Empty;
                    var exprSb = new StringBuilder();
                    // Property tokens are written as bare trimmed names. Text tokens become
                    // single-quoted literals with quotes escaped by a backslash, so O'Neil becomes
                    // 'O\'Neil'.
                    if (token.Type == TokenType.Property)
                    {
                        exprSb.Append(token.Property.Trim());
                        genPropTable.Add(token.Property);
                    }
                    else if (token.Type == TokenType.Text)
                    {
                        exprSb.AppendFormat("'{0}'", token.Text.Replace("'", @"\'"));
                    }
                    else if (token.Type == TokenType.Random)
                    {
                        // A Random token's argument is the set of characters the generator call
                        // receives to avoid, built from the rule-level settings and then the
                        // token-level ones. When neither level excludes anything, tmpRandom stays
                        // empty and caseOpt stays None.
                        var tmpRandom = "";
                        var caseOpt = CaseConversion.None;
                        if (ExcludeCharAction != ExcludeChars.None || token.ExcludeCharAction != ExcludeChars.None)
                        {
                            // Policy settings
                            if (ExcludeCharAction != ExcludeChars.None)
                            {
                                // Rule-level Custom takes ExcludeCharsString as it is.
                                // SamAccountNameUpn starts from the built-in list and adds each
                                // ExcludeAdditionalString character not already present.
                                if (ExcludeCharAction == ExcludeChars.Custom)
                                {
                                    tmpRandom = ExcludeCharsString;
                                }

                                if (ExcludeCharAction == ExcludeChars.SamAccountNameUpn)
                                {
                                    tmpRandom = samExclude;
                                    if (ExcludeAdditional && !string.IsNullOrWhiteSpace(ExcludeAdditionalString))
                                    {
                                        // Append it to the list
                                        foreach (var c in ExcludeAdditionalString)
                                        {
                                            if (!tmpRandom.Contains(c))
                                            {
                                                tmpRandom += c;
                                            }
                                        }
                                    }
                                }
                            }

                            // Token settings
                            if (token.ExcludeCharAction != ExcludeChars.None)
                            {
                                // Token-level characters are appended after the rule-level ones,
                                // each only if missing, so a character given at both levels is not
                                // added twice by this step.
                                if (token.ExcludeCharAction == ExcludeChars.Custom && !string.IsNullOrEmpty(token.ExcludeCharsString))
                                {
                                    foreach (var c in token.ExcludeCharsString)
                                    {
                                        if (!tmpRandom.Contains(c))
                                        {
                                            tmpRandom += c;
                                        }
                                    }
                                }

                                if (token.ExcludeCharAction == ExcludeChars.SamAccountNameUpn)
                                {
                                    // Add the exc chars to the list
                                    foreach (var c in upnExclude)
                                    {
                                        if (!tmpRandom.Contains(c))
                                        {
                                            tmpRandom += c;
                                        }
                                    }

                                    if (token.ExcludeAdditional && !string.IsNullOrWhiteSpace(token.ExcludeAdditionalString))
                                    {
                                        // Append it to the list
                                        foreach (var c in token.ExcludeAdditionalString)
                                        {
                                            if (!tmpRandom.Contains(c))
                                            {
                                                tmpRandom += c;
                                            }
                                        }
                                    }
                                }
                            }

                            // make sure its escaped
                            tmpRandom = tmpRandom.Replace("\\", @"\\").Replace("\"", @"\""").Replace("'", @"\'");
                            // Convert case
                            if (CaseOperation != CaseConversion.None)
                            {
                                // The rule-level case setting takes precedence over the token's
                                // own, and the chosen value is passed to the random call as its
                                // integer value.
                                caseOpt = CaseOperation;
                            }
                            else if (token.CaseOperation != CaseConversion.None)
                            {
                                caseOpt = token.CaseOperation;
                            }
                        }

                        // The escaping above doubles backslashes before it adds backslashes for
                        // double and single quotes, so the escapes it adds are not doubled again;
                        // the characters a"b become a\"b inside the double-quoted argument.
                        // Example: CharsNumber 4 with a rule-level custom list xy gives
                        // GGetRandomChars(4, "xy", n), where n is the integer of caseOpt.
                        exprSb.AppendFormat("GGetRandomChars({0}, \"{1}\", {2})", token.CharsNumber, tmpRandom,
                            (int)caseOpt);
                    }

                    // Tail text is appended to the token's value with +, and the pair is
                    // parenthesized so later wrappers apply to both. With a condition, the tail is
                    // instead wrapped in GReturnByCondition over the listed properties, and those
                    // properties are recorded in genPropTable.
                    if (token.AppendText && !string.IsNullOrEmpty(token.TailText))
                    {
                        var conditionExpr = $"'{token.TailText.Replace("'", @"\'")}'";
                        if (token.AppendTextCondition != TokenCondition.None && token.AppendPropertiesConditionList.Count > 0)
                        {
                            // Check the condition to be met
                            if (token.AppendPropertiesConditionList.Count > 0)
                            {
                                foreach (var prop in token.AppendPropertiesConditionList)
                                {
                                    genPropTable.Add(prop);
                                }
                            }

                            // Convert to number
                            int condNum = 0;
                            // Maps the condition to the number written into the call:
                            // OnePropertyHasSet 1, AllPropertiesEmpty 2, PropertyEqualsValue 3,
                            // PropertyNotEqualsValue 4. Any other value stays 0.
                            if (token.AppendTextCondition == TokenCondition.OnePropertyHasSet)
                            {
                                condNum = 1;
                            }

                            if (token.AppendTextCondition == TokenCondition.AllPropertiesEmpty)
                            {
                                condNum = 2;
                            }

                            if (token.AppendTextCondition == TokenCondition.PropertyEqualsValue)
                            {
                                condNum = 3;
                            }

                            if (token.AppendTextCondition == TokenCondition.PropertyNotEqualsValue)
                            {
                                condNum = 4;
                            }

                            string possibleValueStr = string.Empty;
                            var possibleGenerationPropName = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            // Possible values may name properties as #Name#, and those names are
                            // merged into genPropTable so the returned list covers every property
                            // the expression reads.
                            possibleValueStr = GetEscapedPossibleValue(token.AppendPropertyPossibleValues, false, ref possibleGenerationPropName);
                            if (possibleGenerationPropName.Count > 0)
                            {
                                foreach (var s in possibleGenerationPropName)
                                {
                                    if (!genPropTable.Contains(s))
                                    {
                                        genPropTable.Add(s);
                                    }
                                }
                            }

                            // Construct element expression
                            conditionExpr =
                                $"GReturnByCondition([{string.Join(",", token.AppendPropertiesConditionList)}],{conditionExpr},{condNum},[{possibleValueStr}])";
                        }

                        // Example: Property token sn with TailText x and no condition gives
                        // (sn+'x').
                        exprSb.AppendFormat("+{0}", conditionExpr);

                        tmpExpr = $"({exprSb})";
                    }
                    else
                    {
                        // Append condition expression
                        tmpExpr = exprSb.ToString();
                    }

                    // Exclude characters - token level
                    if (token.ExcludeCharAction != ExcludeChars.None && token.Type != TokenType.Random)
                    {
                        // Token-level exclusion wraps only non-Random tokens, because Random
                        // tokens already pass these characters to their generator call. Custom
                        // uses ExcludeCharsString, while SamAccountNameUpn uses the built-in list
                        // plus any missing additional characters.
                        var chars = token.ExcludeCharsString;
                        if (token.ExcludeCharAction == ExcludeChars.SamAccountNameUpn)
                        {
                            chars = upnExclude;
                            if (token.ExcludeAdditional && !string.IsNullOrWhiteSpace(token.ExcludeAdditionalString))
                            {
                                // Append it to the list
                                foreach (var c in token.ExcludeAdditionalString)
                                {
                                    if (!chars.Contains(c))
                                    {
                                        chars += c;
                                    }
                                }
                            }
                        }

                        // make sure its escaped
                        chars = chars.Replace("\\", @"\\").Replace("\"", @"\""").Replace("'", @"\'");
                        // Escaping follows the same backslash-first order as for random tokens.
                        // Example: Text token 'a b' with a custom exclusion of a space becomes
                        // GExcludeCharacters('a b', " ").
                        tmpExpr = $"GExcludeCharacters({tmpExpr}, \"{chars}\")";
                    }

                    if (token.Operation != TokenOperation.None)
                    {
                        // Left keeps the first CharsNumber characters via GFirst, and any other
                        // non-None operation keeps the last via GLast. CharsNumber is the same
                        // field that sets the length of Random tokens. Example:
                        // GFirst(givenName,1).
                        tmpExpr = $"{(token.Operation == TokenOperation.Left ? "GFirst" : "GLast")}({tmpExpr},{token.CharsNumber})";
                    }

                    // Convert case of token
                    if (token.CaseOperation != CaseConversion.None)
                    {
                        // Any non-None value other than MakeLower uppercases. Case is applied
                        // after the cut, e.g. GtoUpperCase(GFirst(givenName,1)).
                        tmpExpr = $"{(token.CaseOperation == CaseConversion.MakeLower ? "GtoLowerCase" : "GtoUpperCase")}({tmpExpr})";
                    }

                    // At last append any conditional expression
                    if (token.Condition != TokenCondition.None && token.PropertiesConditionList.Count > 0)
                    {
                        // Check the condition to be met
                        foreach (var prop in token.PropertiesConditionList)
                        {
                            // The token condition is the outermost token wrapper, so it governs
                            // the whole token result, tail text included. Its properties and any
                            // #Name# possible values go into genPropTable. Example:
                            // OnePropertyHasSet on mail around sn with no possible values gives
                            // GReturnByCondition([mail],sn,1,[]).
                            genPropTable.Add(prop);
                        }

                        // Convert to number
                        int condNum = 0;
                        if (token.Condition == TokenCondition.OnePropertyHasSet)
                        {
                            condNum = 1;
                        }

                        if (token.Condition == TokenCondition.AllPropertiesEmpty)
                        {
                            condNum = 2;
                        }

                        if (token.Condition == TokenCondition.PropertyEqualsValue)
                        {
                            condNum = 3;
                        }

                        if (token.Condition == TokenCondition.PropertyNotEqualsValue)
                        {
                            condNum = 4;
                        }

                        string possibleValueStr = string.Empty;
                        var possibleGenerationPropName = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        possibleValueStr = GetEscapedPossibleValue(token.PropertyPossibleValues, false, ref possibleGenerationPropName);
                        if (possibleGenerationPropName.Count > 0)
                        {
                            foreach (var s in possibleGenerationPropName)
                            {
                                if (!genPropTable.Contains(s))
                                {
                                    genPropTable.Add(s);
                                }
                            }
                        }

                        // Construct element expression
                        tmpExpr =
                            $"GReturnByCondition([{string.Join(",", token.PropertiesConditionList)}],{tmpExpr},{condNum},[{possibleValueStr}])";
                    }

                    // Appending
                    tokensExpr.Add(tmpExpr);
                }
                {
                    // Wrap with JOINCH
                    var sFormat = "GJoinByCharF([{0}],'')";
                    // string.Format later fills {0} with the comma-joined token expressions; in
                    // the custom form {{0}} survives interpolation as {0}. Example: WithSpace with
                    // tokens givenName and sn gives GJoinByCharF([givenName,sn],' ').
                    if (TokenJoinMethod == TokenJoinMethods.WithSpace)
                    {
                        sFormat = "GJoinByCharF([{0}],' ')";
                    }

                    if (TokenJoinMethod == TokenJoinMethods.CustomChar && !string.IsNullOrWhiteSpace(JoinChar))
                    {
                        sFormat = $"GJoinByCharF([{{0}}],'{JoinChar}')";
                    }
                    finalExpr = string.Format(sFormat, string.Join(",", tokensExpr));
                }
                // Wrap with REMAP_CHARS - global level
                if (UseRemapChars && !string.IsNullOrWhiteSpace(RemapCharsString))
                {
                    // Single quotes are removed from RemapCharsString so it cannot close the
                    // quoted argument early. The rest of the string is passed unchanged.
                    finalExpr = $"(GSubstituteCharacters(({finalExpr}),'{RemapCharsString.Replace("'", "")}'))";
                }

                // Convert case - global level
                if (CaseOperation != CaseConversion.None)
                {
                    // Rule case wraps the joined and remapped text, so it applies on top of any
                    // token-level case.
                    finalExpr = $"{(CaseOperation == CaseConversion.MakeLower ? "GtoLowerCase" : "GtoUpperCase")}({finalExpr})";
                }

                // Wrap with EXC - global level
                if (ExcludeCharAction != ExcludeChars.None)
                {
                    // Rule-level exclusion runs after case conversion, so the exclusion list is
                    // matched against the converted text.
                    var chars = ExcludeCharsString;
                    if (ExcludeCharAction == ExcludeChars.SamAccountNameUpn)
                    {
                        chars = samExclude;
                        if (ExcludeAdditional && !string.IsNullOrWhiteSpace(ExcludeAdditionalString))
                        {
                            // Append it to the list
                            foreach (var c in ExcludeAdditionalString)
                            {
                                if (!chars.Contains(c))
                                {
                                    chars += c;
                                }
                            }
                        }
                    }

                    // make sure its escaped
                    chars = chars.Replace("\\", @"\\").Replace("\"", @"\""").Replace("'", @"\'");
                    finalExpr = $"GExcludeCharacters({finalExpr}, \"{chars}\")";
                }

                // Wrap with FST - global level
                if (LimitLength && MaxLength > 0)
                {
                    // The length limit is the last wrapper, so the cut applies to the fully
                    // processed value; MaxLength 20 gives GFirst(...,20).
                    finalExpr = $"GFirst({finalExpr},{MaxLength})";
                }

                // Return expression
                result = $"{{{{{finalExpr}}}}}~@~{string.Join(",", genPropTable)}";
            }
            else if (type == GeneretionExpressionOutputType.Powershell)
            {
                // PowerShell output follows the same wrapping order with PS-prefixed calls and $_
                // property access, and is returned as a script block {...} with no property list
                // after it. Property names go through FixPropertyName, so names with spaces are
                // quoted.
                var genPropTable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var finalExpr = string.Empty;
                var tokensExpr = new List<string>();
                foreach (var token in Tokens)
                {
                    var tmpExpr = string.Empty;
                    var exprSb = new StringBuilder();
                    if (token.Type == TokenType.Property)
                    {
                        // Example: Display Name becomes $_.'Display Name'. Text literals double
                        // single quotes instead, so O'Neil becomes 'O''Neil'.
                        exprSb.Append($"$_.{FixPropertyName(token.Property)}");
                        genPropTable.Add(FixPropertyName(token.Property));
                    }
                    else if (token.Type == TokenType.Text)
                    {
                        exprSb.AppendFormat("'{0}'", token.Text.Replace("'", "''"));
                    }
                    else if (token.Type == TokenType.Random)
                    {
                        // The exclusion set is merged as in the GpoIni branch. It is then rendered
                        // as a PowerShell array of single-character literals rather than an
                        // escaped string.
                        var tmpRandom = "";
                        var caseOpt = CaseConversion.None;
                        if (ExcludeCharAction != ExcludeChars.None || token.ExcludeCharAction != ExcludeChars.None)
                        {
                            // Policy settings
                            if (ExcludeCharAction != ExcludeChars.None)
                            {
                                if (ExcludeCharAction == ExcludeChars.Custom)
                                {
                                    tmpRandom = ExcludeCharsString;
                                }

                                if (ExcludeCharAction == ExcludeChars.SamAccountNameUpn)
                                {
                                    tmpRandom = samExclude;
                                    if (ExcludeAdditional && !string.IsNullOrWhiteSpace(ExcludeAdditionalString))
                                    {
                                        // Append it to the list
                                        foreach (var c in ExcludeAdditionalString)
                                        {
                                            if (!tmpRandom.Contains(c))
                                            {
                                                tmpRandom += c;
                                            }
                                        }
                                    }
                                }
                            }

                            // Token settings
                            if (token.ExcludeCharAction != ExcludeChars.None)
                            {
                                if (token.ExcludeCharAction == ExcludeChars.Custom && !string.IsNullOrEmpty(token.ExcludeCharsString))
                                {
                                    foreach (var c in token.ExcludeCharsString)
                                    {
                                        if (!tmpRandom.Contains(c))
                                        {
                                            tmpRandom += c;
                                        }
                                    }
                                }

                                if (token.ExcludeCharAction == ExcludeChars.SamAccountNameUpn)
                                {
                                    // Add the exc chars to the list
                                    foreach (var c in upnExclude)
                                    {
                                        if (!tmpRandom.Contains(c))
                                        {
                                            tmpRandom += c;
                                        }
                                    }

                                    if (token.ExcludeAdditional && !string.IsNullOrWhiteSpace(token.ExcludeAdditionalString))
                                    {
                                        // Append it to the list
                                        foreach (var c in token.ExcludeAdditionalString)
                                        {
                                            if (!tmpRandom.Contains(c))
                                            {
                                                tmpRandom += c;
                                            }
                                        }
                                    }
                                }
                            }

                            // Convert to ps array notation
                            tmpRandom = ConvertToPSExcludeList(tmpRandom, string.Empty);

                            // Convert case
                            if (CaseOperation != CaseConversion.None)
                            {
                                // The rule-level case again wins over the token's own.
                                caseOpt = CaseOperation;
                            }
                            else if (token.CaseOperation != CaseConversion.None)
                            {
                                caseOpt = token.CaseOperation;
                            }
                        }

                        // Example: 4 random characters avoiding x and y render as (PSGetRandom (4)
                        // @('x','y') (n)), where n is the integer of caseOpt. With no exclusion
                        // the array is @().
                        exprSb.AppendFormat(@"(PSGetRandom ({0}) @({1}) ({2}))", token.CharsNumber,
                            tmpRandom, (int)caseOpt);
                    }

                    if (token.AppendText && !string.IsNullOrEmpty(token.TailText))
                    {
                        // Tail text doubles single quotes. Condition properties get the $_.
                        // prefix, and #Name# possible values become ($_.Name) reads rather than
                        // being collected. Example: sn with tail x and OnePropertyHasSet on mail
                        // gives ($_.sn+(PSReturnByCondition @($_.mail) 'x' 1 @())).
                        var conditionExpr = $"'{token.TailText.Replace("'", "''")}'";
                        if (token.AppendTextCondition != TokenCondition.None && token.AppendPropertiesConditionList.Count > 0)
                        {
                            // Convert to number
                            int condNum = 0;
                            // Uses the same numbering as the GpoIni branch.
                            if (token.AppendTextCondition == TokenCondition.OnePropertyHasSet)
                            {
                                condNum = 1;
                            }

                            if (token.AppendTextCondition == TokenCondition.AllPropertiesEmpty)
                            {
                                condNum = 2;
                            }

                            if (token.AppendTextCondition == TokenCondition.PropertyEqualsValue)
                            {
                                condNum = 3;
                            }

                            if (token.AppendTextCondition == TokenCondition.PropertyNotEqualsValue)
                            {
                                condNum = 4;
                            }

                            string possibleValueStr = string.Empty;
                            var possibleGenerationPropName = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            possibleValueStr = GetEscapedPossibleValue(token.AppendPropertyPossibleValues, true, ref possibleGenerationPropName);
                            // Construct element expression
                            conditionExpr =
                                $"(PSReturnByCondition @({string.Join(",", ConvertoPSTokenProperty(token.AppendPropertiesConditionList))}) {conditionExpr} {condNum} @({possibleValueStr}))";
                        }

                        exprSb.AppendFormat(@"+{0}", conditionExpr);

                        tmpExpr = $"({exprSb})";
                    }
                    else
                    {
                        // Append condition expression
                        tmpExpr = exprSb.ToString();
                    }

                    // Exclude characters - token level
                    if (token.ExcludeCharAction != ExcludeChars.None && token.Type != TokenType.Random)
                    {
                        // For SamAccountNameUpn the additional characters go to
                        // ConvertToPSExcludeList as its second string; for Custom only
                        // ExcludeCharsString is used. Example: Custom ab gives
                        // (PSExcludeCharacters (...)  @('a','b')).
                        var chars = token.ExcludeCharsString;
                        if (token.ExcludeCharAction == ExcludeChars.SamAccountNameUpn)
                        {
                            chars = upnExclude;
                        }

                        // Convert to ps array
                        chars = ConvertToPSExcludeList(chars,
                            token.ExcludeCharAction == ExcludeChars.SamAccountNameUpn && token.ExcludeAdditional &&
                            !string.IsNullOrWhiteSpace(token.ExcludeAdditionalString)
                                ? token.ExcludeAdditionalString
                                : string.Empty);

                        tmpExpr = $"(PSExcludeCharacters ({tmpExpr})  @({chars}))";
                    }

                    if (token.Operation != TokenOperation.None)
                    {
                        // Example: Left with CharsNumber 1 on givenName gives (PSFirst
                        // ($_.givenName) 1).
                        tmpExpr = $"({(token.Operation == TokenOperation.Left ? "PSFirst" : "PSLast")} ({tmpExpr}) {token.CharsNumber})";
                    }

                    // Convert case of token
                    if (token.CaseOperation != CaseConversion.None)
                    {
                        // Case uses the string methods ToLower() and ToUpper() on the
                        // parenthesized value rather than a helper function.
                        tmpExpr = $"(({tmpExpr}).{(token.CaseOperation == CaseConversion.MakeLower ? "ToLower()" : "ToUpper()")})";
                    }

                    // At last append any conditional expression
                    if (token.Condition != TokenCondition.None && token.PropertiesConditionList.Count > 0)
                    {
                        // Convert to number
                        int condNum = 0;
                        if (token.Condition == TokenCondition.OnePropertyHasSet)
                        {
                            condNum = 1;
                        }

                        if (token.Condition == TokenCondition.AllPropertiesEmpty)
                        {
                            condNum = 2;
                        }

                        if (token.Condition == TokenCondition.PropertyEqualsValue)
                        {
                            condNum = 3;
                        }

                        if (token.Condition == TokenCondition.PropertyNotEqualsValue)
                        {
                            condNum = 4;
                        }

                        string possibleValueStr = string.Empty;
                        var possibleGenerationPropName = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // Possible values are rendered for PowerShell, so #Name# lines become
                        // ($_.Name) reads and literals double their quotes.
                        possibleValueStr = GetEscapedPossibleValue(token.PropertyPossibleValues, true, ref possibleGenerationPropName);
                        // Construct element expression
                        tmpExpr =
                            $"(PSReturnByCondition @({string.Join(",", ConvertoPSTokenProperty(token.PropertiesConditionList))}) {tmpExpr} {condNum} @({possibleValueStr}))";
                    }

                    // Appending expr
                    tokensExpr.Add(tmpExpr);
                }

                {
                    // Wrap with PS_JOINCH
                    var sFormat = "(PSJoinByCharF @({0}) '')";
                    // Example: CustomChar with JoinChar - and tokens $_.givenName and $_.sn gives
                    // (PSJoinByCharF @($_.givenName,$_.sn) '-').
                    if (TokenJoinMethod == TokenJoinMethods.WithSpace)
                    {
                        sFormat = "(PSJoinByCharF @({0}) ' ')";
                    }

                    if (TokenJoinMethod == TokenJoinMethods.CustomChar && !string.IsNullOrWhiteSpace(JoinChar))
                    {
                        sFormat = $"(PSJoinByCharF @({{0}}) '{JoinChar}')";
                    }
                    finalExpr = string.Format(sFormat, string.Join(",", tokensExpr));
                }

                // Wrap with REMAP_CHARS - global level
                if (UseRemapChars && !string.IsNullOrWhiteSpace(RemapCharsString))
                {
                    // As in the GpoIni branch, single quotes are removed so the remap string stays
                    // inside its quoted argument.
                    finalExpr = $"(PSSubstituteCharacters ({finalExpr}) '{RemapCharsString.Replace("'", "")}')";
                }

                // Convert case
                if (CaseOperation != CaseConversion.None)
                {
                    finalExpr = $"({finalExpr}).{(CaseOperation == CaseConversion.MakeLower ? "ToLower()" : "ToUpper()")}";
                }

                // Wrap with EXC
                if (ExcludeCharAction != ExcludeChars.None)
                {
                    // For SamAccountNameUpn, ExcludeAdditionalString is passed separately as the
                    // second list, and ConvertToPSExcludeList appends it after the built-in
                    // characters.
                    var chars = ExcludeCharsString;
                    if (ExcludeCharAction == ExcludeChars.SamAccountNameUpn)
                    {
                        chars = upnExclude;
                    }

                    // Convert to powershell
                    chars = ConvertToPSExcludeList(chars,
                        ExcludeCharAction == ExcludeChars.SamAccountNameUpn && ExcludeAdditional &&
                        !string.IsNullOrWhiteSpace(ExcludeAdditionalString)
                            ? ExcludeAdditionalString
                            : string.Empty);
                    finalExpr = $"(PSExcludeCharacters ({finalExpr})  @({chars}))";
                }

                // Wrap with FST - global level
                if (LimitLength && MaxLength > 0)
                {
                    // Example: MaxLength 20 gives (PSFirst (...) 20).
                    finalExpr = $"(PSFirst ({finalExpr}) {MaxLength})";
                }

                // Append form tail prop
                if (AddPSTailFormProperty && !string.IsNullOrWhiteSpace(PSTailFormProperty))
                {
                    // The tail property is appended raw after the length limit, so it is not cut,
                    // case-converted or filtered, and its text must already be valid PowerShell
                    // inside the script block.
                    finalExpr += $" + {PSTailFormProperty}";
                }

                // Return expression
                result = $"{{{finalExpr}}}";
            }
            else
            {
                // Only GpoIni and Powershell are handled, so any other output type throws here.
                throw new NotImplementedException();
            }

            return result;
        }
    }
}

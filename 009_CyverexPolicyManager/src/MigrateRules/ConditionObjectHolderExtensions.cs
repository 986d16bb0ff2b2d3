/*
 * Renders a ConditionObjectHolder's condition items as PowerShell-style comparison text and lets
 * callers append AND-linked groups. ToResultRuleString walks the items in order, skipping items
 * that lack an operator or have neither a field nor a manual value. For each remaining item it
 * writes the operand, the operator and a possibly quoted value, then -and or -or from the item's
 * LinkWithNext unless no later item is written. Consecutive items sharing a non-empty GroupId are
 * wrapped in one pair of parentheses. The WhereObjectSyntax branch writes operands as $_
 * properties inside braces; the filter branch writes them bare, inside braces or single quotes.
 * AddAndGroup keeps PsSetValue in step by re-rendering after every append.
 */
using Cyverex.PolicyManager.Common.SharedResources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Cyverex.PolicyManager.MigrateRules
{
    internal static class ConditionObjectHolderExtensions
    {
        /// <summary>
        /// Selects the output shape: WhereObjectSyntax gives a script block over $_ properties,
        /// while the two filter formats give bare operands wrapped in braces or single quotes.
        /// </summary>
        internal enum ResultRuleStringFormat
        {
            WhereObjectSyntax,
            FilterSyntax,
            FilterSyntaxBrace
        }

        /// <summary>
        /// Values left unquoted by the brace format's variable quoting, matched case-insensitively.
        /// </summary>
        private static List<string> QuoteVariablesExceptListTokrens = new List<string> { "$True", "$False", "$Null" };

        /// <summary>
        /// Appends the items as one group linked to the existing conditions by And, then rebuilds
        /// PsSetValue in brace filter format with no operand or variable quoting.
        /// </summary>
        internal static void AddAndGroup(this ConditionObjectHolder condition, params ConditionItem[] items)
        {
            // Only two or more items share a new group id; a single item stays ungrouped with
            // Guid.Empty, so the renderers put no group parentheses around it.
            var groupId = items.Count() > 1 ? Guid.NewGuid() : Guid.Empty;

            var lastItem = condition.ConditionItems?.LastOrDefault();

            if (lastItem is not null)
            {
                // Only the previous last item gets the And link; links between the new items keep
                // whatever each item already had.
                lastItem.LinkWithNext = LinkType.And;
            }

            condition.ConditionItems ??= new List<ConditionItem>();
            // The Select sets the group id on the passed objects themselves, so the caller's items
            // carry it too.
            condition.ConditionItems.AddRange(items.Select(a => { a.GroupId = groupId; return a; }));

            condition.PsSetValue = condition.ToResultRuleString(ResultRuleStringFormat.FilterSyntaxBrace, false, false);
        }

        /// <summary>
        /// An item is written when it names a field (or a manual value) and an operator; the rule strings skip the others.
        /// </summary>
        private static bool IsWritten(ConditionItem item)
        {
            return (!string.IsNullOrWhiteSpace(item.Field) || !string.IsNullOrWhiteSpace(item.FieldManualValue)) && !string.IsNullOrWhiteSpace(item.Operator);
        }

        // https://learn.microsoft.com/en-us/powershell/module/microsoft.powershell.core/where-object?view=powershell-7.4
        // https://learn.microsoft.com/en-us/powershell/module/microsoft.powershell.core/about/about_comparison_operators?view=powershell-7.4

        internal static string ToResultRuleString(this ConditionObjectHolder condition, ResultRuleStringFormat ruleStringFormat, bool quoteLeftOperand, bool quoteVariablesExceptList)
        {
            var ruleString = new StringBuilder();

            // A null holder or null item list renders as just the empty wrapper, such as {} or ''.
            var conditionItems = condition?.ConditionItems ?? new List<ConditionItem>();

            if (ruleStringFormat == ResultRuleStringFormat.WhereObjectSyntax)
            {
                ruleString.Append("{");

                var hasGroup = false;
                var groupId = Guid.Empty;
                // Items with no field or no operator are skipped. isLast is true when no later item
                // will be written, so skipped trailing items add no link or open parenthesis.
                for (var i = 0; i < conditionItems.Count(); i++)
                {
                    var item = conditionItems[i];

                    if (string.IsNullOrWhiteSpace(item.Field) && string.IsNullOrWhiteSpace(item.FieldManualValue))
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(item.Operator))
                    {
                        continue;
                    }

                    var isLast = !conditionItems.Skip(i + 1).Any(IsWritten);

                    var hasItemGroup = item.GroupId != Guid.Empty;

                    // A group parenthesis opens at the first written item of a group and stays
                    // open until the closing check below.
                    if (hasItemGroup && !hasGroup)
                    {
                        hasGroup = true;
                        groupId = item.GroupId;
                        ruleString.Append("(");
                    }

                    if (!string.IsNullOrWhiteSpace(item.Field))
                    {
                        // quote all field aliases
                        var isPropertyManualValue = item.Field.Trim().StartsWith("$") || item.Field.Trim().StartsWith("@(") || item.Field.Trim().StartsWith("(") || item.Field.Trim().StartsWith("[");
                        var field = item.Field;
                        if (!isPropertyManualValue)
                        {
                            if (field.IndexOf(' ') != -1 || field.IndexOf('-') != -1 || field.IndexOf('/') != -1)
                            {
                                field = field.Trim().Trim('\"');
                                field = $"\"{field}\"";
                            }
                        }

                        ruleString.Append(string.Format("{0}{1}", isPropertyManualValue ? string.Empty : "$_.", field));
                    }
                    else
                    {
                        // quote property manual values
                        var isPropertyManualValue = item.FieldManualValue.Trim().StartsWith("$") || item.FieldManualValue.Trim().StartsWith("@(") || item.FieldManualValue.Trim().StartsWith("(") || item.FieldManualValue.Trim().StartsWith("[");
                        var field = item.FieldManualValue;
                        if (!isPropertyManualValue)
                        {
                            if (field.IndexOf(' ') != -1 || field.IndexOf('-') != -1 || field.IndexOf('/') != -1)
                            {
                                field = field.Trim().Trim('\"');
                                field = $"\"{field}\"";
                            }
                        }

                        ruleString.Append(string.Format("{0}{1}", isPropertyManualValue ? string.Empty : "$_.", field));
                    }
                    ruleString.Append($" {item.Operator} ");

                    string value = item.Value ?? "";

                    // The value is quoted unless it is blank, starts with a double quote, $ or @(,
                    // ends with a double quote, or the operator is -ge, -gt, -lt or -le; so Sales
                    // with -eq becomes "Sales" while 10 with -gt stays 10.
                    if (!string.IsNullOrWhiteSpace(item.Value) && !item.Value.StartsWith("\"") && !item.Value.StartsWith("$") && !item.Value.StartsWith("@(") &&
                          !item.Value.EndsWith("\"") && !(item.Operator == "-ge") && !(item.Operator == "-gt") &&
                          !(item.Operator == "-lt") && !(item.Operator == "-le"))
                    {
                        value = string.Format("\"{0}\"", item.Value);
                    }

                    ruleString.Append(value);

                    var nextIsDifferentGroup = false;
                    if (!isLast && hasGroup)
                    {
                        // Compares with the next item in the list even if that item will be
                        // skipped; a different group id closes the open group.
                        nextIsDifferentGroup = conditionItems[i + 1].GroupId != groupId;
                    }

                    // Example: A and B grouped, C ungrouped, A and B linked with And, with values
                    // x, y, z and -eq, yields {($_.A -eq "x" -and $_.B -eq "y") -and $_.C -eq
                    // "z"}.
                    if ((hasItemGroup && isLast) || nextIsDifferentGroup)
                    {
                        ruleString.Append(")");
                        hasGroup = false;
                    }

                    if (!isLast)
                    {
                        // Any link value other than And is written as -or.
                        ruleString.Append($" {(item.LinkWithNext == LinkType.And ? "-and" : "-or")} ");
                    }
                }

                ruleString.Append("}");

                return ruleString.ToString();
            }
            else
            {
                // ConditionObjectHolderExtensions.ResultRuleStringFormat.FilterSyntax are same as ConditionObjectHolderExtensions.ResultRuleStringFormat.FilterSyntaxBrace
                var isFormatBrace = ruleStringFormat == ResultRuleStringFormat.FilterSyntaxBrace;

                // The brace format wraps the whole expression in {}, the other filter format in
                // single quotes.
                if (isFormatBrace)
                {
                    ruleString.Append("{");
                }
                else
                {
                    ruleString.Append("'");
                }

                var hasGroup = false;
                var groupId = Guid.Empty;
                for (var i = 0; i < conditionItems.Count(); i++)
                {
                    var item = conditionItems[i];
                    if (string.IsNullOrWhiteSpace(item.Field) && string.IsNullOrWhiteSpace(item.FieldManualValue))
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(item.Operator))
                    {
                        continue;
                    }

                    var isLast = !conditionItems.Skip(i + 1).Any(IsWritten);

                    var hasItemGroup = item.GroupId != Guid.Empty;
                    if (hasItemGroup && !hasGroup)
                    {
                        hasGroup = true;
                        groupId = item.GroupId;
                        ruleString.Append("(");
                    }

                    // Count includes items skipped above, so each written item gets its own
                    // parentheses whenever the list holds more than one item of any kind.
                    if (conditionItems.Count > 1)
                    {
                        ruleString.Append("(");
                    }

                    if (!string.IsNullOrWhiteSpace(item.Field))
                    {
                        // quoteLeftOperand wraps the field or manual value in double quotes
                        // exactly as given, with no $_ prefix and no trimming.
                        if (quoteLeftOperand)
                        {
                            ruleString.Append($"\"{item.Field}\"");
                        }
                        else
                        {
                            ruleString.Append($"{item.Field}");
                        }
                    }
                    else
                    {
                        if (quoteLeftOperand)
                        {
                            ruleString.Append($"\"{item.FieldManualValue}\"");
                        }
                        else
                        {
                            ruleString.Append($"{item.FieldManualValue}");
                        }
                    }
                    ruleString.Append($" {item.Operator} ");

                    string value = item.Value ?? "";

                    if (!string.IsNullOrWhiteSpace(item.Value) && !item.Value.StartsWith("\"") && !item.Value.StartsWith("$") && !item.Value.StartsWith("@(") &&
                        !item.Value.EndsWith("\"") && !(item.Operator == "-ge") && !(item.Operator == "-gt") &&
                        !(item.Operator == "-lt") && !(item.Operator == "-le"))
                    {
                        value = string.Format("\"{0}\"", item.Value);
                    }

                    // Only in brace format with quoteVariablesExceptList: a value starting with $
                    // that is not $True, $False or $Null is quoted, so $limit becomes "$limit"
                    // while $null stays as is.
                    if (isFormatBrace && quoteVariablesExceptList)
                    {
                        var containsValue = QuoteVariablesExceptListTokrens.Contains(value, StringComparer.OrdinalIgnoreCase);
                        if (!containsValue && value.StartsWith("$"))
                        {
                            value = $"\"{value}\"";
                        }
                    }

                    ruleString.Append(value);

                    var nextIsDifferentGroup = false;
                    if (!isLast && hasGroup)
                    {
                        nextIsDifferentGroup = conditionItems[i + 1].GroupId != groupId;
                    }

                    if (conditionItems.Count > 1)
                    {
                        ruleString.Append(")");
                    }

                    // When you group multiple filter expressions, you must enclose each expression in  parentheses
                    // and enclose all of the filter expressions in braces.
                    if ((hasItemGroup && isLast) || nextIsDifferentGroup)
                    {
                        // The group close follows the item's own parenthesis; brace format with A
                        // and B grouped and linked by And yields {((A -eq "x") -and (B -eq "y"))}.
                        ruleString.Append(")");
                        hasGroup = false;
                    }

                    if (!isLast)
                    {
                        ruleString.Append($" {(item.LinkWithNext == LinkType.And ? "-and" : "-or")} ");
                    }
                }

                if (isFormatBrace)
                {
                    ruleString.Append("}");
                }
                else
                {
                    ruleString.Append("'");
                }

                return ruleString.ToString();
            }
        }
    }
}

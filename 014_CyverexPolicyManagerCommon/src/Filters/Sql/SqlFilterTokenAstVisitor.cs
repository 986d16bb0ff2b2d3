/*
 * Walks a PowerShell syntax tree and flattens a filter expression into an ordered list of tokens:
 * operator and parenthesis tokens by kind, literal text tokens for constants and strings, and
 * expression-text tokens for variables and member access. Binary, unary and parenthesized nodes
 * emit their own tokens and visit their children by hand, so the output keeps infix order, and
 * then return SkipChildren so the walker does not visit those children again. Command and pipeline
 * nodes return Continue, which lets the walker descend into their elements in source order; this
 * is how command-mode input such as Name -eq 'x' becomes a column, an operator and a value. Most
 * other node kinds throw NotSupportedException, while an operator or parameter with no mapping
 * throws ConvertAstToSqlException with its position. Tokens build up in one list, which callers
 * read through Tokens after the walk.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation.Language;

namespace Cyverex.PolicyManager.Common.Filters.Sql
{
    /// <summary>
    /// PowerShell's AstVisitor that translates expression tokens to SqlFilterTokens.
    /// </summary>
    internal class SqlFilterTokenAstVisitor
        : AstVisitor2
    {
        /// <summary>
        /// Initializes a new instance of <see cref="SqlFilterTokenAstVisitor"/>.
        /// </summary>
        public SqlFilterTokenAstVisitor()
        {
        }

        /// <summary>
        /// Storage of the generated tokens.
        /// </summary>
        private readonly List<SqlFilterToken> tokens = new List<SqlFilterToken>();

        /// <summary>
        /// Returns the generated tokens.
        /// </summary>
        public IEnumerable<SqlFilterToken> Tokens
        {
            // Exposes the live list rather than a snapshot. The list is never cleared, so a second
            // Visit on the same instance appends to the tokens from the first walk. After an
            // exception, the list holds whatever was emitted before the throw.
            get { return this.tokens; }
        }

        /// <summary>
        /// Shared failure path for operators and parameters this visitor cannot map. It always
        /// throws, so no caller continues past it.
        /// </summary>
        private static void UnexpectedToken(Ast ast)
        {
            // The extent's start line and column locate the offending node within the parsed
            // filter text. For example, the error can point at the -match in Name -match 'x'.
            throw new ConvertAstToSqlException(ast.Extent.StartLineNumber, ast.Extent.StartColumnNumber);
        }

        /// <summary>
        /// Wraps a value in single quotes and doubles each embedded single quote, following SQL
        /// string-literal escaping, so the value it's becomes 'it''s'.
        /// </summary>
        private static string QuoteSqlString(string value)
        {
            // A null value is treated as an empty string, which gives a pair of quotes with
            // nothing between them instead of a failure.
            return "'" + (value ?? String.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Formats a non-string constant as SQL literal text. It chooses the format by the node's
        /// static type rather than by the runtime value, and the bool result is the caller's
        /// success check.
        /// </summary>
        private bool AddLiteral(object value, Type type)
        {
            // Dates are written in the round-trip "o" format and wrapped in quotes. This keeps
            // full precision and any kind or offset information in a culture-independent shape.
            if (type == typeof(DateTime))
            {
                // The value is unboxed according to the static type, so it must actually be a
                // DateTime or the cast throws.
                DateTime date = (DateTime)value;
                tokens.Add(new StringSqlFilterToken("'" + date.ToString("o") + "'"));
            }
            else if (type == typeof(byte[]))
            {
                byte[] b = (byte[])value;
                // Byte arrays become a hex binary literal. For bytes 10 and 255, BitConverter
                // gives 0A-FF, the dashes are stripped, and the result is 0x0AFF. An empty array
                // yields just 0x.
                tokens.Add(new StringSqlFilterToken("0x" + BitConverter.ToString(b).Replace("-", String.Empty)));
            }
            else
            {
                // Everything else, mainly numbers, is formatted with the invariant culture so
                // decimals always use a dot. For example, 1.5 stays 1.5 even where the current
                // culture would write 1,5. The text is emitted unquoted.
                tokens.Add(new StringSqlFilterToken(String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", value)));
            }

            return true;
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitBaseCtorInvokeMemberExpression(BaseCtorInvokeMemberExpressionAst baseCtorInvokeMemberExpressionAst)
        {
            // This and the other class-related node kinds are rejected by node type alone with
            // NotSupportedException. That exception carries no position, unlike the
            // ConvertAstToSqlException raised for operators that cannot be mapped.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitConfigurationDefinition(ConfigurationDefinitionAst configurationDefinitionAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitDynamicKeywordStatement(DynamicKeywordStatementAst dynamicKeywordStatementAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitFunctionMember(FunctionMemberAst functionMemberAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitPropertyMember(PropertyMemberAst propertyMemberAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitTypeDefinition(TypeDefinitionAst typeDefinitionAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitUsingStatement(UsingStatementAst usingStatementAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitArrayExpression(ArrayExpressionAst arrayExpressionAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitArrayLiteral(ArrayLiteralAst arrayLiteralAst)
        {
            // A comma list such as 1,2 lands here and throws, so comma lists are rejected as
            // operands.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitAssignmentStatement(AssignmentStatementAst assignmentStatementAst)
        {
            // An assignment such as $x = 1 throws; a filter may only be an expression or a
            // command-mode comparison.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitAttribute(AttributeAst attributeAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitAttributedExpression(AttributedExpressionAst attributedExpressionAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sql Binary expressions.
        /// </summary>
        public override AstVisitAction VisitBinaryExpression(BinaryExpressionAst binaryExpressionAst)
        {
            // The left operand is visited first so its tokens come before the operator, giving
            // infix output: $a.Size -gt 10 yields $a.Size, Gt, 10. Because this runs before the
            // operator check, an operator with no mapping throws only after the left operand's
            // tokens are already in the list.
            if (binaryExpressionAst.Left != null)
            {
                binaryExpressionAst.Left.Visit(this);
            }

            // Invalid stands for "no mapping found" and is tested once the switch has run.
            SqlFilterTokenKind tokenKind = SqlFilterTokenKind.Invalid;

            switch (binaryExpressionAst.Operator)
            {
                case TokenKind.And:
                    tokenKind = SqlFilterTokenKind.And;
                    break;
                case TokenKind.Or:
                    tokenKind = SqlFilterTokenKind.Or;
                    break;
                case TokenKind.Ilike:
                case TokenKind.Clike:
                    tokenKind = SqlFilterTokenKind.Like;
                    break;
                case TokenKind.Inotlike:
                case TokenKind.Cnotlike:
                    tokenKind = SqlFilterTokenKind.NotLike;
                    break;
                case TokenKind.Ceq:
                case TokenKind.Ieq:
                    tokenKind = SqlFilterTokenKind.Eq;
                    break;
                case TokenKind.Cne:
                case TokenKind.Ine:
                    tokenKind = SqlFilterTokenKind.Ne;
                    break;
                case TokenKind.Cge:
                case TokenKind.Ige:
                    tokenKind = SqlFilterTokenKind.Ge;
                    break;
                case TokenKind.Cgt:
                case TokenKind.Igt:
                    tokenKind = SqlFilterTokenKind.Gt;
                    break;
                case TokenKind.Cle:
                case TokenKind.Ile:
                    tokenKind = SqlFilterTokenKind.Le;
                    break;
                case TokenKind.Clt:
                case TokenKind.Ilt:
                    tokenKind = SqlFilterTokenKind.Lt;
                    break;
                // Operators with no mapping, such as -match, -in, -contains or arithmetic like +,
                // keep Invalid and are rejected below.
                default:
                    {
                        break;
                    }
            }

            if (tokenKind == SqlFilterTokenKind.Invalid)
            {
                // This throws, so an Invalid operator token is never added to the list.
                UnexpectedToken(binaryExpressionAst);
            }

            tokens.Add(new SqlFilterToken(tokenKind));

            if (binaryExpressionAst.Right != null)
            {
                binaryExpressionAst.Right.Visit(this);
            }

            // The children were already visited by hand above. Returning Continue would make the
            // walker visit them again and duplicate the operand tokens.
            return AstVisitAction.SkipChildren;
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitBlockStatement(BlockStatementAst blockStatementAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitBreakStatement(BreakStatementAst breakStatementAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitCatchClause(CatchClauseAst catchClauseAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Commands are visited through their elements.
        /// </summary>
        public override AstVisitAction VisitCommand(CommandAst commandAst)
        {
            // In command mode the walker visits the command's elements in source order. For Name
            // -like 'a%' that is a bareword, a parameter and a quoted string, producing Name,
            // Like, 'a%'.
            return AstVisitAction.Continue;
        }

        /// <summary>
        /// Command expressions are visited through their expression.
        /// </summary>
        public override AstVisitAction VisitCommandExpression(CommandExpressionAst commandExpressionAst)
        {
            // Only the wrapped expression carries tokens, so the walker is left to descend into
            // it. Any redirection attached to the command reaches a visitor that throws.
            return AstVisitAction.Continue;
        }

        /// <summary>
        /// SqlServer Command parameters.
        /// </summary>
        public override AstVisitAction VisitCommandParameter(CommandParameterAst commandParameterAst)
        {
            // Command-mode operators arrive as parameter names without the dash and are matched
            // case-insensitively, so -EQ, -ieq and -ceq all give Eq.
            SqlFilterTokenKind tokenKind = SqlFilterTokenKind.Invalid;

            if (StringComparer.OrdinalIgnoreCase.Equals("eq", commandParameterAst.ParameterName) ||
                     StringComparer.OrdinalIgnoreCase.Equals("ieq", commandParameterAst.ParameterName) ||
                     StringComparer.OrdinalIgnoreCase.Equals("ceq", commandParameterAst.ParameterName))
            {
                tokenKind = SqlFilterTokenKind.Eq;
            }
            else if (StringComparer.OrdinalIgnoreCase.Equals("ne", commandParameterAst.ParameterName))
            {
                tokenKind = SqlFilterTokenKind.Ne;
            }
            else if (StringComparer.OrdinalIgnoreCase.Equals("lt", commandParameterAst.ParameterName))
            {
                tokenKind = SqlFilterTokenKind.Lt;
            }
            else if (StringComparer.OrdinalIgnoreCase.Equals("le", commandParameterAst.ParameterName))
            {
                tokenKind = SqlFilterTokenKind.Le;
            }
            else if (StringComparer.OrdinalIgnoreCase.Equals("gt", commandParameterAst.ParameterName))
            {
                tokenKind = SqlFilterTokenKind.Gt;
            }
            else if (StringComparer.OrdinalIgnoreCase.Equals("ge", commandParameterAst.ParameterName))
            {
                tokenKind = SqlFilterTokenKind.Ge;
            }
            else if (StringComparer.OrdinalIgnoreCase.Equals("like", commandParameterAst.ParameterName) ||
                     StringComparer.OrdinalIgnoreCase.Equals("ilike", commandParameterAst.ParameterName) ||
                     StringComparer.OrdinalIgnoreCase.Equals("clike", commandParameterAst.ParameterName))
            {
                tokenKind = SqlFilterTokenKind.Like;
            }
            else if (StringComparer.OrdinalIgnoreCase.Equals("notlike", commandParameterAst.ParameterName) ||
                     StringComparer.OrdinalIgnoreCase.Equals("inotlike", commandParameterAst.ParameterName) ||
                     StringComparer.OrdinalIgnoreCase.Equals("cnotlike", commandParameterAst.ParameterName))
            {
                tokenKind = SqlFilterTokenKind.NotLike;
            }
            else if (StringComparer.OrdinalIgnoreCase.Equals("not", commandParameterAst.ParameterName))
            {
                tokenKind = SqlFilterTokenKind.Not;
            }
            else if (StringComparer.OrdinalIgnoreCase.Equals("and", commandParameterAst.ParameterName))
            {
                tokenKind = SqlFilterTokenKind.And;
            }
            else if (StringComparer.OrdinalIgnoreCase.Equals("or", commandParameterAst.ParameterName))
            {
                tokenKind = SqlFilterTokenKind.Or;
            }
            else if (StringComparer.OrdinalIgnoreCase.Equals("is", commandParameterAst.ParameterName))
            {
                // The names is and isnot are accepted only in command mode. The same operators
                // written in expression mode fall into the Invalid case of VisitBinaryExpression.
                tokenKind = SqlFilterTokenKind.Is;
            }
            else if (StringComparer.OrdinalIgnoreCase.Equals("isnot", commandParameterAst.ParameterName))
            {
                tokenKind = SqlFilterTokenKind.IsNot;
            }

            if (tokenKind == SqlFilterTokenKind.Invalid)
            {
                // A parameter with no mapping, such as -contains, throws with the parameter's
                // position.
                UnexpectedToken(commandParameterAst);
            }

            tokens.Add(new SqlFilterToken(tokenKind));

            // Continue lets the walker visit an argument attached with a colon, as in -eq:5, so it
            // comes right after the operator token.
            return AstVisitAction.Continue;
        }

        /// <summary>
        /// Sql Constant expressions.
        /// </summary>
        public override AstVisitAction VisitConstantExpression(ConstantExpressionAst constantExpressionAst)
        {
            // String constants are dispatched to VisitStringConstantExpression instead, so this
            // method sees constants such as numbers.
            if (!AddLiteral(constantExpressionAst.Value, constantExpressionAst.StaticType))
            {
                UnexpectedToken(constantExpressionAst);
            }

            return AstVisitAction.Continue;
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitContinueStatement(ContinueStatementAst continueStatementAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitConvertExpression(ConvertExpressionAst convertExpressionAst)
        {
            // Casts such as [int]'5' throw here, so literals must be written in a form the parser
            // already types.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitDataStatement(DataStatementAst dataStatementAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitDoUntilStatement(DoUntilStatementAst doUntilStatementAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitDoWhileStatement(DoWhileStatementAst doWhileStatementAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitErrorExpression(ErrorExpressionAst errorExpressionAst)
        {
            // Input that fails to parse leaves error nodes, which throw NotSupportedException here
            // rather than a ConvertAstToSqlException with a position.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitErrorStatement(ErrorStatementAst errorStatementAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitExitStatement(ExitStatementAst exitStatementAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitExpandableStringExpression(ExpandableStringExpressionAst expandableStringExpressionAst)
        {
            // A double-quoted string containing $ or a subexpression parses as an expandable
            // string and throws. The same text without those parts stays a plain string constant
            // and is handled by VisitStringConstantExpression.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitFileRedirection(FileRedirectionAst redirectionAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitForEachStatement(ForEachStatementAst forEachStatementAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitForStatement(ForStatementAst forStatementAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitFunctionDefinition(FunctionDefinitionAst functionDefinitionAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitHashtable(HashtableAst hashtableAst)
        {
            // Hashtable literals such as @{ a = 1 } throw.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitIfStatement(IfStatementAst ifStmtAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitIndexExpression(IndexExpressionAst indexExpressionAst)
        {
            // Indexing such as $a[0] throws, even though member access on the same variable is
            // kept as text.
            throw new NotSupportedException();
        }

        /// <summary>
        /// PowerShell method calls, kept as expression text.
        /// </summary>
        public override AstVisitAction VisitInvokeMemberExpression(InvokeMemberExpressionAst methodCallAst)
        {
            // The whole call, arguments included, is kept as its source text, so $x.ToUpper()
            // becomes one expression token. SkipChildren stops the walker from also emitting the
            // target variable and the arguments as separate tokens.
            tokens.Add(new PsExprToken(methodCallAst.ToString()));
            return AstVisitAction.SkipChildren;
        }

        /// <summary>
        /// PowerShell member access, kept as expression text.
        /// </summary>
        public override AstVisitAction VisitMemberExpression(MemberExpressionAst memberExpressionAst)
        {
            // Member access such as $item.Name becomes one expression token holding its source
            // text. Skipping children means the inner $item is not emitted a second time. It also
            // means a static access like [datetime]::Now never reaches the type-expression
            // visitor, which throws.
            tokens.Add(new PsExprToken(memberExpressionAst.ToString()));
            return AstVisitAction.SkipChildren;
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitMergingRedirection(MergingRedirectionAst redirectionAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitNamedAttributeArgument(NamedAttributeArgumentAst namedAttributeArgumentAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitNamedBlock(NamedBlockAst namedBlockAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitParamBlock(ParamBlockAst paramBlockAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitParameter(ParameterAst parameterAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Parenthesis.
        /// </summary>
        public override AstVisitAction VisitParenExpression(ParenExpressionAst parenExpressionAst)
        {
            // Parenthesis tokens surround the inner pipeline's tokens so grouping survives the
            // flattening: (Name -eq 'x') gives LParen, Name, Eq, 'x', RParen. The pipeline is
            // visited by hand between the two adds, and SkipChildren prevents a second visit.
            tokens.Add(new SqlFilterToken(SqlFilterTokenKind.LParen));
            parenExpressionAst.Pipeline.Visit(this);
            tokens.Add(new SqlFilterToken(SqlFilterTokenKind.RParen));

            return AstVisitAction.SkipChildren;
        }

        /// <summary>
        /// Pipelines are visited through their elements.
        /// </summary>
        public override AstVisitAction VisitPipeline(PipelineAst pipelineAst)
        {
            // The walker visits each element of the pipeline in order, and each element adds its
            // own tokens.
            return AstVisitAction.Continue;
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitReturnStatement(ReturnStatementAst returnStatementAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitScriptBlock(ScriptBlockAst scriptBlockAst)
        {
            // A complete parsed script block throws, and so do named blocks and statement blocks.
            // The walk therefore has to start at a pipeline or expression inside the parsed script
            // rather than at its root.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitScriptBlockExpression(ScriptBlockExpressionAst scriptBlockExpressionAst)
        {
            // A script block literal such as { $_ } throws.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitStatementBlock(StatementBlockAst statementBlockAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sql String literal.
        /// </summary>
        public override AstVisitAction VisitStringConstantExpression(StringConstantExpressionAst stringConstantExpressionAst)
        {
            // Bare words, like the Name in Name -eq 'x', are emitted unquoted so they act as
            // column names. Single- or double-quoted constants become SQL string literals: 'a''b'
            // in PowerShell has the value a'b and is emitted again as 'a''b'.
            if (stringConstantExpressionAst.StringConstantType == StringConstantType.BareWord)
            {
                tokens.Add(new StringSqlFilterToken(stringConstantExpressionAst.Value));
            }
            else
            {
                tokens.Add(new StringSqlFilterToken(QuoteSqlString(stringConstantExpressionAst.Value)));
            }

            return AstVisitAction.Continue;
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitSubExpression(SubExpressionAst subExpressionAst)
        {
            // Subexpressions written as $( ... ) throw.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitSwitchStatement(SwitchStatementAst switchStatementAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitThrowStatement(ThrowStatementAst throwStatementAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitTrap(TrapStatementAst trapStatementAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitTryStatement(TryStatementAst tryStatementAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitTypeConstraint(TypeConstraintAst typeConstraintAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitTypeExpression(TypeExpressionAst typeExpressionAst)
        {
            // A type literal such as [int] on its own throws. Inside a static member access it is
            // never reached, because VisitMemberExpression skips children.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sql Unary not expressions.
        /// </summary>
        public override AstVisitAction VisitUnaryExpression(UnaryExpressionAst unaryExpressionAst)
        {
            SqlFilterTokenKind tokenKind = SqlFilterTokenKind.Invalid;

            // Only -not is mapped. Any other unary token kind, such as a leading minus or -bnot,
            // keeps Invalid and throws with its position.
            if (unaryExpressionAst.TokenKind == TokenKind.Not)
            {
                tokenKind = SqlFilterTokenKind.Not;
            }

            if (tokenKind == SqlFilterTokenKind.Invalid)
            {
                UnexpectedToken(unaryExpressionAst);
            }

            // The Not token is emitted before the operand, giving prefix output: -not (Name -eq
            // 'x') yields Not, LParen, Name, Eq, 'x', RParen.
            tokens.Add(new SqlFilterToken(SqlFilterTokenKind.Not));

            if (unaryExpressionAst.Child != null)
            {
                unaryExpressionAst.Child.Visit(this);
            }

            // The child was already visited by hand above, so the walker must not descend into it
            // again.
            return AstVisitAction.SkipChildren;
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitUsingExpression(UsingExpressionAst usingExpressionAst)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// PowerShell variables, kept as expression text.
        /// </summary>
        public override AstVisitAction VisitVariableExpression(VariableExpressionAst variableExpressionAst)
        {
            // Variables are kept as PowerShell text rebuilt from the path with a leading $, so
            // $limit becomes the expression token $limit, and a drive or scope prefix, as in
            // $env:Path, is carried along. $null, $true and $false are variables in PowerShell, so
            // they arrive here as expression tokens, not SQL literals.
            tokens.Add(new PsExprToken("$" + variableExpressionAst.VariablePath.ToString()));
            return AstVisitAction.Continue;
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override AstVisitAction VisitWhileStatement(WhileStatementAst whileStatementAst)
        {
            // Loop statements throw like the other statement kinds above.
            throw new NotSupportedException();
        }
    }
}

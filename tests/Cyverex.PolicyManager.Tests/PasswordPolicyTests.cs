using Cyverex.PolicyManager.Common.Filters.Oracle;
using Cyverex.PolicyManager.Common.Filters.Sql;
using Cyverex.PolicyManager.Common.PasswordPolicy;
using Xunit;

namespace Cyverex.PolicyManager.Tests
{
    public class PasswordPolicyTests
    {
        private static string Policy(System.Action<PasswordPolicy> change)
        {
            var policy = PasswordPolicy.GetDefault();
            change(policy);
            return policy.ToXml();
        }

        [Fact]
        public void Generated_password_meets_a_policy_with_minimums_of_every_class()
        {
            var xml = Policy(p =>
            {
                p.LengthAlphaNumericSettings.MinLength = 12;
                p.LengthAlphaNumericSettings.MustUppercaseCharacters.Enable = true;
                p.LengthAlphaNumericSettings.MustLowercaseCharacters.Enable = true;
                p.LengthAlphaNumericSettings.MustNumbers = new MustContainRule { Enable = true, Minimum = 3 };
                p.SpecialCharactersSettings.MustSymbols = new MustContainRule { Enable = true, Minimum = 2 };
                p.PatternsSettings.DoNotAllowRepeatingChars = true;
                p.PatternsSettings.DoNotAllowUserId = true;
            });
            var generator = new PasswordGeneratorValidator(xml) { UserId = "jsmith", FirstName = "John", LastName = "Smith" };

            var pwd = generator.Generate();

            Assert.Equal(12, pwd.Length);
            Assert.Empty(generator.Validate(pwd));
        }

        [Fact]
        public void Validate_refuses_a_short_password_holding_the_user_id_and_passes_all_when_the_policy_is_off()
        {
            var xml = Policy(p => p.PatternsSettings.DoNotAllowUserId = true);
            var generator = new PasswordGeneratorValidator(xml) { UserId = "jsmith" };

            var errors = generator.Validate("xjsmit1");

            Assert.Equal(2, errors.Count); // shorter than 8, and 5 characters of the user id in a row
            Assert.Empty(new PasswordGeneratorValidator(Policy(p => p.Enabled = false)).Validate("x"));
        }

        [Fact]
        public void Oracle_where_clause_quotes_the_column_and_turns_a_null_comparison_into_IS()
        {
            var tokens = new SqlFilterToken[]
            {
                new SqlFilterToken(SqlFilterTokenKind.LParen),
                new StringSqlFilterToken("Name"),
                new SqlFilterToken(SqlFilterTokenKind.Eq),
                new PsExprToken("$name") { EvaluatedValue = "O'Neil" },
                new SqlFilterToken(SqlFilterTokenKind.RParen),
                new SqlFilterToken(SqlFilterTokenKind.And),
                new SqlFilterToken(SqlFilterTokenKind.Not),
                new StringSqlFilterToken("Mail"),
                new SqlFilterToken(SqlFilterTokenKind.Ne),
                new PsExprToken("$null") { EvaluatedValue = null },
            };

            Assert.Equal("(\"Name\" = N'O''Neil') AND NOT \"Mail\" IS NOT NULL", OracleExpressionBuilder.BuildSql(tokens));
        }
    }
}

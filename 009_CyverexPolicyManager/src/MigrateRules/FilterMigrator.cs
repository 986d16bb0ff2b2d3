namespace Cyverex.PolicyManager.MigrateRules
{
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    /// <summary>
    /// This object encapsulates querying faster for app property by its legacy name.
    /// </summary>
    internal sealed class FilterPropertyValue
    {
        /// <summary>
        /// <para>The name of the app property.</para>
        /// <para>I.e.: StringId.</para>
        /// <para>In entities this name is their new name: StringId,
        /// Id, IntId, IsEnabled, IsSubscriptionDisabled, IsServiceDisabled.</para>
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// <para>The Expression is expression used to get value of app property.</para>
        /// <para>I.e.: $_.LicenseDetailProperties['StringId'].SkuPartNumber.ToString()</para>
        /// <para>If expression is empty, then replace it whith $_.[Name] when processing</para>
        /// </summary>
        public string Expression { get; set; }

        /// <summary>
        /// Get expression for script block filter.
        /// </summary>
        /// <returns>Returns expression for script block filter.</returns>
        public string GetForScriptBlockFilter()
        {
            // A non-blank Expression takes precedence, because computed properties cannot be read
            // as a plain member.
            if (!string.IsNullOrWhiteSpace(this.Expression))
            {
                return this.Expression;
            }

            // Script block filters address the pipeline object, so "IsEnabled" becomes
            // "$_.IsEnabled".
            return "$_." + this.Name;
        }

        /// <summary>
        /// Get a version of the expression for the condition-based filter.
        /// </summary>
        /// <returns>Returns an expression for condition-based filter.</returns>
        public string GetForConditionFilter()
        {
            if (!string.IsNullOrWhiteSpace(this.Expression))
            {
                return this.Expression;
            }

            // Condition filters name the property bare, with no "$_." prefix.
            return this.Name;
        }
    }

    /// <summary>
    /// Encapsulates migration of legacy filter expressions with $_.(propname) to their equivalents.
    /// </summary>
    internal sealed class FilterMigrator
    {
        /// <summary>
        /// Keys are legacy property names as written after "$_." in old filters; lookups use the
        /// dictionary's own comparer.
        /// </summary>
        private readonly Dictionary<string, FilterPropertyValue> propertyMap;

        /// <summary>
        /// Create instance of <see cref="FilterMigrator"/> filter migrator.
        /// </summary>
        /// <param name="propertyMap">Mapping of old values to new values.</param>
        public FilterMigrator(Dictionary<string, FilterPropertyValue> propertyMap)
        {
            this.propertyMap = propertyMap;
        }

        /// <summary>
        /// Substitutes references of the form $_.(propname) with their equivaletns.
        /// If the function meets missing property name, then it throws.
        /// </summary>
        /// <param name="expression">A boolean expression that refernces $_.(propname)s.</param>
        /// <returns>An expression without referneces to $_.(propname).</returns>
        public string Migrate(string expression)
        {
            // Captures "$_." and then everything up to the next whitespace, so "$_.Foo -eq 1"
            // yields the name "Foo". A trailing ")" or "," joins the name and then fails the
            // lookup.
            var regex = new Regex(@"(\$_\.)([^\s]+)");
            return regex.Replace(expression, m =>
            {
                var groups = m.Groups;

                // With two capture groups every match has exactly three groups, so this check does
                // not throw for a successful match.
                if (groups.Count != 3)
                {
                    throw new NotMigratedParamException(string.Format(Resource.
                        Migration_Status_FilterPartial, "* " + expression));
                }

                FilterPropertyValue value = null;
                // Any unmapped name aborts the whole expression, so a filter is never partially
                // rewritten.
                if (!this.propertyMap.TryGetValue(groups[2].Value, out value))
                {
                    throw new NotMigratedParamException(string.Format(Resource.
                        Migration_Status_FilterPartial, "* " + groups[2].Value));
                }

                return value.GetForScriptBlockFilter();
            });
        }
    }
}

/*
 * Builds the grid column list of a web query rule from a comma-separated column definition string.
 * Build reads the Active Directory extension settings and passes them, with the rule, to
 * ConvertColumnDefs. That method picks the definition string through GetPreviewColumns, parses it
 * into WebColumnInfo entries with GetWebColumnsDefinitionFromString, and turns them into
 * gridColumn objects in GetColumns. GetColumns also hides certain columns for several known rules,
 * matched by the rule's own id or by its source template id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Api.Core.Contracts.Attributes.WebQueries;
using Cyverex.Api.Core.Contracts.Contexts;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.Api.Core.Contracts.Services;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;

namespace Cyverex.Api.Core.Attributes.WebQueries
{
    /// <summary>
    /// Builds the GridColumns attribute.
    /// </summary>
    internal sealed class GridColumns : IWebQueryAttributeBuilder
    {
        private readonly IAdminObjectsService adminObjectsService;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="adminObjectsService">Instance of <see cref="IAdminObjectsService"/></param>
        public GridColumns(IAdminObjectsService adminObjectsService)
        {
            this.adminObjectsService = adminObjectsService;
        }

        /// <inheritdoc/>
        public IEnumerable<string> Attributes { get; } = new[] { "GridColumns" };

        /// <inheritdoc/>
        public void Build(webQuery resultEntity, RuleAttributeContext context)
        {
            IEnumerable<ExtSetVal> extSettings = this.adminObjectsService.GetExtensionSettings(AllExts.ActiveDirectory);
            // A rule with no usable column definition gets an empty array.
            resultEntity.GridColumns = ConvertColumnDefs(context.Rule, extSettings)?.ToArray();
        }

        private static IEnumerable<gridColumn> ConvertColumnDefs(PSQueryPolicyRule webQuery, IEnumerable<ExtSetVal> extSettings)
        {
            string previewColumns = GetPreviewColumns(webQuery, GetExtSettingsMap(extSettings));
            // A blank or whitespace definition gives no columns.
            if (string.IsNullOrWhiteSpace(previewColumns))
            {
                return Array.Empty<gridColumn>();
            }

            return GetColumns(webQuery, GetWebColumnsDefinitionFromString(previewColumns));
        }

        /// <summary>
        /// Builds a case-insensitive lookup from setting id to value; for a repeated id the last
        /// value wins.
        /// </summary>
        private static IDictionary<string, string> GetExtSettingsMap(IEnumerable<ExtSetVal> settings)
        {
            var extSetValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (settings != null && settings.Any())
            {
                foreach (ExtSetVal setting in settings)
                {
                    extSetValues[setting.Id] = setting.Val;
                }
            }

            return extSetValues;
        }

        /// <summary>
        /// The rule's FormPropertiesToDisplay query variable takes precedence over PreviewColumns.
        /// A value like $Name is looked up as extension setting Name, and a literal value is
        /// returned as is. A blank value, $Null, or a $ reference with no matching setting falls
        /// back to PreviewColumns.
        /// </summary>
        private static string GetPreviewColumns(PSQueryPolicyRule webQuery, IDictionary<string, string> extSettings)
        {
            if (webQuery.QueryVarVals?.Any() == true)
            {
                ExtSetVal extSetValHeaders = webQuery.QueryVarVals.FirstOrDefault(d => StringComparer.OrdinalIgnoreCase.Equals(d.Id, "FormPropertiesToDisplay"));
                if (!string.IsNullOrWhiteSpace(extSetValHeaders?.Val) && !StringComparer.OrdinalIgnoreCase.Equals(extSetValHeaders.Val, @"$Null"))
                {
                    string extSetName = extSetValHeaders.Val.Trim();
                    // Only a leading $ marks a reference, and the name after it is matched against
                    // the settings ignoring case.
                    if (extSetName.StartsWith("$"))
                    {
                        extSetName = extSetName.Substring(1);
                        if (extSettings.ContainsKey(extSetName))
                        {
                            return extSettings[extSetName];
                        }
                    }
                    else
                    {
                        return extSetValHeaders.Val;
                    }
                }
            }

            return webQuery.PreviewColumns;
        }

        /// <summary>
        /// Each comma-separated entry has the form Id~DisplayName~Hidden~Width, and only the Id is
        /// needed. For example, Name~Full{comma} name~~25% gives Id Name, display name "Full,
        /// name", visible, width 25%. A plain entry Mail gives Id and display name Mail, visible,
        /// width *.
        /// </summary>
        private static List<WebColumnInfo> GetWebColumnsDefinitionFromString(string strIn)
        {
            var result = new List<WebColumnInfo>();
            if (!string.IsNullOrWhiteSpace(strIn))
            {
                foreach (string strcolName in strIn.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var webColumn = new WebColumnInfo();
                    string singleColName = strcolName.Trim();
                    if (singleColName.IndexOf(@"~", StringComparison.Ordinal) != -1)
                    {
                        string[] strArray = singleColName.Split(new[] { '~' }, StringSplitOptions.None);
                        if (strArray.Count() >= 2)
                        {
                            // the first two enough
                            if (!string.IsNullOrWhiteSpace(strArray[0]))
                            {
                                // yes it has a reference name
                                webColumn.Id = strArray[0].Trim();
                                if (!string.IsNullOrWhiteSpace(strArray[1]))
                                {
                                    webColumn.DisplayName = strArray[1].Trim();
                                }
                                else
                                {
                                    // A blank display name falls back to the Id.
                                    webColumn.DisplayName = strArray[0].Trim();
                                }

                                // fix the friendly name for tildes and commas
                                webColumn.DisplayName = webColumn.DisplayName.Replace(@"{tilde}", "~").Replace(@"{comma}", ",");
                                webColumn.Visible = true;
                                webColumn.Width = "*";
                                // State and Status columns get a fixed 10% width unless a width
                                // part overrides it below.
                                if (string.Compare(webColumn.Id, "State", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(webColumn.Id, "Status", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    webColumn.Width = "10%";
                                }

                                // The hidden part hides the column when it contains true, H or 1
                                // anywhere, ignoring case. So 0 or an empty part leaves it
                                // visible, and a value like Hide hides it.
                                if (strArray.Count() >= 3 && !string.IsNullOrWhiteSpace(strArray[2]) && (strArray[2].IndexOf("true", StringComparison.OrdinalIgnoreCase) != -1 || strArray[2].IndexOf("H", StringComparison.OrdinalIgnoreCase) != -1 || strArray[2].IndexOf("1", StringComparison.OrdinalIgnoreCase) != -1))
                                {
                                    webColumn.Visible = false;
                                }

                                // A width ending in % is kept as text, and a whole number is
                                // normalised, so 0150 becomes 150. Anything else keeps the earlier
                                // width.
                                if (strArray.Count() >= 4 && !string.IsNullOrWhiteSpace(strArray[3]))
                                {
                                    var tempInt = 0;
                                    if (strArray[3].EndsWith("%"))
                                    {
                                        webColumn.Width = strArray[3].Trim();
                                    }
                                    else if (int.TryParse(strArray[3], out tempInt))
                                    {
                                        // its a number
                                        webColumn.Width = $"{tempInt}";
                                    }
                                }
                            }
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(singleColName))
                    {
                        // has just the reference name
                        webColumn.Id = singleColName;
                        webColumn.DisplayName = singleColName;
                        webColumn.Visible = true;
                        webColumn.Width = "*";
                    }

                    // Every entry is added, including one left at defaults (null Id, not visible,
                    // null width) when its Id part was blank.
                    result.Add(webColumn);
                }
            }

            return result;
        }

        /// <summary>
        /// Visibility starts from the parsed definition, and the rule checks below can only turn it
        /// off, never on. Id comparisons here are case-sensitive.
        /// </summary>
        private static IEnumerable<gridColumn> GetColumns(PSQueryPolicyRule webQuery, List<WebColumnInfo> columnDefs)
        {
            var columnsList = new List<gridColumn>();
            foreach (WebColumnInfo columnDef in columnDefs)
            {
                bool isVisible = columnDef.Visible;

                // hide c, c2, ISO values for Service Migration
                if (webQuery.RuleId == SharedGuids.ServiceAdoptionRuleId || webQuery.SourceTemplateRuleId == SharedGuids.ServiceAdoptionRuleId)
                {
                    // Ids starting with E and at most three characters long, such as E or Ex1, are
                    // hidden along with the listed ids.
                    if (string.Compare(columnDef.Id, "C2") == 0 || string.Compare(columnDef.Id, "D") == 0 || string.Compare(columnDef.Id, "C") == 0 || string.Compare(columnDef.Id, "Co") == 0 || columnDef.Id?.StartsWith("E") == true && columnDef.Id.Length <= 3 || string.Compare(columnDef.Id, "O") == 0 || string.Compare(columnDef.Id, "Country") == 0)
                    {
                        isVisible = false;
                    }
                }

                // hide c, co, ISO vales for License Optimization
                if (webQuery.RuleId == SharedGuids.LicenseOptimizationRuleId || webQuery.SourceTemplateRuleId == SharedGuids.LicenseOptimizationRuleId)
                {
                    // License optimization hides ManagerUpn where the rule above hides C2; the
                    // other ids match.
                    if (string.Compare(columnDef.Id, "ManagerUpn") == 0 || string.Compare(columnDef.Id, "D") == 0 || string.Compare(columnDef.Id, "C") == 0 || string.Compare(columnDef.Id, "Co") == 0 || columnDef.Id?.StartsWith("E") == true && columnDef.Id.Length <= 3 || string.Compare(columnDef.Id, "O") == 0 || string.Compare(columnDef.Id, "Country") == 0)
                    {
                        isVisible = false;
                    }
                }

                // hide c, co, ISO vales for 365 users
                if (webQuery.RuleId == SharedGuids.WebQueryOffice365ActiveUsersRuleId || webQuery.SourceTemplateRuleId == SharedGuids.WebQueryOffice365ActiveUsersRuleId
                    || webQuery.RuleId == SharedGuids.WebQueryOffice365RecycleBinUsersRuleId || webQuery.SourceTemplateRuleId == SharedGuids.WebQueryOffice365RecycleBinUsersRuleId)
                {
                    // Office 365 active-user and recycle-bin user rules hide Department, Office
                    // and Title.
                    if (string.Compare(columnDef.Id, "Department") == 0 || string.Compare(columnDef.Id, "Office") == 0 || string.Compare(columnDef.Id, "Title") == 0)
                    {
                        isVisible = false;
                    }
                }

                // hide email address for security and distribution groups Aliases(path) doesnt exist in ARS4.
                if (webQuery.RuleId == SharedGuids.WebQueryGroupsSecurityRuleId || webQuery.SourceTemplateRuleId == SharedGuids.WebQueryGroupsSecurityRuleId)
                {
                    if (string.Compare(columnDef.Id, "EmailAddress") == 0)
                    {
                        isVisible = false;
                    }
                }

                if (webQuery.RuleId == SharedGuids.WebQueryGroupsDistributionRuleId || webQuery.SourceTemplateRuleId == SharedGuids.WebQueryGroupsDistributionRuleId ||
                    webQuery.RuleId == SharedGuids.WebQueryGroupsOfficeRuleId || webQuery.SourceTemplateRuleId == SharedGuids.WebQueryGroupsOfficeRuleId)
                {
                    if (string.Compare(columnDef.Id, "WindowsEmailAddress") == 0)
                    {
                        isVisible = false;
                    }
                }

                // Name and Field are both set to the parsed Id.
                columnsList.Add(new gridColumn
                {
                    Name = columnDef.Id,
                    Field = columnDef.Id,
                    DisplayName = columnDef.DisplayName,
                    Width = columnDef.Width,
                    Visible = isVisible,
                });
            }

            return columnsList;
        }

        /// <summary>
        /// Parsed form of one column entry before rule-specific hiding is applied. Visible defaults
        /// to false and Width to null until parsing sets them.
        /// </summary>
        private class WebColumnInfo
        {
            public string Id { get; set; }

            public string DisplayName { get; set; }

            public string Width { get; set; }

            public bool Visible { get; set; }
        }
    }
}

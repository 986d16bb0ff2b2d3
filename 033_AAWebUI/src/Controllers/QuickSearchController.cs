/*
 * Part of the quick-search MVC controller that turns rule configuration into grid column
 * definitions, icon classes and per-rule flags. GetSearchRulesColumnsDefinition picks the column
 * string, which is either the caller's previewColumns or the rule's FormPropertiesToDisplay value
 * (looked up in extSettings when it starts with "$"). It passes that string to
 * GetWebColumnsDefinitionFromString, which parses the comma-separated entries into WebColumnInfo
 * objects. It then hides chosen columns for specific rule IDs and maps every entry to an
 * ActionColumnDef. GetIcon, IsTicketEnabled and IsAutoLoadEnabled read a rule's IDs or variable
 * lists to choose a CSS icon class or a setting, and EncodeEntities strips quote and angle-bracket
 * characters from text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using AAWebUI.Models;
using Cyverex.PolicyManager.Common;


namespace AAWebUI.Controllers
{
  [Authorize]
  public partial class QuickSearchController : Controller
  {
    // Controller Name
    internal const string Name = "QuickSearch";

    // Website/Application default image
    private const string DefaultImage = "Background1.jpg";

    // Marker for all AUs
    private const string AllAUMarker = "<-<All>->";

    // Config file delimiter character
    private const char _spltChar = ',';

    /// <summary>
    /// Generates Web columns definition from a string
    /// </summary>
    List<WebColumnInfo> GetWebColumnsDefinitionFromString(string strIn)
    {
      // Each comma-separated entry adds one item, so the result keeps the configured order; null,
      // empty or whitespace input returns an empty list.
      List<WebColumnInfo> retVal = new List<WebColumnInfo>();

      if (!string.IsNullOrWhiteSpace(strIn))
      {
        // Empty pieces such as the gap in ",," are dropped, but whitespace-only pieces remain and
        // are added as columns whose properties stay unset.
        var colValues = strIn.Split(new char[] { _spltChar }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var col in colValues)
        {
          WebColumnInfo wcol = new WebColumnInfo();
          // Example: "Name, Mail~E-mail{comma} main~H~20, Size~~0~15%" gives Name (shown, width
          // "*"), Mail titled "E-mail, main" (hidden, width "20") and Size titled "Size" (shown,
          // width "15%").
          var trimedCol = col.Trim();
          //Check if the column uses the extended format.
          if (trimedCol.IndexOf("~", StringComparison.Ordinal) != -1)
          {
            //New format is ID~DisplayName~isHiden~Width
            var parts = trimedCol.Split(new char[] { '~' }, StringSplitOptions.None);
            // An entry containing "~" always splits into at least two parts; when its ID part is
            // blank, the WebColumnInfo is still added with its properties unset.
            if (parts.Count() >= 2)
            {
              if (!string.IsNullOrWhiteSpace(parts[0]))
              {
                wcol.Id = parts[0].Trim();

                if (!string.IsNullOrWhiteSpace(parts[1]))
                  wcol.DisplayName = parts[1].Trim();
                else
                  wcol.DisplayName = parts[0].Trim();
                // These placeholders let a display name contain the two separator characters,
                // which would otherwise split the entry.
                wcol.DisplayName = wcol.DisplayName.Replace("{tilde}", "~").Replace("{comma}", _spltChar.ToString());
                wcol.Visible = true;
                // The default width is "*", and IDs "State" or "Status" in any case get "10%"; a
                // valid fourth part overrides either.
                wcol.Width = "*";
                //Set width for Office 365 provisioning state (if none specific)
                if (string.Compare(wcol.Id, "State", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(wcol.Id, "Status", StringComparison.OrdinalIgnoreCase) == 0)
                {
                  wcol.Width = "10%";
                }

                //Set visibility
                if (parts.Count() >= 3 && !string.IsNullOrWhiteSpace(parts[2]) &&
                  ((parts[2].IndexOf(bool.TrueString, StringComparison.OrdinalIgnoreCase) != -1 ||
                  parts[2].IndexOf("H", StringComparison.OrdinalIgnoreCase) != -1) ||
                  (parts[2].IndexOf("1", StringComparison.OrdinalIgnoreCase) != -1)))
                {
                  // The third part hides the column if it contains "true", "h" or "1" anywhere,
                  // ignoring case, so "H", "hidden" and "1" hide it while "0" or "false" leave it
                  // shown.
                  wcol.Visible = false;
                }

                //Set width
                if (parts.Count() >= 4 && !string.IsNullOrWhiteSpace(parts[3]))
                {
                  int width = 0;
                  // A value ending in "%" is kept as trimmed text; otherwise it must parse as an
                  // integer, so " 20" becomes "20", while "wide" keeps the earlier width.
                  if (parts[3].EndsWith("%"))
                  {
                    wcol.Width = parts[3].Trim();
                  }
                  else
                  {
                    if (int.TryParse(parts[3], out width))
                    {
                      wcol.Width = string.Format("{0}", width);
                    }
                  }
                }
              }
            }
          }
          else
          {
            // A plain entry uses its trimmed text as both ID and display name.
            if (!string.IsNullOrWhiteSpace(trimedCol))
            {
              wcol.Id = trimedCol;
              wcol.DisplayName = trimedCol;
              wcol.Visible = true;
              wcol.Width = "*";
            }
          }

          retVal.Add(wcol);
        }
      }

      return retVal;
    }

    /// <summary>
    /// Generate columns definition based on a search results policy rule
    /// </summary>
    List<ActionColumnDef> GetSearchRulesColumnsDefinition(Guid ruleId, string previewColumns, Guid sourceTemplateRuleId, List<ExtSetVal> queryVarVals, Dictionary<string, string> extSettings)
    {
      List<ActionColumnDef> result = new List<ActionColumnDef>();

      if (queryVarVals != null && queryVarVals.Count > 0)
      {
        // The rule's FormPropertiesToDisplay query variable replaces previewColumns unless it is
        // blank or the literal "$Null".
        var val = queryVarVals.Find(z => z.Id == "FormPropertiesToDisplay");
        if (val != null && !string.IsNullOrWhiteSpace(val.Val) && val.Val != "$Null")
        {
          if (val.Val.Trim().StartsWith("$"))
          {
            // A leading "$" names a key in extSettings, so "$Cols" reads extSettings["Cols"]; if
            // that key is absent, previewColumns is kept. extSettings must be non-null on this
            // path.
            var g = val.Val.Trim().Remove(0, 1);
            if (extSettings.ContainsKey(g))
              previewColumns = extSettings[g];
          }
          else
            previewColumns = val.Val;
        }
      }

      if (!string.IsNullOrWhiteSpace(previewColumns))
      {


        var list = GetWebColumnsDefinitionFromString(previewColumns);
        if (list.Count > 0)
        {
          // Each column starts from the visibility parsed from the string; the rule-specific
          // blocks below can only switch it off, never on.
          bool visible;
          foreach (var c in list)
          {
            //Default
            visible = c.Visible;

            #region //Fix site columns display issue (Microsoft Domain) for Country, Company
            // For this ID, whether it is the rule's own ID or its source template's, the column is
            // hidden when its ID is exactly C2, D, C, Co, O or Country, or starts with "E" and has
            // at most three characters; "E1" is hidden, "Email" is not. Matching is
            // case-sensitive.
            if ((ruleId.ToString() == "11111111-1111-1111-1111-111111111113" ||
                 sourceTemplateRuleId.ToString() == "11111111-1111-1111-1111-111111111113") &&
                 (!(string.Compare(c.Id, "C2") != 0 &&
                  string.Compare(c.Id, "D") != 0 &&
                  string.Compare(c.Id, "C") != 0 &&
                  string.Compare(c.Id, "Co") != 0 &&
                  (!c.Id.StartsWith("E") || c.Id.Length > 3) &&
                  string.Compare(c.Id, "O") != 0) ||
                  string.Compare(c.Id, "Country") == 0)
            )
            {
              visible = false;
            }
            #endregion
            #region //Fix site columns display issue (My Org) for Manager, Department, Company
            // Same test as the block above, with ManagerUpn in place of C2.
            if ((ruleId.ToString() == "11111111-1111-1111-1111-111111111117" ||
                 sourceTemplateRuleId.ToString() == "11111111-1111-1111-1111-111111111117") &&
                 (!(string.Compare(c.Id, "ManagerUpn") != 0 &&
                  string.Compare(c.Id, "D") != 0 &&
                  string.Compare(c.Id, "C") != 0 &&
                  string.Compare(c.Id, "Co") != 0 &&
                  (!c.Id.StartsWith("E") || c.Id.Length > 3) &&
                  string.Compare(c.Id, "O") != 0) ||
                  string.Compare(c.Id, "Country") == 0)
            )
            {
              visible = false;
            }
            #endregion
            #region //Fix site columns display issue (Department, Office, Title) for AD Users
            // Either of two rule IDs, own or template, hides Department, Office and Title.
            if ((ruleId.ToString() == "d011b04b-d60b-4cc5-b58f-32be657fc67b" ||
                 sourceTemplateRuleId.ToString() == "d011b04b-d60b-4cc5-b58f-32be657fc67b" ||
                 ruleId.ToString() == "ba9002b3-5126-48ed-81cb-de54fc97b85a" ||
                 sourceTemplateRuleId.ToString() == "ba9002b3-5126-48ed-81cb-de54fc97b85a") &&
                 (!(string.Compare(c.Id, "Department") != 0 &&
                  string.Compare(c.Id, "Office") != 0) ||
                  string.Compare(c.Id, "Title") == 0)
            )
            {
              visible = false;
            }
            #endregion
            #region //Fix site columns display issue (Email Address) for Skype Conversations
            // For this rule ID, EmailAddress is hidden.
            if ((ruleId.ToString() == "c9e6860d-ce11-4feb-94a6-f9ab3f4ac4fa" ||
                 sourceTemplateRuleId.ToString() == "c9e6860d-ce11-4feb-94a6-f9ab3f4ac4fa") &&
                 (string.Compare(c.Id, "EmailAddress") == 0)
            )
            {
              visible = false;
            }
            #endregion
            #region //Fix site columns display issue (Email Address) for Office consumer users and groups
            // For either of these two rule IDs, WindowsEmailAddress is hidden.
            if ((ruleId.ToString() == "c0bb82a2-c44e-4a71-b4f6-b564f8a45c02" ||
                 sourceTemplateRuleId.ToString() == "c0bb82a2-c44e-4a71-b4f6-b564f8a45c02" ||
                 ruleId.ToString() == "da7cea67-c0ed-4c0f-9746-b53eaca10e14" ||
                 sourceTemplateRuleId.ToString() == "da7cea67-c0ed-4c0f-9746-b53eaca10e14") &&
                 (string.Compare(c.Id, "WindowsEmailAddress") == 0)
            )
            {
              visible = false;
            }
            #endregion

            // The column ID serves as both the grid column name and its bound field.
            result.Add(new ActionColumnDef() { name = c.Id, field = c.Id, displayName = c.DisplayName, width = c.Width, visible = visible });
          }

        }
      }

      return result;
    }

    /// <summary>
    /// Get Web Query Icon based on the rule Id/SourceTemplate.
    /// </summary>
    string GetIcon(Guid RuleId, Guid SourceRuleId)
    {
      // Both IDs are lowered to match the lowercase literals and collection entries. The checks
      // run in order and the first match wins, so the three fixed IDs take precedence over the
      // collections, and the rule's own ID and its source template ID count equally.
      string strRuleId = RuleId.ToString().ToLower();
      string strSourceRuleId = SourceRuleId.ToString().ToLower();

      //Icon
      if (strRuleId == "733c7eaf-82fe-417e-b26f-aca53766b61c" || strSourceRuleId == "733c7eaf-82fe-417e-b26f-aca53766b61c")
      {
        return "far fa-poll-people";
      }
      else if (strRuleId == "117cd6f9-300a-4378-8ded-e1c2ec0583a9" || strSourceRuleId == "117cd6f9-300a-4378-8ded-e1c2ec0583a9")
      {
        return "fa fa-tasks";
      }
      else if (strRuleId == "5f25aada-8db1-4ca4-a60a-b80ef2409dd4" || strSourceRuleId == "5f25aada-8db1-4ca4-a60a-b80ef2409dd4")
      {
        return "fas fa-user-friends";
      }
      else if (_ADWebQuery.Contains(strRuleId) || _ADWebQuery.Contains(strSourceRuleId))
        return "fa-light fa-users-rectangle";
      else if (_ADMyOrgWebQuery.Contains(strRuleId) || _ADMyOrgWebQuery.Contains(strSourceRuleId))
        return "fal fa-users";
      else if (_Office365WebQuery.Contains(strRuleId) || _Office365WebQuery.Contains(strSourceRuleId))
        return "ms-Icon--officeThreshold fixOffice365IconTree";
      else if (_SkypeQuery.Contains(strRuleId) || _SkypeQuery.Contains(strSourceRuleId))
        return "fab fa-skype";
      else
        return "fa-light fa-folder-closed"; //Default
    }

    /// <summary>
    /// Removes characters that could cause harm.
    /// </summary>
    string EncodeEntities(string input)
    {
      // Null, empty or whitespace input is returned unchanged.
      if (string.IsNullOrWhiteSpace(input))
        return input;

      // The characters are removed, not escaped, so "<b>O'Neil</b>" becomes "bONeil/b".
      return input.Replace("'", "").Replace("\"", "").Replace("<", "").Replace(">", "");
    }

    /// <summary>
    /// Checks if the Get help about account "ticket-link" is enabled for the current file search type
    /// </summary>
    bool IsTicketEnabled(PolicyRule rule, bool defTicketSetting)
    {

      //If not a DB query.
      var qRule = rule as PSQueryPolicyRule;
      // Only PSQueryPolicyRule rules carry the FormShowTicket flag; any other rule type returns
      // false.
      if (qRule == null)
        return false;

      //Checks if the flag is set in the ActionVarVals
      if (qRule.ActionVarVals != null && qRule.ActionVarVals.Count > 0)
      {

        var val = qRule.ActionVarVals.Find(z => z.Id == "FormShowTicket");
        if (val != null)
        {
          //If $WebUI_ShowTicket check web settings otherwise is already confirmed that returned boolean is $True/$False.
          var ret = false;
          // "$WebUI_ShowTicket" defers to the caller's default and "$True" enables the link; any
          // other value, including "$False", disables it.
          if (val.Val == "$WebUI_ShowTicket")
          {
            ret = defTicketSetting;
          }
          else if (val.Val == "$True")
          {
            ret = true;
          }
          return ret;

        }
      }

      // Missing or empty ActionVarVals, or no FormShowTicket entry, means disabled.
      return false;
    }

    /// <summary>
    /// Check if Autoload is enabled for the current file search type
    /// </summary>
    bool? IsAutoLoadEnabled(PolicyRule rule)
    {
      //If not a DB query.
      var qRule = rule as PSQueryPolicyRule;
      // Null means no setting applies, which is distinct from an explicit false; non-query rules
      // return it.
      if (qRule == null)
        return null;

      //Checks if the flag is set in the queryVarVals
      if (qRule.QueryCommands != null && qRule.QueryCommands.Count > 0)
      {
        // This runs only when QueryCommands has entries, and FormAutoLoad is then looked up in
        // QueryVarVals.
        var val = qRule.QueryVarVals.Find(z => z.Id == "FormAutoLoad");
        if (val != null)
        {
          // Only the exact string "$True" yields true; any other present value, such as "$False"
          // or "$true", yields false.
          if (val.Val == "$True")
          {
            return true;
          }
          else
          {
            return false;
          }
        }
      }

      // Without a FormAutoLoad entry the result is null, the same as for a non-query rule.
      return null;
    }
  }
}

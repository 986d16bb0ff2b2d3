/*
 * Shows a modal picker that maps data-source properties to targets and writes the confirmed
 * mapping string back into the bound field, either as combo text or as a plain value.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManagerUI.View;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Search;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Web;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    public partial class ParameterExtViewModel : INotifyPropertyChanged
    {
        private void ProcessExpandAttributeMap(List<string> properties2, string initValue)
        {
            var dlg = new AttrMappingPickerDlg2() { Owner = fjx.Hwnd };
            // The left side gets the caller's properties2 and the right side gets this view
            // model's properties; both are deduplicated through HashSets.
            var vm2 = new AttrMappingPickerViewModel2(new HashSet<string>(properties2), new HashSet<string>(properties), initValue)
            { Caption = "Attribute Mapping", HeaderL = "Data source", HeaderR = "Target" };
            // Database headers apply if either this rule or its base rule is the SQL or Oracle
            // update rule.
            if (thisRule == SharedGuids.ADUsersUpdateSQLDatabaseRuleId || baseRule == SharedGuids.ADUsersUpdateSQLDatabaseRuleId ||
                thisRule == SharedGuids.ADUsersUpdateOracleDatabaseRuleId || baseRule == SharedGuids.ADUsersUpdateOracleDatabaseRuleId)
            { vm2.Caption = "Attribute Mapping"; vm2.HeaderL = "AD user property"; vm2.HeaderR = "Database table column"; }
            dlg.DataContext = vm2;
            var res = dlg.ShowDialog();
            // Only an explicit true counts, so cancelling leaves the field unchanged.
            if (res == true)
            {
                // When a combo has choices, the result is stored as manual text and the return
                // skips the plain-value path.
                if (fjx.SourceSontrol != null)
                    if ((fjx.ExtendedPossibleValues != null && fjx.ExtendedPossibleValues.Any()) ||
                        (fjx.PossibleValues != null && fjx.PossibleValues.Any()))
                    { fjx.Value = null; fjx.UpdateComboText(vm2.ResultString); fjx.ComboManualValue = vm2.ResultString; return; }
                fjx.ComboManualValue = null; fjx.Value = vm2.ResultString; fjx.InitValue = vm2.ResultString;
            }
        }
    }
}

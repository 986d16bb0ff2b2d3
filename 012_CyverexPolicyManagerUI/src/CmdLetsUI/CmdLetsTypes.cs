/*
 * Declares shared types for the cmdlet UI: a parameterless callback for double clicks in an action
 * list, contracts for a model helper and for supplying possible values and operators, and small
 * enums for modes, node states and rule string formats.
 */
using System;
using System.Collections.Generic;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    public delegate void ActionListDblClick();

    public interface IActionListModelHelper
    {
        bool IsBusy { get; set; }
        CommunicationMgr CommunicationManager { get; }
        VMBase GetVmBase();
        void Update();
    }

    public interface IPossibleValueFillStrategy
    {
        List<AdvPv> GetPossibleValues();
        List<AdvPv> GetOperators();
        List<AdvPv> GetValuesForSelectedProperty(string property);
    }

    public enum MultiLineAUEnum
    {
        UseAUSettings = 0,
        Direct = 1,
    }

    public enum NodeState
    {
        Ignore = 0,
        Assign = 1,
        Revoke = 2,
    }

    public delegate void PickerValueChanged(object sender, PickerValueInformArgs e);

    public enum ResultRuleStringFormat
    {
        WhereObjectSyntax = 0,
        FilterSyntax = 1,
        FilterSyntaxBrace = 2,
    }

    /// <summary>
    /// Each member is a distinct power of two, so modes combine with bitwise OR; for example
    /// ShowActions | ShowPreActions is 6, and HasFlag or a bitwise AND tests each mode separately.
    /// </summary>
    [Flags]
    public enum WorkModeEnum
    {
        ShowQueryActions = 1,
        ShowActions = 2,
        ShowPreActions = 4,
        ShowPostActions = 8,
        ShowGroupQuerySection = 16,
        ShowCustomSection = 32,
        ShowRunRuleCommand = 64,
        ShowRulesAfterRules = 128,
    }
}

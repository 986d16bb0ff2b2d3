/*
 * Part of the PSQueryPolicy view model that supplies status brushes and visibility flags for a
 * rule's tabs, an option that stores asynchronous execution as a category on custom run-script
 * rules, and two commands that upgrade a rule from its source template. Both commands ask for
 * confirmation unless a Yes was remembered, clear the ManualEdited flag, then merge the template's
 * commands, related rules, post commands, form ids and variable values into the rule held in
 * BaseRule. The template and the PSReport rules consulted during the merge come from a rules cache
 * fetched through the parent view model's communication manager. After a successful Save(true) the
 * cached command lists are nulled before Fill() runs. The two commands differ in whether a
 * snapshot and save come before the merge, whether EnabledInFreeWareMode is copied and how the
 * rule's own form ids are filtered.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.CommonUI.WPF;
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Communication.MacAndSerialLicensing;
using Cyverex.PolicyManager.Common.RemoteSession;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Cyverex.PolicyManagerUI.Controls;
using Cyverex.PolicyManagerUI.Managers;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.RuleExt;
using ICSharpCode.AvalonEdit.Highlighting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Xml.Serialization;
using ValidationRule = System.Windows.Controls.ValidationRule;

namespace Cyverex.PolicyManagerUI
{
	public partial class PSQueryPolicy : RetentionPolicy, IDataGridSelectedItems
	{
		/// <summary>
		/// Yellow marks a disabled rule and green an enabled one; the state is read from _rule, not
		/// from BaseRule.
		/// </summary>
		public Brush EnforceBrush
		{
			get
			{
				if (!_rule.Enabled)
				{
					return YellowBrush;
				}
				return GreenBrush;
			}
		}

		/// <summary>
		/// A runbook takes the post brush as it stands. Otherwise the tab is green only when the
		/// query, action and output brushes are all the green brush instance, since Brush has no
		/// value equality and == compares references; any other brush on one of them turns it
		/// yellow.
		/// </summary>
		public Brush SettingsTabBrush
		{
			get
			{
				if (IsRunbook)
				{
					return PostBrush;
				}

				if (QueryBrush == GreenBrush && ActionBrush == GreenBrush && OutputBrush == GreenBrush)
				{
					return GreenBrush;
				}
				return YellowBrush;
			}
		}

		/// <summary>
		/// Shown only when all three hold: the rule has a non-blank FormId, _formWasFinded is true
		/// and IsAdvancedViewEnabled is true; failing any one collapses it.
		/// </summary>
		public Visibility AdvancedCheckViewVisibility
		{
			get
			{
				if (string.IsNullOrWhiteSpace(((PSQueryPolicyRule)_rule).FormId) || _formWasFinded == false || IsAdvancedViewEnabled == false)
				{
					return Visibility.Collapsed;
				}

				return Visibility.Visible;
			}
		}

		public string AdvancedCheckViewText
		{
			get
			{
				return Properties.Resources.PSQueryRule_DesignMode;
			}
		}

		/// <summary>
		/// True when BaseRule exists and its FormId contains the run-script form id anywhere in the
		/// string, so a comma-separated list holding it among other ids also matches. BaseRule is
		/// cast to PSQueryPolicyRule here.
		/// </summary>
		private bool IsRuleCustomWebAction()
        {
			if (BaseRule != null && !string.IsNullOrWhiteSpace(((PSQueryPolicyRule)this.BaseRule).FormId) && ((PSQueryPolicyRule)this.BaseRule).FormId.IndexOf("PM.Ext.Utils.CustomRunScript") != -1)
            {
				return true;
            }
			return false;
        }

		/// <summary>
		/// The async flag lives in BaseRule.Categories as an entry named AsyncRule with value True.
		/// The setter changes nothing, and raises no notification, unless the rule is a custom
		/// run-script rule.
		/// </summary>
		public bool RunRuleAsync
		{
			set
			{
				if (IsRuleCustomWebAction())
				{
					if (value == false)
					{
						if (BaseRule.Categories != null)
						{
							// Clearing removes every AsyncRule entry, whatever its value.
							BaseRule.Categories.RemoveAll(z => z.Name == "AsyncRule");
						}
					}
					else
					{
						if (BaseRule.Categories == null)
						{
							BaseRule.Categories = new List<Category>();
						}
						// Removing before adding keeps exactly one AsyncRule entry, so setting
						// true twice still leaves a single category.
						BaseRule.Categories.RemoveAll(z => z.Name == "AsyncRule");
						BaseRule.Categories.Add(new Category()
						{
							Name = "AsyncRule",
							Value = "True"
						});
					}
					Notify("");
				}
			}
			get
			{
				// The getter does not check the rule type, so any rule whose categories hold an
				// AsyncRule entry valued True reads as true. Name and value are matched exactly
				// and case-sensitively.
				if (BaseRule.Categories != null)
				{
					return BaseRule.Categories.Any(x => x.Name == "AsyncRule" && x.Value == "True");
				}
				return false;
			}
		}

		/// <summary>
		/// Visible only outside the advanced view and only for run-script rules.
		/// </summary>
		public Visibility RunRuleAsyncVisibility
		{
			get
            {
				if (IsAdvancedView || !IsRuleCustomWebAction())
				{
					return Visibility.Collapsed;
				}
				return Visibility.Visible;
			}
		}
		
		/// <summary>
		/// A new RCommand is built on each read, and its can-execute delegate always returns true.
		/// </summary>
		public ICommand UpgradeThisRuleCommand
		{
			get
			{
				return new RCommand(() =>
				{
					var mustUpgradeRule = false;
                    if (BaseRule is PSQueryPolicyRule && ((PSQueryPolicyRule)BaseRule).WebFormDefinition != null &&
						((PSQueryPolicyRule)BaseRule).WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.ManualEdited))
					{
						// The manual-edit prompt and the plain prompt are remembered under
						// separate keys, so a remembered Yes for one does not skip the other.
						if (DoNotShowStatus.Get(Resources.ConfirmUpgradeManual).MbResult != MessageBoxResult.Yes)
						{
							var chk = false;
							var result = FlatMessageBoxViewModel.ShowQuestionChecked(ParentVM.Hwnd, Resources.MessageBoxCaption, Resources.ConfirmUpgradeManual, out chk);

                            // Only a checked Yes is remembered; a checked No is not stored, so the
                            // question is asked again next time.
                            if (chk && result == MessageBoxResult.Yes)
                            {
                                DoNotShowStatus.Set(Resources.ConfirmUpgradeManual, new Status() { IsChecked = chk, MbResult = result });
                            }

                            if (result == MessageBoxResult.Yes)
							{
								mustUpgradeRule = true;
							}
						}
						else
						{
							mustUpgradeRule = true;
						}
					}                   
					else
					{
						if (DoNotShowStatus.Get(Resources.ConfirmUpgrade).MbResult != MessageBoxResult.Yes)
						{
							var chk = false;
							var result = FlatMessageBoxViewModel.ShowQuestionChecked(ParentVM.Hwnd, Resources.MessageBoxCaption, Resources.ConfirmUpgrade, out chk);

							if (chk == true && result == MessageBoxResult.Yes)
							{
								DoNotShowStatus.Set(Resources.ConfirmUpgrade, new Status() { IsChecked = chk, MbResult = result });
							}

							if (result == MessageBoxResult.Yes)
							{
								mustUpgradeRule = true;
							}
						}
						else
						{
							mustUpgradeRule = true;
						}
					}

					if (mustUpgradeRule)
					{
						// The Ids of the three variable lists are recorded before Save(true) so
						// that afterwards any entry with an Id not seen before can be dropped.
						// Example: Query Ids {a,b} before and {a,b,c} after the save, so c is
						// removed. If a list was null or empty beforehand, its snapshot is empty
						// and every entry present after the save is removed.
						var varValsQueryList = new HashSet<string>();
						var varValsActionList = new HashSet<string>();
						var varValsOutputList = new HashSet<string>();

						var lstQueryDel = new HashSet<string>();
						var lstActionDel = new HashSet<string>();
						var lstOutputDel = new HashSet<string>();


						if (BaseRule != null && BaseRule is PSQueryPolicyRule)
						{
							var baseR = (PSQueryPolicyRule)this.BaseRule;

							if (baseR.QueryVarVals != null && baseR.QueryVarVals.Count > 0)
							{
								foreach (var valVal in baseR.QueryVarVals)
								{
									varValsQueryList.Add(valVal.Id);
								}
							}

							if (baseR.ActionVarVals != null && baseR.ActionVarVals.Count > 0)
							{
								foreach (var valVal in baseR.ActionVarVals)
								{
									varValsActionList.Add(valVal.Id);
								}
							}

							if (baseR.OutputVarVals != null && baseR.OutputVarVals.Count > 0)
							{
								foreach (var valVal in baseR.OutputVarVals)
								{
									varValsOutputList.Add(valVal.Id);
								}
							}
						}

						// The boolean result of this first save is ignored; the pruning and merge
						// run either way.
						this.Save(true);

						if (BaseRule != null && BaseRule is PSQueryPolicyRule)
						{
							var baseR = (PSQueryPolicyRule)this.BaseRule;

							if (baseR.QueryVarVals != null && baseR.QueryVarVals.Count > 0)
							{
								foreach (var valVal in baseR.QueryVarVals)
								{
									if (!varValsQueryList.Contains(valVal.Id))
									{
										lstQueryDel.Add(valVal.Id);
									}
								}

								if (lstQueryDel.Count > 0)
								{
									baseR.QueryVarVals.RemoveAll(o => lstQueryDel.Contains(o.Id));
								}
							}

							if (baseR.ActionVarVals != null && baseR.ActionVarVals.Count > 0)
							{
								foreach (var valVal in baseR.ActionVarVals)
								{
									if (!varValsActionList.Contains(valVal.Id))
									{
										lstActionDel.Add(valVal.Id);
									}
								}

								if (lstActionDel.Count > 0)
								{
									baseR.ActionVarVals.RemoveAll(o => lstActionDel.Contains(o.Id));
								}
							}

							if (baseR.OutputVarVals != null && baseR.OutputVarVals.Count > 0)
							{
								foreach (var valVal in baseR.OutputVarVals)
								{
									if (!varValsOutputList.Contains(valVal.Id))
									{
										lstOutputDel.Add(valVal.Id);
									}
								}

								if (lstOutputDel.Count > 0)
								{
									baseR.OutputVarVals.RemoveAll(o => lstOutputDel.Contains(o.Id));
								}
							}
						}


						// Clearing ManualEdited sends the next upgrade of this rule down the plain
						// confirmation prompt instead of the manual-edit one.
						if (BaseRule != null && BaseRule is PSQueryPolicyRule && ((PSQueryPolicyRule)BaseRule).WebFormDefinition != null &&
							((PSQueryPolicyRule)BaseRule).WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.ManualEdited))
						{
							((PSQueryPolicyRule)BaseRule).WebFormDefinition.Flags &= ~RulesFlagsEnum.ManualEdited;
						}

						// The cache supplies both the PSReport rules scanned below and the source
						// template looked up by SourceTemplateRuleId.
						var allRulesCache = RootNode.GetAllRulesCache(this.ParentVM.CommunicationManager);

						//Source commands for finded rules to update
						var commandExecuted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

						// Every PSReport entry is cast to PSQueryPolicyRule by the foreach. The
						// set ignores case, so ExtCommandIDs X1 and x1 count as one.
						foreach (PSQueryPolicyRule rule in allRulesCache.Where(x => x.Type == RuleTypeHandleEnum.PSReport))
						{
							if (rule.PostCommands != null && rule.PostCommands.Count > 0)
							{
								foreach (var command in rule.PostCommands)
								{
									commandExecuted.Add(command.ExtCommandID);
								}
							}
						}

						// The template is the cached rule whose RuleId equals this rule's
						// SourceTemplateRuleId and whose type is Source. With no match the rule
						// keeps its contents, but the final save, flag reset and refresh below
						// still run.
						var rBaseNew = allRulesCache.Find(z => z.RuleId == BaseRule.SourceTemplateRuleId && z.Type == RuleTypeHandleEnum.Source);
						if (rBaseNew != null)
						{
							var rBase = (PSQueryPolicyRule)BaseRule;

							// These fields are replaced outright by the template's values; the
							// rule's own values are discarded.
							rBase.EnabledInFreeWareMode = rBaseNew.EnabledInFreeWareMode;
							rBase.PreCommands = rBaseNew.PreCommands;
							rBase.QueryCommands = rBaseNew.QueryCommands;
							rBase.ActionCommands = rBaseNew.ActionCommands;
							rBase.HelpURL = rBaseNew.HelpURL;
							rBase.ReplicationParameters = rBaseNew.ReplicationParameters;

							// Related rules start from the template's list and keep any existing
							// entry whose post rule Id the template lacks, so user additions
							// survive. The list is a copy of the template's, so additions do not
							// land in the template instance.
							var relRulesToRun = rBaseNew.RelatedRulesToRun != null ? new List<CmdLetCommand>(rBaseNew.RelatedRulesToRun) : null;
							if (relRulesToRun == null)
							{
								relRulesToRun = new List<CmdLetCommand>();
							}

							if (rBase.RelatedRulesToRun != null && rBase.RelatedRulesToRun.Count > 0)
							{
								foreach (var exR in rBase.RelatedRulesToRun)
								{
									// Entries are matched by GetPostRuleId, and the template's
									// entry wins where both share an id. Example: template P1, P2
									// and rule P2, P3 give template P1, template P2, then the
									// rule's P3.
									var rrrGuid = GetPostRuleId(exR);
									var findInLstNew = relRulesToRun.Find(gR => GetPostRuleId(gR) == rrrGuid);
									if (findInLstNew == null)
									{
										relRulesToRun.Add(exR);
									}
								}
							}

							rBase.RelatedRulesToRun = relRulesToRun;

							var pstCmds = new List<CmdLetCommand>();

							// If the template has no post command list, the rule ends with an
							// empty list and all its own post commands are dropped.
							if (rBaseNew.PostCommands != null)
							{
								pstCmds.AddRange(rBaseNew.PostCommands);

								// A rule without post commands keeps only the template's.
								foreach (var item in rBase.PostCommands ?? new List<CmdLetCommand>())
								{
									// One of the rule's own post commands is kept only if its
									// ExtCommandID appears among the post commands of some cached
									// PSReport rule and the template lacks a command with the same
									// ExtCommandID and DisplayName, both compared ignoring case.
									if (commandExecuted.Contains(item.ExtCommandID))
									{
										var findCmd = pstCmds.Find(o => string.Compare(o.ExtCommandID, item.ExtCommandID, StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(o.DisplayName, item.DisplayName, StringComparison.OrdinalIgnoreCase) == 0);
										if (findCmd == null)
										{
											pstCmds.Add(item);
										}
									}
								}
							}

							rBase.PostCommands = pstCmds;

							// Form ids are rebuilt: the template's ids first in their order, then
							// only those of the rule's own ids that UtilsForms contains. Split
							// does not trim, blanks are skipped and duplicates are checked
							// case-sensitively. Example: template A,B and rule B,U,Z with only U
							// in UtilsForms give A,B,U.
							var dRules = new List<string>();

							if (!(string.IsNullOrWhiteSpace(rBaseNew.FormId)))
							{
								foreach (var achar in rBaseNew.FormId.Split(new char[] { ',' }).ToList())
								{
									if (!string.IsNullOrWhiteSpace(achar) && !dRules.Contains(achar))
									{
										dRules.Add(achar);
									}
								}
							}

							if (!(string.IsNullOrWhiteSpace(rBase.FormId)))
							{
								foreach (var achar in rBase.FormId.Split(new char[] { ',' }).ToList())
								{
									if (this.UtilsForms.Contains(achar) && !string.IsNullOrWhiteSpace(achar) && !dRules.Contains(achar))
									{
										dRules.Add(achar);
									}
								}
							}

							// An empty result is stored as string.Empty, not null.
							if (dRules.Count > 0)
							{
								rBase.FormId = string.Join(",", dRules);
							}
							else
							{
								rBase.FormId = string.Empty;
							}

							rBase.HelpURL = rBaseNew.HelpURL;


							// Template variable values are added only for Ids the rule lacks, so
							// entries already on the rule keep their settings and extra rule
							// entries stay. Example: rule {a}, template {a,b} gives the rule's a
							// plus the template's b. A missing list is created first.
							if (rBaseNew.QueryVarVals != null && rBaseNew.QueryVarVals.Count > 0)
							{
								if (rBase.QueryVarVals == null)
								{
									rBase.QueryVarVals = new List<ExtSetVal>();
								}

								foreach (var aQueryVarVals in rBaseNew.QueryVarVals)
								{
									var findIn = rBase.QueryVarVals.Find(z => z.Id == aQueryVarVals.Id);
									if (findIn == null)
									{
										rBase.QueryVarVals.Add(aQueryVarVals);
									}
								}
							}

							if (rBaseNew.ActionVarVals != null && rBaseNew.ActionVarVals.Count > 0)
							{
								if (rBase.ActionVarVals == null)
								{
									rBase.ActionVarVals = new List<ExtSetVal>();
								}

								foreach (var aQueryVarVals in rBaseNew.ActionVarVals)
								{
									var findIn = rBase.ActionVarVals.Find(z => z.Id == aQueryVarVals.Id);
									if (findIn == null)
									{
										rBase.ActionVarVals.Add(aQueryVarVals);
									}
								}
							}

							if (rBaseNew.OutputVarVals != null && rBaseNew.OutputVarVals.Count > 0)
							{
								if (rBase.OutputVarVals == null)
								{
									rBase.OutputVarVals = new List<ExtSetVal>();
								}

								foreach (var aQueryVarVals in rBaseNew.OutputVarVals)
								{
									var findIn = rBase.OutputVarVals.Find(z => z.Id == aQueryVarVals.Id);
									if (findIn == null)
									{
										rBase.OutputVarVals.Add(aQueryVarVals);
									}
								}
							}
						}

						// Only a successful save nulls the cached command lists before Fill(), so
						// the lists built from the rule before the upgrade are dropped.
						if (this.Save(true))
						{
							this._relatedRulesToRunActionsList = null;
							this._postProcActionsList = null;
							this._queryCommandsList = null;
							this._preProcActionsList = null;
							this._actionsList = null;
							this._webGetCommandsList = null;
							this._webValidateCommandsList = null;
							this.Fill();
							this.Notify("");
						}

						// The upgrade flag is cleared whether or not the save succeeded, followed
						// by a notify and a refresh of the parent's rule list for this RuleId.
						fUpgradeRequred = null;
						this.Notify("");
						this.ParentVM.FillBuissnessRules(BaseRule.RuleId);
					}
				}, () => { return true; });
			}
		}

		/// <summary>
		/// Shows the same confirmation prompts as the command above. It takes no snapshot and does
		/// no save before merging, so no variable entries are pruned. It does not copy
		/// EnabledInFreeWareMode, and it keeps every non-blank form id of the rule rather than only
		/// those in UtilsForms.
		/// </summary>
		public ICommand UpgradeThisRuleSielentCommand
		{
			get
			{
				return new RCommand(() =>
				{
					var mustUpgradeRule = false;
					if (BaseRule is PSQueryPolicyRule && ((PSQueryPolicyRule)BaseRule).WebFormDefinition != null &&
						((PSQueryPolicyRule)BaseRule).WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.ManualEdited))
					{
						if (DoNotShowStatus.Get(Resources.ConfirmUpgradeManual).MbResult != MessageBoxResult.Yes)
						{
							var chk = false;
							var result = FlatMessageBoxViewModel.ShowQuestionChecked(ParentVM.Hwnd, Resources.MessageBoxCaption, Resources.ConfirmUpgradeManual, out chk);

							if (chk == true && result == MessageBoxResult.Yes)
							{
								DoNotShowStatus.Set(Resources.ConfirmUpgradeManual, new Status() { IsChecked = chk, MbResult = result });
							}

							if (result == MessageBoxResult.Yes)
							{
								mustUpgradeRule = true;
							}
						}
						else
						{
							mustUpgradeRule = true;
						}
					}
					else
					{
						if (DoNotShowStatus.Get(Resources.ConfirmUpgrade).MbResult != MessageBoxResult.Yes)
						{
							var chk = false;
							var result = FlatMessageBoxViewModel.ShowQuestionChecked(ParentVM.Hwnd, Resources.MessageBoxCaption, Resources.ConfirmUpgrade, out chk);

							if (chk == true && result == MessageBoxResult.Yes)
							{
								DoNotShowStatus.Set(Resources.ConfirmUpgrade, new Status() { IsChecked = chk, MbResult = result });
							}

							if (result == MessageBoxResult.Yes)
							{
								mustUpgradeRule = true;
							}
						}
						else
						{
							mustUpgradeRule = true;
						}
					}

					if (mustUpgradeRule)
					{
						// ManualEdited is cleared before the cache is fetched; nothing is saved
						// until the merge is done.
						if (BaseRule != null && BaseRule is PSQueryPolicyRule && ((PSQueryPolicyRule)BaseRule).WebFormDefinition != null &&
							((PSQueryPolicyRule)BaseRule).WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.ManualEdited))
						{
							((PSQueryPolicyRule)BaseRule).WebFormDefinition.Flags &= ~RulesFlagsEnum.ManualEdited;
						}

						var allRulesCache = RootNode.GetAllRulesCache(this.ParentVM.CommunicationManager);

						//Source commands for finded rules to update
						var commandExecuted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

						foreach (PSQueryPolicyRule rule in allRulesCache.Where(x => x.Type == RuleTypeHandleEnum.PSReport))
						{
							if (rule.PostCommands != null && rule.PostCommands.Count > 0)
							{
								foreach (var command in rule.PostCommands)
								{
									commandExecuted.Add(command.ExtCommandID);
								}
							}
						}

						// Same template lookup as in UpgradeThisRuleCommand; without a match only
						// the save, flag reset and refresh below take effect.
						var rBaseNew = allRulesCache.Find(z => z.RuleId == this.BaseRule.SourceTemplateRuleId && z.Type == RuleTypeHandleEnum.Source);
						if (rBaseNew != null)
						{
							var rBase = (PSQueryPolicyRule)this.BaseRule;
							// Unlike UpgradeThisRuleCommand, EnabledInFreeWareMode is left as the
							// rule has it.
							rBase.PreCommands = rBaseNew.PreCommands;
							rBase.QueryCommands = rBaseNew.QueryCommands;
							rBase.ActionCommands = rBaseNew.ActionCommands;
							rBase.ReplicationParameters = rBaseNew.ReplicationParameters;

							var relRulesToRun = rBaseNew.RelatedRulesToRun != null ? new List<CmdLetCommand>(rBaseNew.RelatedRulesToRun) : null;
							if (relRulesToRun == null)
							{
								relRulesToRun = new List<CmdLetCommand>();
							}

							if (rBase.RelatedRulesToRun != null && rBase.RelatedRulesToRun.Count > 0)
							{
								foreach (var exR in rBase.RelatedRulesToRun)
								{
									var rrrGuid = GetPostRuleId(exR);
									var findInLstNew = relRulesToRun.Find(gR => GetPostRuleId(gR) == rrrGuid);
									if (findInLstNew == null)
									{
										relRulesToRun.Add(exR);
									}
								}
							}

							rBase.RelatedRulesToRun = relRulesToRun;

							// Post commands follow the same rule as above: a template without a
							// post command list leaves the rule with none.
							var pstCmds = new List<CmdLetCommand>();

							if (rBaseNew.PostCommands != null)
							{
								pstCmds.AddRange(rBaseNew.PostCommands);

								foreach (var item in rBase.PostCommands ?? new List<CmdLetCommand>())
								{
									if (commandExecuted.Contains(item.ExtCommandID))
									{
										var findCmd = pstCmds.Find(o => string.Compare(o.ExtCommandID, item.ExtCommandID, StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(o.DisplayName, item.DisplayName, StringComparison.OrdinalIgnoreCase) == 0);
										if (findCmd == null)
										{
											pstCmds.Add(item);
										}
									}
								}
							}

							rBase.PostCommands = pstCmds;

							var dRules = new List<string>();

							if (!(string.IsNullOrWhiteSpace(rBaseNew.FormId)))
							{
								foreach (var achar in rBaseNew.FormId.Split(new char[] { ',' }).ToList())
								{
									if (!string.IsNullOrWhiteSpace(achar) && !dRules.Contains(achar))
									{
										dRules.Add(achar);
									}
								}
							}

							// All of the rule's own non-blank form ids are kept, not just those in
							// UtilsForms. Example: template A,B and rule B,Z give A,B,Z.
							if (!(string.IsNullOrWhiteSpace(rBase.FormId)))
							{
								foreach (var achar in rBase.FormId.Split(new char[] { ',' }).ToList())
								{
									if (!string.IsNullOrWhiteSpace(achar) && !dRules.Contains(achar))
									{
										dRules.Add(achar);
									}
								}
							}

							if (dRules.Count > 0)
							{
								rBase.FormId = string.Join(",", dRules);
							}
							else
							{
								rBase.FormId = string.Empty;
							}

							// HelpURL is assigned only here in this variant, after the form ids
							// are merged.
							rBase.HelpURL = rBaseNew.HelpURL;


							// Variable values merge as above: missing Ids are added and existing
							// entries keep their settings.
							if (rBaseNew.QueryVarVals != null && rBaseNew.QueryVarVals.Count > 0)
							{
								if (rBase.QueryVarVals == null)
								{
									rBase.QueryVarVals = new List<ExtSetVal>();
								}

								foreach (var aQueryVarVals in rBaseNew.QueryVarVals)
								{
									var findIn = rBase.QueryVarVals.Find(z => z.Id == aQueryVarVals.Id);
									if (findIn == null)
									{
										rBase.QueryVarVals.Add(aQueryVarVals);
									}
								}
							}

							if (rBaseNew.ActionVarVals != null && rBaseNew.ActionVarVals.Count > 0)
							{
								if (rBase.ActionVarVals == null)
								{
									rBase.ActionVarVals = new List<ExtSetVal>();
								}

								foreach (var aQueryVarVals in rBaseNew.ActionVarVals)
								{
									var findIn = rBase.ActionVarVals.Find(z => z.Id == aQueryVarVals.Id);
									if (findIn == null)
									{
										rBase.ActionVarVals.Add(aQueryVarVals);
									}
								}
							}

							if (rBaseNew.OutputVarVals != null && rBaseNew.OutputVarVals.Count > 0)
							{
								if (rBase.OutputVarVals == null)
								{
									rBase.OutputVarVals = new List<ExtSetVal>();
								}

								foreach (var aQueryVarVals in rBaseNew.OutputVarVals)
								{
									var findIn = rBase.OutputVarVals.Find(z => z.Id == aQueryVarVals.Id);
									if (findIn == null)
									{
										rBase.OutputVarVals.Add(aQueryVarVals);
									}
								}
							}
						}

						// The cached lists are reset only when this single save succeeds.
						if (this.Save(true))
						{
							this._relatedRulesToRunActionsList = null;
							this._postProcActionsList = null;
							this._queryCommandsList = null;
							this._preProcActionsList = null;
							this._actionsList = null;
							this._webGetCommandsList = null;
							this._webValidateCommandsList = null;
							this.Fill();
							this.Notify("");
						}

						// As above, the flag is cleared and the parent's rule list refreshed even
						// when the save fails.
						fUpgradeRequred = null;
						this.Notify("");
						this.ParentVM.FillBuissnessRules(BaseRule.RuleId);
					}
				}, () => { return true; });
			}
		}
	}
}

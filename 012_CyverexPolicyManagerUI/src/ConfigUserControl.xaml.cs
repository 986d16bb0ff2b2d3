/*
 * Supplies view-model pieces for a policy configuration UI. It has value/label pairs for schedule
 * enums, schedule-kind string constants, SecureString conversion helpers and a wizard page item
 * whose colour shows whether its notification e-mail passes a pattern check. It also has items
 * that turn a rule's stored variable values into editable parameter view models and write edits
 * back. RuleConfigurationSettingsItem's constructor builds the parameter set that Save later
 * reads. ExtSettingsItemCopyRulesWizard fills its parameters from cached or default values, and
 * GetResult reads them back. Both reach rules and module definitions through
 * ParentVM.CommunicationManager.
 */
using Cyverex.PolicyManager;
using Cyverex.PolicyManager.Common;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Search;
using Ionic.Zip;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Cyverex.PolicyManagerUI {
	/// <summary>
	/// Pairs an enum value with a display name so a list control can show the name and bind to the
	/// value; the next three classes follow the same shape.
	/// </summary>
	public class DaysInfo {
		public PmWeekDayEnum Value { get; set; }
		public string Name { get; set; }
	}

	public class MonthsInfo {
		public PmMonthEnum Value { get; set; }
		public string Name { get; set; }
	}

	public class WeekInfo {
		public PmMonthWeekNumberEnum Value { get; set; }
		public string Name { get; set; }
	}

	/// <summary>
	/// Unlike the three classes above, this one uses System.DayOfWeek rather than a policy-manager
	/// enum.
	/// </summary>
	public class DayInfo {
		public DayOfWeek Value { get; set; }
		public string Name { get; set; }
	}

	/// <summary>
	/// Schedule kinds kept as strings, each constant's value equal to its own name.
	/// </summary>
	public class PmScheduleType {
		public const String Undefined = "Undefined";
		public const String OneTime = "OneTime";
		public const String Monthly = "Monthly";
		public const String Weekly = "Weekly";
		public const String Daily = "Daily";
		public const String Hourly = "Hourly";
	}

	public static class SExt {
		/// <summary>
		/// Copies each character into a new SecureString and makes it read-only so it cannot be
		/// changed afterwards; null input gives null, and empty input gives an empty read-only
		/// instance.
		/// </summary>
		public static System.Security.SecureString ToSecureString(this IEnumerable<char> input) {
			if (input == null) return null;
			var ucs = new SecureString();
			foreach (char ch in input)
				ucs.AppendChar(ch);
			ucs.MakeReadOnly();
			return ucs;
		}

		/// <summary>
		/// Marshals the secret into an unmanaged BSTR and copies it into an ordinary managed
		/// string; the finally block zeroes and frees the BSTR even when the copy throws.
		/// </summary>
		public static string ToInsecureString(this System.Security.SecureString input) {
			if (input == null) return null;
			var ptr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(input);
			try {
				return System.Runtime.InteropServices.Marshal.PtrToStringBSTR(ptr);
			}
			finally {
				System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(ptr);
			}
		}
	}

	/// <summary>
	/// IsLastPage is defined as the negation of IsFirstPage, so each item counts as exactly one of
	/// the two.
	/// </summary>
	public class WizardConfigPageEmptyItem : LeftTreeItem {
		public Boolean IsFirstPage { get; set; }
		public Boolean IsLastPage {
			get {
				return !IsFirstPage;
			}
		}

		/// <summary>
		/// Green is shown when the notification e-mail passes EmailSpecified, yellow otherwise.
		/// </summary>
		static readonly System.Windows.Media.SolidColorBrush GreenBrush = new SolidColorBrush(Color.FromArgb(255, 0, 176, 80));
		static readonly System.Windows.Media.SolidColorBrush YellowBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xFF, 0x00));
		public Boolean EmailSpecified() {
			if (!String.IsNullOrWhiteSpace(NotifyEmail) && Regex.IsMatch(NotifyEmail, @"^[a-zA-Z][\w\.-]*[a-zA-Z0-9]@[a-zA-Z0-9][\w\.-]*[a-zA-Z0-9]\.[a-zA-Z][a-zA-Z\.]*[a-zA-Z]$")) {
				return true;
			}
			return false;
		}
		public System.Windows.Media.Brush SectionBrush {
			get {
				if (EmailSpecified()) {
					return WizardConfigPageEmptyItem.GreenBrush;
				} else {
					return WizardConfigPageEmptyItem.YellowBrush;
				}
			}
		}

		String _notifyEmail;
		public String NotifyEmail {
			get { return _notifyEmail; }
			set {
				_notifyEmail = value;
				// SectionBrush is derived from the e-mail, so it is notified as well; otherwise a
				// binding to the colour would keep showing the old state.
				Notify("NotifyEmail");
				Notify("SectionBrush");
			}
		}
	}

	public class RuleConfigurationSettingsItem : LeftTreeItem {
		protected CmdLetsUI.ParameterSetExtViewModel _settingsValues;

		public CmdLetsUI.ParameterSetExtViewModel SettingsValues {
			get { return _settingsValues; }
		}
		Guid _ruleId;

		public Guid RuleId {
			get { return _ruleId; }
		}

		String _properties;
		List<PoShSetting> _listQueryDef;
		List<PoShSetting> _listActionDef;
		List<PoShSetting> _listOutputDef;

		/// <summary>
		/// Copies each parameter's current value into its InitValue, then fetches the rule again.
		/// It overwrites every query, action and output variable whose Id matches a parameter name
		/// case-insensitively, turning null values into "". Variables with no matching parameter
		/// keep their stored value. Any exception, including one from an unset parameter set, is
		/// only logged.
		/// </summary>
		public void Save() {
			try {
				var listParam = _settingsValues.GetParams(true);

				foreach (var param in _settingsValues.Parameters) {
					// "as string" gives null for a non-string value, so such a parameter's
					// InitValue becomes null.
					param.InitValue = param.Value as string;
				}

				var rule = ParentVM.CommunicationManager.GetRule(_ruleId);
				if (rule != null) {
					foreach (var rule_source in ((PSQueryPolicyRule)rule).QueryVarVals) {
						var variableVal = listParam.Find(z => String.Compare(z.ParamName, rule_source.Id, StringComparison.OrdinalIgnoreCase) == 0);
						if (variableVal != null) {
							rule_source.Val = variableVal.Value ?? "";
						}
					}

					foreach (var rule_source in ((PSQueryPolicyRule)rule).ActionVarVals) {
						var variableVal = listParam.Find(z => String.Compare(z.ParamName, rule_source.Id, StringComparison.OrdinalIgnoreCase) == 0);
						if (variableVal != null) {
							rule_source.Val = variableVal.Value ?? "";
						}
					}

					foreach (var rule_source in ((PSQueryPolicyRule)rule).OutputVarVals) {
						var variableVal = listParam.Find(z => String.Compare(z.ParamName, rule_source.Id, StringComparison.OrdinalIgnoreCase) == 0);
						if (variableVal != null) {
							rule_source.Val = variableVal.Value ?? "";
						}
					}

					this.ParentVM.CommunicationManager.UpdateRule(rule);
				}
			} catch (Exception ex) {
				PM.GetLog().Trace(ex, "Save>>");
			}
		}

		/// <summary>
		/// properties is a comma-separated list of variable ids to expose; entries are not trimmed,
		/// so "A, B" yields " B", which matches no id.
		/// </summary>
		public RuleConfigurationSettingsItem(ConfigWindowViewModel parentVM, Guid ruleId, String properties)
		{
			_ruleId = ruleId;
			_properties = properties;

			var spltProps = properties.Split(',').ToList();

			this.ParentVM = parentVM;
			var rule = this.ParentVM.CommunicationManager.GetRule(ruleId);
			List<CmdLetsUI.ParameterExtViewModel> paramsTemp = new List<CmdLetsUI.ParameterExtViewModel>();
			List<CmdLetsUI.ParameterExtViewModel> paramSettings = new List<CmdLetsUI.ParameterExtViewModel>();


			var opt = new List<ExtSetVal>(((PSQueryPolicyRule)rule).QueryVarVals);
			opt.AddRange(new List<ExtSetVal>(((PSQueryPolicyRule)rule).ActionVarVals));
			opt.AddRange(new List<ExtSetVal>(((PSQueryPolicyRule)rule).OutputVarVals));

			var supportedFormsId = ((PSQueryPolicyRule)rule).FormId;

			// With a blank FormId nothing is built and _settingsValues stays null.
			if (!String.IsNullOrWhiteSpace(supportedFormsId)) {
				var modules = RootNode.GetModulesInformation(this.ParentVM.CommunicationManager);

				_listQueryDef = new List<PoShSetting>();
				_listActionDef = new List<PoShSetting>();
				_listOutputDef = new List<PoShSetting>();

				// FormId may name several forms separated by commas; the set drops repeated ids,
				// and Trim affects only the whole string.
				var settingsDefs = new HashSet<String>(supportedFormsId.Trim().Split(','));
				foreach (var f in settingsDefs) {
					// Form ids match ordinally and case-sensitively. The break leaves only the
					// loop over one module's forms, so matching forms in later modules are merged
					// too. A variable whose Id was already seen, compared case-insensitively, is
					// skipped.
					foreach (var extension in modules.Where(e => e.FormDefinitions != null)) {
						foreach (var form in extension.FormDefinitions) {
							if (String.CompareOrdinal(form.FormId, f) == 0) {
								if (form.QueryVariables != null) {
									foreach (var i in form.QueryVariables) {
										if (_listQueryDef.Find(r => String.Compare(r.Id, i.Id, StringComparison.OrdinalIgnoreCase) == 0) == null) {
											_listQueryDef.Add(i);
										}

									}
								}
								if (form.ActionVariables != null) {
									foreach (var i in form.ActionVariables) {
										if (_listActionDef.Find(r => String.Compare(r.Id, i.Id, StringComparison.OrdinalIgnoreCase) == 0) == null) {
											_listActionDef.Add(i);
										}

									}
								}
								if (form.OutputVariables != null) {
									foreach (var i in form.OutputVariables) {
										if (_listOutputDef.Find(r => String.Compare(r.Id, i.Id, StringComparison.OrdinalIgnoreCase) == 0) == null) {
											_listOutputDef.Add(i);
										}

									}
								}
								break;
							}
						}
					}
				}

				// Stored values come only from the first module whose BusinessRules contains this
				// rule id.
				var queryVals = new List<ExtSetVal>();
				foreach (var extension in modules) {
					if (extension.BusinessRules != null && extension.BusinessRules.Count > 0) {
						var rule2 = extension.BusinessRules.Find(z => z.RuleId == ruleId);
						if (rule2 != null) {
							queryVals.AddRange(new List<ExtSetVal>(rule2.QueryVarVals));
							queryVals.AddRange(new List<ExtSetVal>(rule2.ActionVarVals));
							queryVals.AddRange(new List<ExtSetVal>(rule2.OutputVarVals));
							break;
						}
					}
				}

				var finalDefinition = new List<PoShSetting>(_listQueryDef);
				finalDefinition.AddRange(new List<PoShSetting>(_listActionDef));
				finalDefinition.AddRange(new List<PoShSetting>(_listOutputDef));

				// Only definitions named in properties become parameters. They appear in
				// definition order (query, then action, then output), not in the order properties
				// lists them.
				foreach (var s in finalDefinition.Where(a => spltProps.Contains(a.Id, StringComparer.OrdinalIgnoreCase)).ToList()) {
					// Syntax is resolved with Type.GetType, and an unresolved name yields null,
					// which falls back to string below; names containing PSCredential or
					// SwitchParameter are mapped directly to those PowerShell types.
					var type = String.IsNullOrWhiteSpace(s.Syntax) ? typeof(string) : Type.GetType(s.Syntax);
					if (!String.IsNullOrWhiteSpace(s.Syntax) && s.Syntax.Contains("PSCredential")) {
						type = typeof(System.Management.Automation.PSCredential);
					}
					if (!String.IsNullOrWhiteSpace(s.Syntax) && s.Syntax.Contains("SwitchParameter")) {
						type = typeof(System.Management.Automation.SwitchParameter);
					}

					// The filter below also drops entries whose Name is null.
					var extendedPossibleValues = s.ExtendedPossibleValues;

					//Remove obsolete
					extendedPossibleValues =
					extendedPossibleValues.Where(b => b.Name != null && b.Name.IndexOf("(Obsolete)", StringComparison.OrdinalIgnoreCase) == -1).ToList();

					// Two view models are built from the same definition, and only this first one
					// goes into the parameter set that Save reads.
					var myCmdLet = new CmdLetsUI.ParameterExtViewModel(
						new CmdLetsUI.MyCommandParameterInfo(null) {
							Name = s.Id,
							IsMandatory = s.Mandatory,
							ParameterType = type ?? typeof(string),
							Attributes = new System.Collections.ObjectModel.ReadOnlyCollection<System.Attribute>(new List<Attribute>()),
							PossibleValues = s.PossibleValues,
							ExtendedPossibleValues = extendedPossibleValues,
							SelectAnyPV = s.SelectAnyPV,
						},
						String.Empty,
						new PoShParameter() {
							Label = s.Name,
							ValuePicker = s.ValuePicker,
							ValuePickerOptions = s.ValuePickerOptions,
							AltValuePicker = s.AltValuePicker,
							AltValuePickerOptions = s.AltValuePickerOptions,
							Name = s.Id,
							TopLabel = s.TopLabel,
							BottomLabel = s.BottomLabel,
							GroupName = s.GroupName,
							IsGroupExpanded = s.IsGroupExpanded,
						}, false) {
						Hwnd = ParentVM.Hwnd,
						PossibleValues = s.PossibleValues,
						ExtendedPossibleValues = extendedPossibleValues,
						SelectAnyPV = s.SelectAnyPV,
						DisableQuote = true,
						RefRule = null
					};

					var myCmdLetAlt = new CmdLetsUI.ParameterExtViewModel(
						new CmdLetsUI.MyCommandParameterInfo(null) {
							Name = s.Id,
							IsMandatory = s.Mandatory,
							ParameterType = type ?? typeof(string),
							Attributes = new System.Collections.ObjectModel.ReadOnlyCollection<System.Attribute>(new List<Attribute>()),
							PossibleValues = s.PossibleValues,
							ExtendedPossibleValues = extendedPossibleValues,
							SelectAnyPV = s.SelectAnyPV,
						},
						String.Empty,
						new PoShParameter() {
							Label = s.Name,
							ValuePicker = s.ValuePicker,
							ValuePickerOptions = s.ValuePickerOptions,
							AltValuePicker = s.AltValuePicker,
							AltValuePickerOptions = s.AltValuePickerOptions,
							Name = s.Id,
							PossibleValues = s.PossibleValues,
							ExtendedPossibleValues = extendedPossibleValues,
							SelectAnyPV = s.SelectAnyPV,
							TopLabel = s.TopLabel,
							BottomLabel = s.BottomLabel,
							GroupName = s.GroupName,
							IsGroupExpanded = s.IsGroupExpanded,
						}, false) {
						Hwnd = ParentVM.Hwnd,
						PossibleValues = s.PossibleValues,
						ExtendedPossibleValues = extendedPossibleValues,
						SelectAnyPV = s.SelectAnyPV,
						DisableQuote = true,
						RefRule = null
					};

					// Unlike the other lookups here, this Id match is exact and case-sensitive. A
					// missing stored value leaves InitValue unset, and a null one becomes "".
					var sVarVal = queryVals.Find(z => z.Id == s.Id);
					if (sVarVal != null) {
						myCmdLet.InitValue = sVarVal.Val ?? "";
						myCmdLetAlt.InitValue = myCmdLet.InitValue;
					}

					paramsTemp.Add(myCmdLet);
					paramSettings.Add(myCmdLetAlt);
				}

				this._settingsValues = new CmdLetsUI.ParameterSetExtViewModel(string.Empty, paramsTemp);
			}
		}
	}

	public class SettingVariable {
		public String Name { get; set; }
		public String Variable { get; set; }
	}

	/// <summary>
	/// Wizard variant of the extension settings item that pre-fills the AD web query scope settings
	/// and keeps the scope variables in step.
	/// </summary>
	public class ExtSettingsItemCopyRulesWizard : ExtSettingsItem {
		public ExtSettingsItemCopyRulesWizard(ExtensionsConfigContrainer parentSettingContrainer, String extensionID, String extensionName, List<PoShSetting> listSettingDef, Boolean isSupportExtEnabledFunctionality)
		: base(parentSettingContrainer, extensionID, extensionName, listSettingDef, isSupportExtEnabledFunctionality, null) {
		}

		/// <summary>
		/// Runs only when FormScope changes to a non-blank value. It snapshots the current
		/// parameter values, copies the new value into FormScope and the three FormActionScope
		/// variables where present, and then calls FillSettings.
		/// </summary>
		public override void PickerValueChanged(object sender, Cyverex.PolicyManagerUI.CmdLetsUI.PickerValueInformArgs e) {
			var paramName = e.ParamName;
			var paramValue = e.ParamValue;

			if (String.Compare(e.ParamName, "FormScope", StringComparison.OrdinalIgnoreCase) == 0 && !String.IsNullOrWhiteSpace(paramValue)) {
				this.ExtSettings = new List<ExtSetVal>();
				this.ExtSettings = GetResult();

				var listVars = new string[] { "FormScope", "FormActionScope2", "FormActionScope3", "FormActionScope4" };
				foreach (var v in listVars) {
					var variableVal = this.ExtSettings.Find(o => o.Id == v);
					if (variableVal != null) {
						variableVal.Val = paramValue;
					}
				}

				FillSettings();
			}
		}

		public List<ExtSetVal> ExtSettings { get; set; }

		/// <summary>
		/// A non-empty ExtSettings, such as the one set on a FormScope change, is returned as is.
		/// Otherwise it builds defaults from the PM.Ext.AD module: FormScope's default from the
		/// WebQueryDefault form, then every query variable default from the WebQueryScopes form. A
		/// missing module, form or FormScope definition throws, is logged, and yields the list
		/// gathered so far, often empty.
		/// </summary>
		protected override List<ExtSetVal> GetExtSettingsValues() {
			if (this.ExtSettings != null && this.ExtSettings.Count > 0) {
				return this.ExtSettings;
			}

			var settingsValues = new List<ExtSetVal>();
			try {

				var modules = RootNode.GetModulesInformation(this._parentSettingContrainer.ParentVM.CommunicationManager);
				if (modules == null || modules.Count == 0) {
					throw new InvalidOperationException();
				}

				var moduleAD = modules.Find(f => f.Id == "PM.Ext.AD");
				if (moduleAD == null) {
					throw new InvalidOperationException();
				}

				var formWebQueryDefault = moduleAD.FormDefinitions.Find(f => f.FormId == "PM.Ext.AD.WebQueryDefault");
				var formWebQueryScopes = moduleAD.FormDefinitions.Find(f => f.FormId == "PM.Ext.AD.WebQueryScopes");

				if (formWebQueryDefault == null || formWebQueryScopes == null) {
					throw new InvalidOperationException();
				}

				var defFormScope = formWebQueryDefault.QueryVariables.Find(ps => ps.Id == "FormScope");
				settingsValues.Add(new ExtSetVal() {
					Id = "FormScope",
					Val = defFormScope.Default
				});

				settingsValues.AddRange(
					formWebQueryScopes.QueryVariables.Select(
					defV => new ExtSetVal() {
						Id = defV.Id,
						Val = defV.Default
					}).ToList());
			} catch (Exception ex) {
				PM.GetLog().Trace(ex, "GetExtSettingsValues>>");
			}

			return settingsValues;
		}

		/// <summary>
		/// Turns each parameter from GetParams(true) into an Id/Val pair, with null values becoming
		/// ""; a parameter A with no value gives {Id "A", Val ""}, and an empty parameter list
		/// gives an empty result.
		/// </summary>
		public List<ExtSetVal> GetResult() {
			var list = new List<ExtSetVal>();

			var params1 = _settingsValues.GetParams(true);
			if (params1.Count != 0) //validation OK
			{
				foreach (var p in params1) {
					list.Add(new ExtSetVal { Id = p.ParamName, Val = p.Value ?? "" });
				}
			}
			return list;
		}
	}
}

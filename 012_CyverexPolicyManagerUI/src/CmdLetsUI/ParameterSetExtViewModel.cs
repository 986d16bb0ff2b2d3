namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Management.Automation;

    using Cyverex.PolicyManager.Common;

    /// <summary>
    /// A parameter set view model.
    /// </summary>
    public class ParameterSetExtViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for Name property.
        /// </summary>
        private string name;
        /// <summary>
        /// Backing field for AllMandatoryParametersHaveValues property.
        /// </summary>
        private bool _allMandatoryParametersHaveValues;

        /// <summary>
        /// Re-raises picker changes from parameters that have a value picker or a PSCredential
        /// type, with this set as the sender.
        /// </summary>
        public event PickerValueChanged PickerValueChangedEvent;
        public bool WasInitialized { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Gets a name of a parameter set.
        /// </summary>
        public string Name
        {
            get
            {
                return this.name;
            }
        }

        /// <summary>
        /// Backing field for Parameters property.
        /// </summary>
        private List<ParameterExtViewModel> parameters;

        /// <summary>
        /// Gets a list of parameters.
        /// </summary>
        public List<ParameterExtViewModel> Parameters
        {
            get
            {
                return this.parameters;
            }
        }

        /// <summary>
        /// Gets a value indicating whether all mandatory parameters in this parameter set have values.
        /// </summary>
        public bool AllMandatoryParametersHaveValues
        {
            get
            {
                return this._allMandatoryParametersHaveValues;
            }

            set
            {
                if (this._allMandatoryParametersHaveValues != value)
                {
                    this._allMandatoryParametersHaveValues = value;
                    this.OnNotifyPropertyChanged(nameof(this.AllMandatoryParametersHaveValues));
                }
            }
        }

        /// <summary>
        /// Initialized a new instance of the ParameterSetExtViewModel class.
        /// </summary>
        /// <param name="name">Name of parameter set.</param>
        /// <param name="parameters">A collection of parameter view models.</param>
        public ParameterSetExtViewModel(string name, List<ParameterExtViewModel> parameters)
        {
            // The list is stored as given, not copied. Parameters added to it later get no
            // subscriptions.
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }
                 
            this.name = name;
            this.parameters = parameters;

            foreach (var par in this.parameters)
            {
                // Only mandatory parameters can change AllMandatoryParametersHaveValues, so only
                // they are watched.
                if (par.IsMandatory)
                {
                    par.PropertyChanged += new PropertyChangedEventHandler(this.MandatoryParameter_PropertyChanged);
                }

                if (!String.IsNullOrWhiteSpace(par.ValuePicker) || 
                    (par.Parameter != null && par.Parameter.ParameterType != null && par.Parameter.ParameterType == typeof(PSCredential)))
                {
                    par.PickerValueChangedEvent +=
                        new PickerValueChanged(this.ValuePickerParameter_PropertyChanged);
                }
            }

            // Sets the initial state. The field starts false, so a notification is raised only
            // when the set turns out complete.
            this.EvaluateAllMandatoryParametersHaveValues();
        }

        /// <summary>
        /// Return list of parameters added by user.
        /// </summary>
        /// <returns></returns>
        public List<CmdLetParamsInfo> GetParams(bool switchMode = false)
        {
            List<CmdLetParamsInfo> lst = new List<CmdLetParamsInfo>();
            if (Parameters == null || Parameters.Count == 0)
                return lst;

            foreach(var p in Parameters)
            {
                if (p.Value != null)
                {
                    // Switch values have to be boxed bools for the cast below.
                    if (p.Parameter.ParameterType == typeof(SwitchParameter))
                    {
                        // switch is umportant, if value specified as true set BoolValue.if false, just skip
                        if ((bool)p.Value == true)
                        {
                            if (switchMode == true)
                            {
                                lst.Add(new CmdLetParamsInfo()
                                {
                                    ParamName = p.Name,
                                    Value = "true"
                                });
                            }
                            else
                            {
                                lst.Add(new CmdLetParamsInfo()
                                {
                                    ParamName = p.Name,
                                    Value = null
                                });

                            }
                        }
                        else
                        {
                            if (switchMode == true)
                            {
                                lst.Add(new CmdLetParamsInfo()
                                {
                                    ParamName = p.Name,
                                    Value = "false"
                                });

                            }

                        }
                    }
                    else
                    {
                        string StrValue = p.Value.ToString();
                        if (switchMode == true)
                        {
                            lst.Add(new CmdLetParamsInfo()
                            {
                                ParamName = p.Name,
                                Value = StrValue
                            });
                        }
                        else
                        {
                            if (StrValue.Length > 0)
                            {
                                lst.Add(new CmdLetParamsInfo()
                                {
                                    ParamName = p.Name,
                                    Value = StrValue
                                });
                            }
                        }
                    }
                }
            }
            return lst;
        }

        /// <summary>
        /// How many parameters there are for command other then parameters in shared parameter set.
        /// </summary>
        /// <returns>Number of specific parameters.</returns>
        public int GetIndividualParameterCount()
        {
            // if no parameters at all, then nothing to order and count
            if (this.Parameters == null || this.Parameters.Count == 0)
            {
                return 0;
            }

            var res = 0;
            // traversing the list
            foreach (var parameter in this.Parameters)
            {
                // if a parameter is in __AllParameterSets, we should stop because parameters are ordered like that the rest are all shared
                if (parameter.IsInSharedParameterSet)
                {
                    return res;
                }

                res++;
            }

            return res;
        }

        #region Internal Methods

        /// <summary>
        /// Compare two parameter view models.
        /// </summary>
        /// <param name="source">Source.</param>
        /// <param name="target">Target.</param>
        /// <returns>Comparison result.</returns>
        internal static int Compare(ParameterExtViewModel source, ParameterExtViewModel target)
        {
            // if source is mandatory and the target isn't source should come first in order
            if (source.Parameter.IsMandatory && !target.Parameter.IsMandatory)
            {
                return -1;
            }

            // if target is mandatory and the source isn't target should come first in order
            if (!source.Parameter.IsMandatory && target.Parameter.IsMandatory)
            {
                return 1;
            }

            return string.Compare(source.Parameter.Name, target.Parameter.Name);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Checks if all mandatory parameters have values set up and setups AllMandatoryParametersHaveValues accordingly.
        /// </summary>
        private void EvaluateAllMandatoryParametersHaveValues()
        {
            var result = true;

            foreach (var parameter in this.parameters)
            {
                // One mandatory parameter without a value makes the whole set incomplete, so
                // scanning stops there.
                if (parameter.IsMandatory && !parameter.HasValue)
                {
                    result = false;
                    break;
                }
            }

            this.AllMandatoryParametersHaveValues = result;
        }

        /// <summary>
        /// General function for signaling property value change.
        /// </summary>
        /// <param name="propertyName">String containing name of property that changed value.</param>
        private void OnNotifyPropertyChanged(string propertyName)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Invokes for PropertyChanged event from a ParameterViewModel and evaluates if all mandatory parameters have values.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Arguments.</param>
        private void MandatoryParameter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change to Value can change whether a mandatory parameter has a value.
            if (!e.PropertyName.Equals(nameof(ParameterExtViewModel.Value), StringComparison.Ordinal))
            {
                return;
            }

            this.EvaluateAllMandatoryParametersHaveValues();
        }

        /// <summary>
        /// Invoke for PropertyChanged event from a ParameterExtViewModel and call the event of this view model
        /// </summary>
        /// <param name="sender">ParameterExtViewModel.</param>
        /// <param name="e">Arguments.</param>
        private void ValuePickerParameter_PropertyChanged(object sender, PickerValueInformArgs e)
        {
            if (PickerValueChangedEvent != null)
                PickerValueChangedEvent(this, e);
        }
        #endregion
    }
}

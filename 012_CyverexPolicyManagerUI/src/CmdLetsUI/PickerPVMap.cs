/*
 * Turns a stored picker value into display text. Init must run first: it builds Value-to-Name
 * lookups from PredefinedValues and MapValues. GetDisplay returns the predefined name for the
 * whole value; otherwise it maps each comma-separated part and joins the results with Spliter.
 * PickerValueInformArgs carries a parameter name and value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    public class PickerValueInformArgs : EventArgs
    {
        public string ParamName { get; set; }
        public string ParamValue { get; set; }
    }

    public class PickerPVMapProperties
    {
        public string Spliter = ";";

        /// <summary>
        /// Example: with MapValues mapping "1" to "Admins", "1,7" becomes "Admins;7"; unmapped
        /// parts stay as they are, and a blank value gives an empty string.
        /// </summary>
        public string GetDisplay(string currentValue)
        {
            if (string.IsNullOrWhiteSpace(currentValue))
            {
                return string.Empty;
            }

            if (PredefDictionary != null && PredefDictionary.ContainsKey(currentValue))
            {
                return PredefDictionary[currentValue];
            }

            List<string> names = new List<string>();
            foreach (var item in currentValue.Split(','))
            {
                if (MapDictionary.ContainsKey(item))
                {
                    names.Add(MapDictionary[item]);
                }
                else
                {
                    names.Add(item);
                }
            }

            return string.Join(Spliter, names);

        }
        private Dictionary<string, string> MapDictionary { get; set; }
        private Dictionary<string, string> PredefDictionary { get; set; }
        public List<PV> PredefinedValues { get; set; }
        public List<PV> MapValues { get; set; }

        public void Init()
        {
            MapDictionary = new Dictionary<string, string>();
            PredefDictionary = new Dictionary<string, string>();

            // A Value listed twice keeps the Name of the later entry.
            foreach (var item in PredefinedValues)
            {
                PredefDictionary[item.Value] = item.Name;
            }

            foreach (var item in MapValues)
            {
                MapDictionary[item.Value] = item.Name;
            }
        }
    }
}

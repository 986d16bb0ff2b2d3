/*
 * Wraps an AttributePolicyDefinition for display and turns its admin units, web queries and
 * actions into bracketed, comma-separated summary strings. When an "all" flag is set, a starred
 * text replaces the list. Query and action ids are turned into names by the helper passed to the
 * constructor. AttrSecPolicy shows whether custom attribute info exists, and Update re-announces
 * only that value.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.AttrPolicyHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Cyverex.PolicyManagerUI
{
    public class AttrPolicyDef : Cyverex.CommonUI.VMBase
    {
        private AttributePolicyDefinition _def;
        private AttributePolicyHelprer PolHelper;

        public Guid Id
        {
            get
            {
                // A null definition gives Guid.Empty here rather than throwing.
                return _def == null ? Guid.Empty : _def.Id;
            }
        }

        public AttributePolicyDefinition Def
        {
            get { return _def; }
        }

        public AttrPolicyDef(AttributePolicyHelprer helper, AttributePolicyDefinition init)
        {
            _def = init;
            PolHelper = helper;
        }

        public string AdminUnits 
        { 
            get 
            {
                // The all-units flag wins over any listed units. For example, units X and
                // Self-Service-Internal give "[X,My Profile & Password]", and an empty list gives
                // an empty string.
                if (_def.AllAdminUnits)
                    return "* [All Admin Units]";
                if (_def.AdminUnit.Count > 0)
                {
                    List<string> a = new List<string>();
                    foreach(var au in _def.AdminUnit)
                    {
                        if (au == "Self-Service-Internal")
                            a.Add("My Profile & Password");
                        else
                            a.Add(au);
                    }

                    return string.Format("[{0}]", string.Join(",", a));
                }

                return string.Empty;
            } 
        }

        public string Views 
        {
            get
            {
                if (_def.AllWebQueries)
                    return "* [All Web Queries]";

                if (_def.WebQueries.Count > 0)
                {
                    string scopeextra = string.Empty;

                    StringBuilder strQueries = new StringBuilder();
                    foreach (var q in _def.WebQueries)
                    {
                        // The helper turns each query id into a display name. Queries pass false
                        // and actions pass true, and the scopeextra output is not used.
                        string query = PolHelper.GetWebRuleName(q, false, out scopeextra);
                        if (strQueries.Length > 0)
                            strQueries.Append(",");
                        strQueries.Append(query);
                    }

                    // string.Join gets the builder as one object, so the result is just the
                    // builder's text in brackets, for example "[Q1,Q2]".
                    return string.Format("[{0}]", string.Join(",", strQueries));
                }

                return string.Empty;
            }
        }

        public string Actions 
        { 
            get 
            {
                if (_def.AllActions)
                    return "* [All Actions]";

                if (_def.Actions.Count > 0)
                {
                    string scopeextra = string.Empty;

                    StringBuilder strActions = new StringBuilder();
                    foreach (var act in _def.Actions)
                    {
                        string action = PolHelper.GetWebRuleName(act, true, out scopeextra);
                        if (strActions.Length > 0)
                            strActions.Append(",");
                        strActions.Append(action);
                    }

                    return string.Format("[{0}]", string.Join(",", strActions));
                }

                // Unlike the admin unit and view summaries, an empty action list shows a text
                // instead of an empty string.
                return "* [No Actions]";
            } 
        }

        public string AttrSecPolicy 
        { 
            get 
            {
                // Any attribute info entry marks the policy as custom. A null definition or a null
                // or empty list shows "<default>".
                if (_def != null &&
                    _def.AttributesInfo != null &&
                    _def.AttributesInfo.Count > 0)
                {
                    return "<custom>";
                }

                return "<default>";
            } 
        }

        /// <summary>
        /// Raises a change notice for AttrSecPolicy only, so bindings to the other summaries are
        /// not refreshed by this call.
        /// </summary>
        public void Update()
        {
            Notify(() => AttrSecPolicy);
        }
    }
}

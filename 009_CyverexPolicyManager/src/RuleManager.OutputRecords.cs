/*
 * Flattens PowerShell pipeline output into a list of PpObj records, each holding typed name/value
 * pairs with values rendered as text by GetPreviewStringAdvanced. GetFromOutData branches on each
 * item's base object. A Hashtable gives one record per entry, a PSCustomObject gives one record of
 * its note properties, an AD property collection is walked through dynamic calls, and any other
 * object gives one record of its gettable instance properties. Exceptions in the last two branches
 * are logged at trace level, not rethrown.
 */
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;

using System.Management.Automation;
using System.Security.Cryptography.X509Certificates;
using Cyverex.Graph.Client;
using Cyverex.Graph.Common;
using Cyverex.License;
using Cyverex.Plugins.Common;
using Cyverex.PolicyManager.Common;
using CmDevicePolicyManager;
using CmDevicePolicyManager.Common;
using CmDevicePolicyManager.Common.Jobs;
using Microsoft.Win32;

namespace Cyverex.PolicyManager
{
    internal partial class RuleManager : IDisposable
    {
        public static List<PpObj> GetFromOutData(Collection<PSObject> outData)
        {
            List<PpObj> retList = new List<PpObj>();
            // Null or empty input returns an empty list, not null.
            if (outData != null && outData.Count > 0)
            {                
                foreach (PSObject o in outData)
                {
                    // Filled only by the non-Hashtable branches; it is recreated for each object,
                    // so records never share value lists.
                    List<PpObjVals> ltemp = new List<PpObjVals>();
                    if (o.BaseObject is Hashtable)
                    {
                        foreach (DictionaryEntry entry in ((Hashtable)o.BaseObject))
                        {
                            List<PpObjVals> entryVals = new List<PpObjVals>()
                            {
                                new PpObjVals() {VType = entry.Key.GetType().ToString(), Pv = entry.Key.ToString(), Pn="Key"},
                                new PpObjVals() {VType = entry.Value!= null?entry.Value.GetType().ToString():"string", Pv = entry.Value!= null? GetPreviewStringAdvanced(entry.Value): string.Empty, Pn = "Value"}

                            };
                            // Each entry becomes its own record. A Hashtable with three entries
                            // yields three records, all with the same OType.
                            retList.Add(new PpObj() { OType = o.BaseObject.GetType().ToString(), Vals = entryVals });
                        }
                    }
                    else if (o.BaseObject is PSCustomObject)
                    {
                        foreach (PSPropertyInfo property in o.Properties)
                            if (property is PSNoteProperty)
                            {
                                var prp = (PSNoteProperty)property;
                                // Only note properties are taken. A null value gets the literal
                                // VType "string", while the AD branch uses "System.String".
                                ltemp.Add(new PpObjVals() { VType = prp.Value != null ? prp.Value.GetType().ToString() : "string", Pv = prp.Value != null ? GetPreviewStringAdvanced(prp.Value) : string.Empty, Pn = prp.Name });
                            }

                        retList.Add(new PpObj() { OType = o.BaseObject.GetType().ToString(), Vals = ltemp });
                    }
                    else
                    {
                        if (o.TypeNames.Contains("Microsoft.ActiveDirectory.Management.ADPropertyCollection"))
                        {
                            try
                            {
                                // Dynamic dispatch resolves GetEnumerator, Key and Value at run
                                // time, because the AD types are matched only by type name.
                                dynamic config = o.BaseObject;
                                IDictionaryEnumerator enumerator = config.GetEnumerator();
                                // The first MoveNext positions on the first entry. The do-while
                                // then reads Current before advancing again.
                                enumerator.MoveNext();
                                do
                                {
                                    dynamic item = enumerator.Current;
                                    var key = item.Key;
                                    // Each entry's Value wraps the real data in its own Value
                                    // member. A missing inner value is stored as an empty string.
                                    if (item.Value != null && item.Value.Value != null)
                                    {
                                        var val = item.Value.Value;
                                        ltemp.Add(new PpObjVals() { VType = val.GetType().ToString(), Pv = GetPreviewStringAdvanced(val), Pn = key.ToString() });
                                    }
                                    else
                                    {
                                        ltemp.Add(new PpObjVals() { VType = typeof(string).ToString(), Pv = string.Empty, Pn = key.ToString() });
                                    }
                                } while (enumerator.MoveNext());
                                // The record is added only after the whole walk succeeds. An
                                // exception drops this object's record, including entries already
                                // read.
                                retList.Add(new PpObj() { OType = o.BaseObject.GetType().ToString(), Vals = ltemp });
                            }
                            catch (Exception ex)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(ex, "[GetFromOutData`] >>");
                            }
                        }
                        else
                        {
                            // Filters out static and write-only properties, since their values
                            // cannot be read from this instance.
                            foreach (PSPropertyInfo p in o.Properties.Where(pi => pi.IsGettable && pi.IsInstance))
                            {
                                try
                                {
                                    // A property getter can throw. The catch is per property, so
                                    // one failure does not lose the others. Unlike other branches,
                                    // null values are skipped here.
                                    var propertyValue = p.Value;
                                    if (propertyValue != null)
                                    {
                                        ltemp.Add(new PpObjVals() { VType = propertyValue.GetType().ToString(), Pv = GetPreviewStringAdvanced(propertyValue), Pn = p.Name });
                                    }
                                }
                                catch (Exception e)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace(e, "[GetFromOutData] >>");
                                }
                            }

                            // Added even when no property was readable, giving a record with an
                            // empty Vals list.
                            retList.Add(new PpObj() { OType = o.BaseObject.GetType().ToString(), Vals = ltemp });
                        }
                    }
                }
            }
            return retList;
        }
    }
}

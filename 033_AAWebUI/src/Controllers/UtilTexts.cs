/*
 * Serves UI texts keyed by Guid. Every GetText call rebuilds the table through SetWebTexts, then
 * returns the entry for id, or defText if there is none. The defaults load once and are cached,
 * and the current web settings can override each one with custom text.
 */
using System;
using System.Collections.Generic;
using System.Web;
using AAWebUI.Models;
using Cyverex.PolicyManager.Common;


namespace AAWebUI.Controllers
{
    public static class UtilTexts
    {
        public static Dictionary<string, string> WebTexts = new Dictionary<string, string>();

        //===============================================================
        // Get localized text
        //===============================================================
        public static string GetText(string id, string defText)
        {
            // Keys are upper-case Guid strings and the lookup is case-sensitive, so id must be in
            // that form.
            SetWebTexts();
            var texts = WebTexts;
            if (texts != null)
                if (texts.ContainsKey(id))
                    return texts[id];
            return defText;
        }

        //===============================================================
        // Set web texts
        //===============================================================
        static PolicyWebUiSettings _webSettings;
        private static Dictionary<Guid, string> MapWebTextMap;
        private static void SetWebTexts()
        {
            var texts = new Dictionary<string, string>();
            try
            {
                // Create new map, if not existing already
                if (MapWebTextMap == null)
                    MapWebTextMap = SharedWebStrings.GetDefaultWebStrings();

                // The settings are fetched again on every rebuild, so changed custom text shows up
                // on the next call.
                _webSettings = CommunicationMgr.GetCommunicationManager(true).GetWebSettings();

                foreach (var Entry in MapWebTextMap)
                {
                    string tmp = Entry.Value;  // Default text
                    if (_webSettings != null)
                        if (_webSettings.WebStrings != null)
                        {
                            PolicyWebString s = _webSettings.WebStrings.Find(x => x.Id == Entry.Key);
                            if (s != null)
                                tmp = s.Custom;
                        }


                    // Blank custom text falls back to the default.
                    texts.Add(Entry.Key.ToString().ToUpper(), string.IsNullOrWhiteSpace(tmp) ? Entry.Value : tmp);
                }
            }
            catch { }
            finally { WebTexts = texts; }
        }

    }
}

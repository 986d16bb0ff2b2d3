/*
 * Remembers a message box result and checkbox state per cookie string in one static dictionary
 * shared by all callers; Get reads an entry back, and Set stores or replaces it.
 */
using System.Windows;
using System.Collections.Generic;

namespace Cyverex.PolicyManagerUI
{
    public class Status
    {
        public MessageBoxResult MbResult { get; set; }
        public bool IsChecked { get; set; }
    }

    public static class DoNotShowStatus
    {
        public static Dictionary<string, Status> Dictionary = new Dictionary<string, Status>();

        public static Status Get(string cookie)
        {
            if (Dictionary.ContainsKey(cookie))
                return Dictionary[cookie];
            // Unknown cookies get a fresh unchecked Status with None, which is not stored, so
            // changing it affects nothing until passed to Set.
            return new Status() { IsChecked = false, MbResult = MessageBoxResult.None };
        }

        public static void Set(string cookie, Status status)
        {
            if (Dictionary.ContainsKey(cookie))
                Dictionary[cookie] = status;
            else
                Dictionary[cookie] = status;
        }
    }
}

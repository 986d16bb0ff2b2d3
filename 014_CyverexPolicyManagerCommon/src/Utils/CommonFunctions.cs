using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Cyverex.PolicyManager.Common.AttrPolicyHelper;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Cyverex.PolicyManager.Common.Utils
{
    /// <summary>
    /// Writes to the Windows event log under one source name; one instance is kept per source.
    /// </summary>
    public class EventLogger
    {
        private const string EventSourceName = "Daltator Administrator Service";
        private static readonly ConcurrentDictionary<string, EventLogger> Instances = new ConcurrentDictionary<string, EventLogger>();
        private readonly string _eventSource;

        /// <summary>
        /// Initializes a new instance of the <see cref="EventLogger" /> class.
        /// </summary>
        private EventLogger(string eventSource)
        {
            _eventSource = eventSource;
        }

        /// <summary>
        /// Gets the specific instance
        /// </summary>
        /// <returns>The get instance.</returns>
        /// <param name="eventSource">Event source.</param>
        public static EventLogger GetInstance(string eventSource)
        {
            // Null or blank sources all share the default source name and its instance.
            if (string.IsNullOrWhiteSpace(eventSource))
                eventSource = EventSourceName;

            // Under contention GetOrAdd may run the factory more than once, but only one instance
            // is stored and returned.
            return Instances.GetOrAdd(eventSource, key => new EventLogger(key));
        }

        /// <summary>
        /// Writes the event log.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="type">Type.</param>
        public void WriteEventLog(string message, EventLogEntryType type = EventLogEntryType.Information, params object[] args)
        {
            // The message is formatted only when args are given, so braces in a plain message stay
            // literal. With args, unescaped braces make string.Format throw FormatException. A
            // null message throws here or on the next line.
            string buf = args?.Length > 0 ? string.Format(message, args) : message;
            // Cuts overlong text to its first 16000 characters instead of passing it whole to the
            // event log.
            if (buf.Length > 16000)
            {
                buf = buf.Substring(0, 16000);
            }

            EventLog.WriteEntry(_eventSource, buf, type);
        }


        /// <summary>
        /// Writes the event log.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="eventId">Event Identifier</param>
        /// <param name="type">Type.</param>
        public void WriteEventLog(string message, int eventId, EventLogEntryType type = EventLogEntryType.Information, params object[] args)
        {
            // A call with an int second argument binds to this overload, not the type overload. It
            // uses the same formatting and 16000-character cap.
            string buf = args?.Length > 0 ? string.Format(message, args) : message;
            if (buf.Length > 16000)
            {
                buf = buf.Substring(0, 16000);
            }

            EventLog.WriteEntry(_eventSource, buf, type, eventId);
        }


        /// <summary>
        /// Writes the event log.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="eventId">Event Identifier</param>
        /// <param name="bigJsonData">Big Json Conetnt.</param>
        /// <param name="type">Type.</param>
        public void WriteEventLog(string message, int eventId, string bigJsonData, EventLogEntryType type = EventLogEntryType.Information)
        {
            // bigJsonData goes into the entry's binary data, not its message; a null value throws
            // ArgumentNullException here.
            byte[] bytes = Encoding.UTF8.GetBytes(bigJsonData);

            // Keeps at most 61440 bytes (30720 * 2). The cut is by byte, so a multi-byte UTF-8
            // character at the boundary can be split.
            if (bytes.Length > 30720 * 2)
            {
                byte[] rawData = new byte[30720 * 2];
                Array.Copy(bytes, 0, rawData, 0, 30720 * 2);
                bytes = rawData;
            }

            // Category is 0. The message is passed as is, without formatting or the
            // 16000-character cap.
            EventLog.WriteEntry(_eventSource, message, type, eventId, 0, bytes);
        }

        /// <summary>
        /// Writes the error event log.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="eventId">Event Identifier</param>
        public void WriteErrorEventLog(string message, int eventId, params object[] args)
        {
            // Binds to the eventId overload, so formatting and truncation match it.
            WriteEventLog(message, eventId, EventLogEntryType.Error, args);
        }
    }

    /// <summary>
    /// Turns a rule's stored web form JSON into a flat list of fields sorted by label.
    /// </summary>
    public static class FormHelper
    {
        /// <summary>
        /// Fills the properties from rule.
        /// </summary>
        /// <param name="rule">Rule.</param>
        /// <param name="actionProperties">Action properties.</param>
        public static void FillPropertiesFromRule(PSQueryPolicyRule rule, Dictionary<Guid, FormPropertiesInfo> actionProperties)
        {
            // Every failure is only traced; the rule then gets no entry.
            try
            {
                actionProperties = actionProperties ?? new Dictionary<Guid, FormPropertiesInfo>();
                if (rule != null)
                {
                    if (rule.WebFormDefinition != null && !string.IsNullOrWhiteSpace(rule.WebFormDefinition.Form))
                    {
                        string formValue = rule.WebFormDefinition.Form;

                        // The override replaces the form text only when the definition's own Form
                        // is non-blank. A rule with no Form is skipped even if it has an override.
                        if (!string.IsNullOrWhiteSpace(rule.UIFormOverride))
                        {
                            formValue = rule.UIFormOverride;
                        }

                        // The handler marks each deserialization error as handled, so bad members
                        // are skipped instead of aborting the parse. A null result fails in the
                        // loop below and ends in the catch.
                        List<FormParser> lst = JsonConvert.DeserializeObject<List<FormParser>>(FixJson(formValue), new JsonSerializerSettings
                        {
                            Error =
                                delegate (object sender, ErrorEventArgs errorArgs)
                                {
                                    errorArgs.ErrorContext.Handled = true;
                                }
                        });
                        List<FormField> inList = new List<FormField>();
                        // Fields are collected depth-first; the first field seen with a given key
                        // wins.
                        foreach (FormParser fp in lst)
                        {
                            EnumerateFields(ref inList, fp);
                        }


                        // Sort the form fields
                        inList.Sort((FormField x, FormField y) =>
                        {
                            // Null labels sort first. Other labels use ordinal comparison, so case
                            // matters: "Zip" sorts before "address".
                            if (x.Label == null && y.Label == null) return 0;
                            else if (x.Label == null) return -1;
                            else if (y.Label == null) return 1;
                            else return String.Compare(x.Label, y.Label, StringComparison.Ordinal);
                        });

                        // Transfer the list to form properties
                        FormPropertiesInfo formProp = new FormPropertiesInfo(inList);
                        // Add throws if RuleId is already present; the catch then leaves the
                        // earlier entry in place.
                        actionProperties.Add(rule.RuleId, formProp);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Original form includes invalid Json for deserialization
        /// return OrganizationParams : function (values)
        /// other enclosed brackets cause issue deserializing them with FormParser
        /// "onFieldChange": "g_CountryCodes : function (form, formCtrl, event) {g_DepartmentForUI_ActionCountryMapping=false;return true;}"
        /// Change to:
        /// "onFieldChange": "{'g_CountryCodes':function (form, formCtrl, event) {g_DepartmentForUI_ActionCountryMapping=false;return true;}}"
        /// </summary>
        /// <returns>The json.</returns>
        private static string FixJson(string inData)
        {
            // Quotes every occurrence of g_CountryCodes, not only the one before a function.
            string data = inData.Replace("g_CountryCodes", "'g_CountryCodes'");
            // Matches only "function(" with no space, in any case; "function (" is left unchanged.
            int startFunc = data.IndexOf("function(", StringComparison.OrdinalIgnoreCase);
            while (startFunc != -1)
            {
                // remove char at this spot
                data = data.Remove(startFunc, 1);
                // The first character of the match is replaced by a quote. That change also stops
                // the next IndexOf from finding the same match; without it the loop would never
                // end.
                data = data.Insert(startFunc, "\"");

                int bracketOpen = 0;
                int bracketClosed = 0;

                // Scans the function text after the opening quote. j is refreshed after each
                // insert because the string grows.
                for (int i = startFunc + 1, j = data.Length; i < j; i++)
                {
                    if (data[i] == '"')
                    {
                        // Escapes embedded double quotes. The i++ lands on the quote just escaped,
                        // and the loop step moves past it, so it is not handled twice.
                        data = data.Insert(i, "\\");
                        i++;
                        j = data.Length;
                    }
                    else
                    {
                        if (data[i] == '{')
                        {
                            bracketOpen++;
                        }
                        if (data[i] == '}')
                        {
                            bracketClosed++;
                        }

                        // The closing quote goes right after the brace that balances the first
                        // one: "function(a){if(x){}}" closes after the last '}'. Braces inside
                        // strings count too. With no braces, the scan runs to the end and no
                        // closing quote is added.
                        if (bracketOpen == bracketClosed && bracketClosed != 0)
                        {
                            data = data.Insert(i + 1, "\"");
                            break;
                        }
                    }
                }

                startFunc = data.IndexOf("function(", StringComparison.OrdinalIgnoreCase);
            }

            return data;
        }

        /// <summary>
        /// Enumerates the fields.
        /// </summary>
        /// <param name="inList">In list.</param>
        /// <param name="obj">Object.</param>
        public static void EnumerateFields(ref List<FormField> inList, FormParser obj)
        {
            // A node becomes a field only with a non-blank key, HideDef not true, OType not
            // "ctabs", and no earlier field with the same Id. A null HideDef or Readonly counts as
            // false.
            if (!string.IsNullOrWhiteSpace(obj.key)
                && obj.HideDef != true
                && obj.OType != "ctabs"
                && inList.Find(o => o.Id == obj.key) == null)
            {
                // Title falls back to key, so Label is never null here.
                inList.Add(new FormField
                {
                    Id = obj.key,
                    Label = !string.IsNullOrWhiteSpace(obj.Title) ? obj.Title : obj.key,
                    Readonly = obj.Readonly == true
                });
            }

            // Children are visited even when the node itself was skipped, items before tabs.
            if (obj.Items != null)
            {
                foreach (FormParser itm in obj.Items)
                {
                    EnumerateFields(ref inList, itm);
                }
            }

            if (obj.Tabs != null)
            {
                foreach (FormParser tab in obj.Tabs)
                {
                    EnumerateFields(ref inList, tab);
                }
            }
        }
    }


    //
    // Summary:
    //     Helper class for working with user privileges.
    public class PrivilegeCheckHelper
    {
        //
        // Summary:
        //     Local Unique Identifier. Quote: locally unique identifier (LUID) is used as
        //     a temporary, locally unique identifier for an object. «A LUID is only locally unique,
        //     and a client should not depend upon a LUID being unique across a network.
        //     [ref: https://msdn.microsoft.com/en-us/library/windows/desktop/aa379261.aspx
        //     ]»
        //
        // Remarks:
        //     This information obtained from here [https://msdn.microsoft.com/en-us/library/windows/desktop/aa379261.aspx]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LUID
        {
            //
            // Summary:
            //     The low-order 32 bits of the LUID.
            public int LowPart;

            //
            // Summary:
            //     The high-order bits of the LUID.
            public int HighPart;
        }

        //
        // Summary:
        //     Defines the LUID and attributes of privilege.
        //
        // Remarks:
        //     This information obtained from here [https://msdn.microsoft.com/en-us/library/windows/desktop/aa379263.aspx]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LUID_AND_ATTRIBUTES
        {
            //
            // Summary:
            //     Specifies a locally unique identifier (LUID) that represents a privilege.
            public LUID Luid;

            //
            // Summary:
            //     Specifies zero or more flags that indicate the current state of the privilege.
            //     To determine the current state of a privilege, by default the CheckTokenMembership
            //     ignores the SE_PRIVILEGE_DISABLED and SE_PRIVILEGE_USED_FOR_ACCESS attributes
            //     specified in this structure. If the PRIVILEGE_SET structure's Control member
            //     is set to PRIVILEGE_SET_ALL_NECESSARY, the privilege must also have the SE_PRIVILEGE_ENABLED
            //     attribute specified in this structure. This member can be one or more of Privilege
            //     Attributes.
            public int Attributes;
        }

        //
        // Summary:
        //     Contains the LUID and attributes for each privilege.
        //
        // Remarks:
        //     This information obtained from here [https://msdn.microsoft.com/en-us/library/windows/desktop/aa379264.aspx]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PRIVILEGE_SET
        {
            //
            // Summary:
            //     The number of privileges that are being checked.
            public int PrivilegeCount;

            //
            // Summary:
            //     Specifies the type of operation to perform when checking for the user-specified
            //     privileges. Whether the user needs to have all the privileges or at least one
            //     of the privileges depends on the current value of this member. Values can be
            //     any combination of PrivilegeFlagValues.
            public int Control;

            //
            // Summary:
            //     An array of LUID_AND_ATTRIBUTES structure that specifies an array of requested
            //     privileges.
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public LUID_AND_ATTRIBUTES[] Privilege;
        }

        //
        // Summary:
        //     Represents the SE_PRIVILEGE_ENABLED attribute value.
        private const int SE_PRIVILEGE_ENABLED = 0x00000002;

        //
        // Summary:
        //     Represents the SE_IMPERSONATE_NAME value. (The name of the privilege that allows a
        //     user to impersonate another user token)
        private const string SE_IMPERSONATE_NAME = "SeImpersonatePrivilege";

        //
        // Summary:
        //     Retrieves the locally unique identifier (LUID) used on a specified system to
        //     locally represent the specified privilege name.
        //
        // Parameters:
        //   lpSystemName:
        //     A pointer to a null-terminated string that specifies the name of the system on
        //     which the privilege name is retrieved. If a null string is specified, the function
        //     attempts to find the privilege name on the local system.
        //
        //   lpName:
        //     A pointer to a null-terminated string that specifies the name of the privilege,
        //     as defined in the Winnt.h header file. For example, this parameter could specify
        //     the constant, SE_SECURITY_NAME, or its corresponding string, "SeSecurityPrivilege".
        //
        //   lpLuid:
        //     A pointer to a variable that receives the LUID by which the privilege is known
        //     on the system specified by the lpSystemName parameter.
        //
        // Returns:
        //     If the function succeeds, the function returns true. If the function fails, it
        //     returns false.
        //
        // Remarks:
        //     This information obtained from MSDN [https://msdn.microsoft.com/en-us/library/windows/desktop/aa379180.aspx]
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, out long lpLuid);


        //
        // Summary:
        //     Determines whether the specified privileges are enabled in an access token.
        //
        // Parameters:
        //   ClientToken:
        //     A handle to the token. If this parameter is null, the function checks the impersonation
        //     token of the current thread.
        //
        //   RequiredPrivileges:
        //     A pointer to a PRIVILEGE_SET structure that specifies a list of locally unique
        //     identifiers for privileges and an attribute indicating whether all privileges
        //     must be enabled.
        //
        //   pfResult:
        //     A pointer to a variable that receives TRUE if all of the specified privileges
        //     are enabled in the specified token, or FALSE if any of the specified privileges
        //     are not enabled.
        //
        // Returns:
        //     If the function succeeds, the return value is nonzero. To get extended error information,
        //     call GetLastError.
        //     If the function fails, the return value is zero. To get extended error information,
        //     call GetLastError.
        //
        // Remarks:
        //     This information obtained from here [https://msdn.microsoft.com/en-us/library/windows/desktop/aa376209.aspx]
        //     Documented differently:
        //     [https://msdn.microsoft.com/en-us/library/windows/desktop/aa376210.aspx]
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool PrivilegeCheck(IntPtr ClientToken, ref PRIVILEGE_SET RequiredPrivileges, out bool pfResult);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateToken(IntPtr ExistingTokenHandle, int ImpersonationLevel, out IntPtr DuplicateTokenHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        //
        // Summary:
        //     Determines, by calling the native Win32 PrivilegeCheck
        //     method, whether the current user has the SeImpersonatePrivilege privilege.
        //
        // Returns:
        //     true, if the current user has the SeImpersonatePrivilege privilege, otherwise
        //     false.
        //
        // Exceptions:
        //   T:System.ComponentModel.Win32Exception:
        //     The retrieval of the locally unique identifier (LUID) that represents the
        //     SeImpersonatePrivilege privilege failed; - or - the privilege check failed.
        //
        // Remarks:
        //     This functionality requires Windows 6.0 (Vista) or greater.
        public static bool HasImpersonatePrivilege()
        {
            // Duplicate access allows an impersonation copy of the token for PrivilegeCheck.
            // GetCurrent returns the thread's impersonation token if there is one, else the
            // process token. The handle is valid only inside this using block.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query | TokenAccessLevels.Duplicate))
            {
                long lpLuid;
                if (!LookupPrivilegeValue(null, SE_IMPERSONATE_NAME, out lpLuid))
                {
                    // GetLastWin32Error must be read right after the failing call, before other
                    // interop can overwrite it.
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                LUID luid;
                // Splits the 64-bit LUID into the struct's halves: 0x0000000100000002 gives
                // LowPart 2 and HighPart 1.
                luid.LowPart = unchecked((Int32)(lpLuid & 0x00000000ffffffff));
                luid.HighPart = unchecked((Int32)(lpLuid >> 32));
                // PrivilegeCount must stay 1 to match the one-element array that PRIVILEGE_SET
                // marshals (SizeConst = 1).
                var RequiredPrivileges = new PRIVILEGE_SET { PrivilegeCount = 1, Control = 0, Privilege = new[] { new LUID_AND_ATTRIBUTES { Luid = luid, Attributes = SE_PRIVILEGE_ENABLED } } };
                bool fHasPriv;
                IntPtr impToken;
                // 2 is SecurityImpersonation.
                if (!DuplicateToken(identity.Token, 2, out impToken))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                try
                {
                    if (!PrivilegeCheck(impToken, ref RequiredPrivileges, out fHasPriv))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                finally
                {
                    CloseHandle(impToken);
                }
                // True only when the privilege is enabled in the token, not merely present.
                return fHasPriv;
            }
        }
    }

    /// <summary>
    /// Wraps a Win32Exception as the inner exception and exposes its codes. A null argument throws
    /// NullReferenceException in the constructor.
    /// </summary>
    public class ImpersonationException : ApplicationException
    {
        private readonly Win32Exception _win32Exception;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImpersonationException"/> class.
        /// </summary>
        /// <param name="win32Exception">The win32Exception</param>
        public ImpersonationException(Win32Exception win32Exception)
            : base(win32Exception.Message, win32Exception)
        {
            _win32Exception = win32Exception;
        }

        /// <summary>
        /// Error Code.
        /// </summary>
        public int ErrorCode
        {
            // This is the HRESULT-style code from ExternalException, not the Win32 error number;
            // NativeErrorCode gives that.
            get{ return _win32Exception.ErrorCode; }
        }

        /// <summary>
        /// Native Error Code.
        /// </summary>
        public int NativeErrorCode
        {
            get { return _win32Exception.NativeErrorCode; }
        }
    }

    public static class ListExtensions
    {
        /// <summary>
        /// Lazily splits src into chunks: [1,2,3,4,5] with chunkSize 2 gives [1,2], [3,4], [5]. All
        /// chunks share one enumerator, so read them in order and each at most once. Because this
        /// is an iterator, a bad chunkSize or a null src fails only on first enumeration.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Split<T>(this IEnumerable<T> src, int chunkSize)
        {
            if (chunkSize < 1) throw new ArgumentException("chunkSize must be positive");

            using (var e = src.GetEnumerator())
            {
                while (e.MoveNext())
                {
                    int remaining = chunkSize;
                    // The short-circuit matters: once remaining reaches 0, MoveNext is not called,
                    // so the next outer MoveNext starts the next chunk on the right item.
                    Func<bool> innerMoveNext = () => --remaining > 0 && e.MoveNext();
                    yield return e.GetChunk(innerMoveNext);


                    // Skips whatever the caller left unread in this chunk, so the next chunk still
                    // starts at a chunk boundary.
                    while (innerMoveNext())
                    {
                    }
                }
            }
        }

        private static IEnumerable<T> GetChunk<T>(this IEnumerator<T> e, Func<bool> innerMoveNext)
        {
            // The outer MoveNext has already fetched the first item, so the loop is a do/while.
            do
            {
                yield return e.Current;
            } while (innerMoveNext());
        }
    }
}

namespace Cyverex.ServiceManager.UIScheme.Schemes.Resources {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Cyverex.ServiceManager.UIScheme.Schemes.Resources.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 180 Days.
        /// </summary>
        public static string _180Days {
            get {
                return ResourceManager.GetString("180Days", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 30 Days.
        /// </summary>
        public static string _30Days {
            get {
                return ResourceManager.GetString("30Days", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 7 Days.
        /// </summary>
        public static string _7Days {
            get {
                return ResourceManager.GetString("7Days", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 90 Days.
        /// </summary>
        public static string _90Days {
            get {
                return ResourceManager.GetString("90Days", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Access is denied.
        /// </summary>
        public static string AccessIsDenied {
            get {
                return ResourceManager.GetString("AccessIsDenied", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You do not have the necessary permissions to perform this action.
        /// </summary>
        public static string AccessIsDeniedMessage {
            get {
                return ResourceManager.GetString("AccessIsDeniedMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Action has been completed.
        /// </summary>
        public static string ActionCompleteMessage {
            get {
                return ResourceManager.GetString("ActionCompleteMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Active Directory.
        /// </summary>
        public static string ActiveDirectory {
            get {
                return ResourceManager.GetString("ActiveDirectory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add.
        /// </summary>
        public static string Add {
            get {
                return ResourceManager.GetString("Add", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add Domain.
        /// </summary>
        public static string AddDomain {
            get {
                return ResourceManager.GetString("AddDomain", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Begin protecting your Active Directory domains once they have been discovered by the administration service.
        ///You will be notified once discovery is completed..
        /// </summary>
        public static string AddDomainBubbleText {
            get {
                return ResourceManager.GetString("AddDomainBubbleText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The associated domain was registered and protected.
        /// </summary>
        public static string AddDomainBubbleTitle {
            get {
                return ResourceManager.GetString("AddDomainBubbleTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Added Values.
        /// </summary>
        public static string AddedValues {
            get {
                return ResourceManager.GetString("AddedValues", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add New.
        /// </summary>
        public static string AddNew {
            get {
                return ResourceManager.GetString("AddNew", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add Reference.
        /// </summary>
        public static string AddReference {
            get {
                return ResourceManager.GetString("AddReference", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add Tenant.
        /// </summary>
        public static string AddTenant {
            get {
                return ResourceManager.GetString("AddTenant", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Begin protecting your Office 365 tenants once they have been discovered by the administration service.
        ///You will be notified once discovery is completed.
        /// </summary>
        public static string AddTenantBubbleText {
            get {
                return ResourceManager.GetString("AddTenantBubbleText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The associated tenant was registered and protected.
        /// </summary>
        public static string AddTenantBubbleTitle {
            get {
                return ResourceManager.GetString("AddTenantBubbleTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add Value.
        /// </summary>
        public static string AddValue {
            get {
                return ResourceManager.GetString("AddValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create and receive email alerts based on configurable filters of system messages..
        /// </summary>
        public static string AlertsTeachingBubbleText {
            get {
                return ResourceManager.GetString("AlertsTeachingBubbleText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check Alerts.
        /// </summary>
        public static string AlertsTeachingBubbleTitle {
            get {
                return ResourceManager.GetString("AlertsTeachingBubbleTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;locType resid=&quot;BackupJobsTeachingBubbleText&quot; /&gt;Connect to your SIEM to monitor tracked system services for their jobs, health, metrics and activity..
        /// </summary>
        public static string BackupJobsTeachingBubbleText {
            get {
                return ResourceManager.GetString("BackupJobsTeachingBubbleText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Get Reporting.
        /// </summary>
        public static string BackupJobsTeachingBubbleTitle {
            get {
                return ResourceManager.GetString("BackupJobsTeachingBubbleTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bad Request.
        /// </summary>
        public static string BadRequest {
            get {
                return ResourceManager.GetString("BadRequest", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cancel.
        /// </summary>
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alerts Restored.
        /// </summary>
        public static string ChangeAlerts {
            get {
                return ResourceManager.GetString("ChangeAlerts", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Changes have been saved.
        /// </summary>
        public static string ChangesSaved {
            get {
                return ResourceManager.GetString("ChangesSaved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clear.
        /// </summary>
        public static string Clear {
            get {
                return ResourceManager.GetString("Clear", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close.
        /// </summary>
        public static string Close {
            get {
                return ResourceManager.GetString("Close", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Items.
        /// </summary>
        public static string CollectionChildTitle {
            get {
                return ResourceManager.GetString("CollectionChildTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No Jobs.
        /// </summary>
        public static string CollectionJobs {
            get {
                return ResourceManager.GetString("CollectionJobs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Confirm.
        /// </summary>
        public static string ConfirmationMessage {
            get {
                return ResourceManager.GetString("ConfirmationMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to delete the selected {items}&quot;.
        /// 
        ///&quot;Please note, the deleted items cannot be restored
        /// </summary>
        public static string ConfirmDeleteSubtitleTitle {
            get {
                return ResourceManager.GetString("ConfirmDeleteSubtitleTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please confirm you would like to delete.
        /// </summary>
        public static string ConfirmDeleteTitle {
            get {
                return ResourceManager.GetString("ConfirmDeleteTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No.
        /// </summary>
        public static string ConfirmModal_No {
            get {
                return ResourceManager.GetString("ConfirmModal_No", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yes.
        /// </summary>
        public static string ConfirmModal_Yes {
            get {
                return ResourceManager.GetString("ConfirmModal_Yes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid login or password. Please try again.
        /// </summary>
        public static string ConsentInvalidCredentials {
            get {
                return ResourceManager.GetString("ConsentInvalidCredentials", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You must check the privileges checkbox.
        /// </summary>
        public static string ConsentNotChecked {
            get {
                return ResourceManager.GetString("ConsentNotChecked", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You must grant permissions before being able to continue.
        /// </summary>
        public static string ConsentNotGranted {
            get {
                return ResourceManager.GetString("ConsentNotGranted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Only some of the permisions have been granted. You need to grant all of them..
        /// </summary>
        public static string ConsentPartiallyGranted {
            get {
                return ResourceManager.GetString("ConsentPartiallyGranted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create.
        /// </summary>
        public static string Create {
            get {
                return ResourceManager.GetString("Create", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete.
        /// </summary>
        public static string Delete {
            get {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dismiss alert.
        /// </summary>
        public static string DismissButtonLabel {
            get {
                return ResourceManager.GetString("DismissButtonLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select value(s).
        /// </summary>
        public static string DropDownPlaceholder {
            get {
                return ResourceManager.GetString("DropDownPlaceholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alert Details.
        /// </summary>
        public static string EditAlert {
            get {
                return ResourceManager.GetString("EditAlert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Properties.
        /// </summary>
        public static string EditProps {
            get {
                return ResourceManager.GetString("EditProps", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Report.
        /// </summary>
        public static string EditReport {
            get {
                return ResourceManager.GetString("EditReport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter Password.
        /// </summary>
        public static string EnterPassword {
            get {
                return ResourceManager.GetString("EnterPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cancelled.
        /// </summary>
        public static string executionResult_cancelled {
            get {
                return ResourceManager.GetString("executionResult_cancelled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failure.
        /// </summary>
        public static string executionResult_failure {
            get {
                return ResourceManager.GetString("executionResult_failure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No Result.
        /// </summary>
        public static string executionResult_none {
            get {
                return ResourceManager.GetString("executionResult_none", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Success.
        /// </summary>
        public static string executionResult_success {
            get {
                return ResourceManager.GetString("executionResult_success", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string executionResult_warning {
            get {
                return ResourceManager.GetString("executionResult_warning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This field is required.
        /// </summary>
        public static string FieldRequired {
            get {
                return ResourceManager.GetString("FieldRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Filter.
        /// </summary>
        public static string Filter {
            get {
                return ResourceManager.GetString("Filter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to General.
        /// </summary>
        public static string General {
            get {
                return ResourceManager.GetString("General", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Home.
        /// </summary>
        public static string Home {
            get {
                return ResourceManager.GetString("Home", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid date format. Format should be: MM/dd/yyyy.
        /// </summary>
        public static string InvalidDateFormat {
            get {
                return ResourceManager.GetString("InvalidDateFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid Number.
        /// </summary>
        public static string InvalidNumber {
            get {
                return ResourceManager.GetString("InvalidNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid time format. Format should be: HH:mm.
        /// </summary>
        public static string InvalidTimeFormat {
            get {
                return ResourceManager.GetString("InvalidTimeFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Keep me signed in.
        /// </summary>
        public static string KeepMeSignedIn {
            get {
                return ResourceManager.GetString("KeepMeSignedIn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Last Hour.
        /// </summary>
        public static string LastHour {
            get {
                return ResourceManager.GetString("LastHour", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Link.
        /// </summary>
        public static string Link {
            get {
                return ResourceManager.GetString("Link", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sign in with Microsoft.
        /// </summary>
        public static string SignInOffice365 {
            get {
                return ResourceManager.GetString("SignInOffice365", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sign in.
        /// </summary>
        public static string Login {
            get {
                return ResourceManager.GetString("Login", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copyright © {0}.
        /// </summary>
        public static string Copyright {
            get {
                return ResourceManager.GetString("Copyright", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sign out.
        /// </summary>
        public static string Logout {
            get {
                return ResourceManager.GetString("Logout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Managed System.
        /// </summary>
        public static string ManagedSystem {
            get {
                return ResourceManager.GetString("ManagedSystem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Managed Systems.
        /// </summary>
        public static string ManagedSystems {
            get {
                return ResourceManager.GetString("ManagedSystems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Network Security Notification.
        /// </summary>
        public static string NetworkSecurityNotification {
            get {
                return ResourceManager.GetString("NetworkSecurityNotification", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You are attempting to sign in from location {value}, which is not included in the allowed range.
        ///&lt;br/&gt;
        ///&lt;br/&gt;Please contact your System Administrator if you believe that this location should be allowed to connect.
        /// </summary>
        public static string NetworkSecurityNotificationText {
            get {
                return ResourceManager.GetString("NetworkSecurityNotificationText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Never.
        /// </summary>
        public static string Never {
            get {
                return ResourceManager.GetString("Never", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Never Run.
        /// </summary>
        public static string NeverRun {
            get {
                return ResourceManager.GetString("NeverRun", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No Domains.
        /// </summary>
        public static string NoDomains {
            get {
                return ResourceManager.GetString("NoDomains", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No Grouping.
        /// </summary>
        public static string NoGrouping {
            get {
                return ResourceManager.GetString("NoGrouping", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No Jobs.
        /// </summary>
        public static string NoJobs {
            get {
                return ResourceManager.GetString("NoJobs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No Office 365 Tenants.
        /// </summary>
        public static string NoOffice365Tenants {
            get {
                return ResourceManager.GetString("NoOffice365Tenants", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No Records.
        /// </summary>
        public static string NoSuchValues {
            get {
                return ResourceManager.GetString("NoSuchValues", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not Set.
        /// </summary>
        public static string NotSet {
            get {
                return ResourceManager.GetString("NotSet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Object I/O error. Please try again.
        /// </summary>
        public static string ObjectNameConflict {
            get {
                return ResourceManager.GetString("ObjectNameConflict", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Office.com.
        /// </summary>
        public static string Office365 {
            get {
                return ResourceManager.GetString("Office365", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to OK.
        /// </summary>
        public static string Ok {
            get {
                return ResourceManager.GetString("Ok", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Password.
        /// </summary>
        public static string PasswordLabel {
            get {
                return ResourceManager.GetString("PasswordLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Password.
        /// </summary>
        public static string PasswordPlaceholder {
            get {
                return ResourceManager.GetString("PasswordPlaceholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Password is Set.
        /// </summary>
        public static string PasswordSet {
            get {
                return ResourceManager.GetString("PasswordSet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to General.
        /// </summary>
        public static string Pivot_General {
            get {
                return ResourceManager.GetString("Pivot_General", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preview.
        /// </summary>
        public static string Preview {
            get {
                return ResourceManager.GetString("Preview", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Properties.
        /// </summary>
        public static string Properties {
            get {
                return ResourceManager.GetString("Properties", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Protected Objects.
        /// </summary>
        public static string ProtectedObjects {
            get {
                return ResourceManager.GetString("ProtectedObjects", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recent Changes.
        /// </summary>
        public static string RecentChanges {
            get {
                return ResourceManager.GetString("RecentChanges", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Period.
        /// </summary>
        public static string RecentChangesChart_Period {
            get {
                return ResourceManager.GetString("RecentChangesChart_Period", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Refresh.
        /// </summary>
        public static string Refresh {
            get {
                return ResourceManager.GetString("Refresh", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Removed Values.
        /// </summary>
        public static string RemovedValues {
            get {
                return ResourceManager.GetString("RemovedValues", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to By confirming this object will be removed from {parentName}..
        /// </summary>
        public static string RemoveLinkConfirmMessage {
            get {
                return ResourceManager.GetString("RemoveLinkConfirmMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Global Admin.
        /// </summary>
        public static string Roles_GlobalAdmin {
            get {
                return ResourceManager.GetString("Roles_GlobalAdmin", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save.
        /// </summary>
        public static string Save {
            get {
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search By Name.
        /// </summary>
        public static string SearchByName {
            get {
                return ResourceManager.GetString("SearchByName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select.
        /// </summary>
        public static string Select {
            get {
                return ResourceManager.GetString("Select", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select derived type.
        /// </summary>
        public static string SelectDerivedType {
            get {
                return ResourceManager.GetString("SelectDerivedType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select option.
        /// </summary>
        public static string SelectOption {
            get {
                return ResourceManager.GetString("SelectOption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sign in with your account.
        /// </summary>
        public static string SignInWithYourAccount {
            get {
                return ResourceManager.GetString("SignInWithYourAccount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alerts.
        /// </summary>
        public static string SystemAlerts {
            get {
                return ResourceManager.GetString("SystemAlerts", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Today.
        /// </summary>
        public static string Today {
            get {
                return ResourceManager.GetString("Today", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unlink.
        /// </summary>
        public static string Unlink {
            get {
                return ResourceManager.GetString("Unlink", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to User Name.
        /// </summary>
        public static string UsernameLabel {
            get {
                return ResourceManager.GetString("UsernameLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to User Name.
        /// </summary>
        public static string UsernamePlaceholder {
            get {
                return ResourceManager.GetString("UsernamePlaceholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This field is required.
        /// </summary>
        public static string UserNameRequired {
            get {
                return ResourceManager.GetString("UserNameRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The user name or password is incorrect..
        /// </summary>
        public static string UserOrPasswordIncorrect {
            get {
                return ResourceManager.GetString("UserOrPasswordIncorrect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Values.
        /// </summary>
        public static string Values {
            get {
                return ResourceManager.GetString("Values", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to View All Domains.
        /// </summary>
        public static string ViewAllDomains {
            get {
                return ResourceManager.GetString("ViewAllDomains", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to View All Jobs.
        /// </summary>
        public static string ViewAllJobs {
            get {
                return ResourceManager.GetString("ViewAllJobs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to View All Tenants.
        /// </summary>
        public static string ViewAllTenants {
            get {
                return ResourceManager.GetString("ViewAllTenants", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Welcome.
        /// </summary>
        public static string WelcomeToDaltator {
            get {
                return ResourceManager.GetString("WelcomeToDaltator", resourceCulture);
            }
        }
    }
}

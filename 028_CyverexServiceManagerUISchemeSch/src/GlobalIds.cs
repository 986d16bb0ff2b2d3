/*
 * Collects shared string constants: display names in Constants, and in GlobalIds the component
 * ids, context ids, command-bar keys and dashboard widget ids that parts use to refer to each
 * other by string.
 */
namespace Cyverex.ServiceManager.UIScheme.Schemes
{
    /// <summary>
    /// Holds only const display strings, the product and company names.
    /// </summary>
    public sealed class Constants
    {
        public const string AdminProductName = "Guardian";
        public const string EditorProductName = "Graph Editor";
        public const string Company = "Daltator";
    }

    /// <summary>
    /// Prefixes group the constants: Cid_ for component ids, Ctx_ and Contexts_ for context ids,
    /// Wgt_ for widgets, and Key for command-bar actions.
    /// </summary>
    public sealed class GlobalIds
    {
        //Page Nav
        public const string Ctx_Dashboard = "dashboard";

        //Property Props
        public const string Ctx_Detached_Panel = "ctx_detached";

        //Nav Tree
        public const string Cid_NavTree = "nav";
        /// <summary>
        /// Context id for the navigation tree.
        /// </summary>
        public const string Contexts_NavTree = "ctx_nav";

        //Command Bar
        public const string Cid_CommandBar = "cmd-bar";

        //Edm Grid
        public const string Cid_EdmGrid = "grid";
        /// <summary>
        /// Context id for the grid.
        /// </summary>
        public const string Contexts_EdmGrid = "ctx_grid";

        //Details
        public const string Cid_PropsDetails = "props";


        //Search
        public const string Cid_SearchByName = "search-by-name";

        //Cmd Bar Buttons
        public const string AddObjectKey = "add-object";
        /// <summary>
        /// Key for the remove-object command.
        /// </summary>
        public const string RemoveObjectKey = "remove-object";
        /// <summary>
        /// Key for the properties command.
        /// </summary>
        public const string PropertiesKey = "properties";
        /// <summary>
        /// Key for the refresh command.
        /// </summary>
        public const string RefreshKey = "refresh";

        //Edit Modal
        public const string Cid_Modal = "modal";
        /// <summary>
        /// Holder in the modal for the new-object content.
        /// </summary>
        public const string Cid_NewContentHolder = "new-modal-holder";
        /// <summary>
        /// Holder in the modal for the edit form.
        /// </summary>
        public const string Cid_EditContentHolder = "edit-form-holder";
        /// <summary>
        /// Context id for the modal.
        /// </summary>
        public const string Contexts_Modal = "ctx_modal";

        /// <summary>
        /// Submit button id.
        /// </summary>
        public const string Cid_SubmitButton = "submit-btn";
        /// <summary>
        /// Cancel button id.
        /// </summary>
        public const string Cid_CancelButton = "cancel-btn";

        //Confirm Modal
        public const string Cid_ConfirmModal = "confirm-modal";
        /// <summary>
        /// Context id for the confirm modal.
        /// </summary>
        public const string Contexts_ConfirmModal = "ctx_confirm-modal";
        //Confirm Deletion Panel
        public const string Cid_ConfirmDeletion_MessageBoxId = "cid_confirm-deletion_message-bar";
      
        /// <summary>
        /// Edit form id; the next line holds its context.
        /// </summary>
        public const string Cid_EditObjectForm = "edit-form";
        public const string Contexts_EditObjectForm = "ctx_edit-form";

        // message box
        public const string MessageBoxId = "error";

        //Widgets
        public const string Wgt_Office365 = "dashboard-widget:office365";
        /// <summary>
        /// Widget ids share the "dashboard-widget:" prefix followed by a lowercase name.
        /// </summary>
        public const string Wgt_Office365Backup = "dashboard-widget:office365jobs";

        /// <summary>
        /// Follows the same prefix pattern.
        /// </summary>
        public const string Wgt_ActiveDirectory = "dashboard-widget:activedirectory";
        /// <summary>
        /// Jobs widget paired with the entry above.
        /// </summary>
        public const string Wgt_ActiveDirectoryJobs = "dashboard-widget:activedirectoryjobs";
    }
}

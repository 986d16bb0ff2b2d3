using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    /// <summary>
    /// Settings to customize wizard form
    /// </summary>
    [System.Flags]
    public enum ruleFlagsType
    {
        /// <summary>
        /// Bit flags; picker and manualEdited can be set together (value 3).
        /// </summary>
        none = 0,
        /// <summary>
        /// use settings ps commands for object picking
        /// </summary>
        picker = 0b_0000_0001,

        /// <summary>
        /// Manually edited(do not use templates or commands in this version)
        /// </summary>
        manualEdited = 0b_0000_0010,

        isQueryable = 0b_0000_0100,

        isService = 0b_0000_1000,

        StateForm = 0b_0001_0000,

        DefaultForm = 0b_0010_0000,
    }
    public class webFormDefinition
    {
        /// <summary>
        /// The member name is spelled as it stands and forms part of the wire contract; renaming it
        /// changes the contract.
        /// </summary>
        public string DilaogOptions { get; set; }


        public string CommandDialogTemplate { get; set; }
        /// <summary>
        /// html form
        /// </summary>
        public string Form { get; set; }
        /// <summary>
        /// JSON schema
        /// </summary>
        public string Schema { get; set; }
        /// <summary>
        /// parameters reader
        /// </summary>
        public List<command> GetObjectPropertiesCommands { get; set; }
        /// <summary>
        /// wizard editor command
        /// </summary>
        public List<command> ValidateCommands { get; set; }

        /// <summary>
        /// Various flags types, use internally
        /// </summary>
        public ruleFlagsType Flags { get; set; }
        /// <summary>
        /// Do not use in this version
        /// </summary>
        public string UpgradeCode { get; set; }
    }
}

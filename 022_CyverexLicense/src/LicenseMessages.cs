namespace Cyverex.License {
    /// <summary>
    /// Class LicenseMessages.
    /// </summary>
    public class LicenseMessages {
        /// <summary>
        /// Gets or sets a value indicating whether to show the message on main dialogs.
        /// </summary>
        /// <value><c>true</c> if shown on main dialogs; otherwise, <c>false</c>.</value>
        public bool ShowOnMainDialogs { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the title is red.
        /// </summary>
        /// <value><c>true</c> if the title is red; otherwise, <c>false</c>.</value>
        public bool IsTitleRed { get; set; }

        /// <summary>
        /// Gets or sets the title on main dialog.
        /// </summary>
        /// <value>The title on main dialog.</value>
        public string TitleOnMainDialog { get; set; }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>The title.</value>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the details.
        /// </summary>
        /// <value>The details.</value>
        public string Details { get; set; }
    }
}

namespace Cyverex.SuspendTool.Extension.Misc
{
    enum GCS : uint
    {
        GCS_VERBA = 0, // canonical verb
        GCS_HELPTEXTA = 1, // help text (for status bar)
        GCS_VALIDATEA = 2, // validate command exists
        GCS_VERBW = 4, // canonical verb (unicode)
        GCS_HELPTEXTW = 5, // help text (unicode version)
        GCS_VALIDATEW = 6, // validate command exists (unicode)
        GCS_VERBICONW = 20, // icon name (unicode)
        /// <summary>
        /// Shares value 4 with GCS_VERBW; test uFlags against this bit to choose Unicode or ANSI
        /// output.
        /// </summary>
        GCS_UNICODE = 4 // for bit-testing - if not set, it's ANSI
    }
}

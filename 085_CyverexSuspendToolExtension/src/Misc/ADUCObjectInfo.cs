namespace Cyverex.SuspendTool.Extension.Misc
{
    /// <summary>
    /// One object selected in the directory console: its ADsPath, its class, and how the console
    /// shows it.
    /// </summary>
    public class ADUCObjectInfo
    {
        public string ObjectPath { get; set; }

        public string ObjectClass { get; set; }

        public bool IsADLDS { get; set; }

        public bool IsAdvancedMode { get; set; }
    }
}

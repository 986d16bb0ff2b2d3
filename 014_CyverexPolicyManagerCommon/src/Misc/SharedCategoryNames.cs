/*
 * String constants for admin category keys and their allowed values: RunTag takes Single, None,
 * Internal or All, and CreationTag takes Singleton.
 */
namespace Cyverex.PolicyManager.Common.Misc
{
    public static class SharedCategoryNames
    {
        // Admin static parameters Category
        public const string Category_RunTag = "RunTag";
        /// <summary>
        /// These are const, so their text is compiled into every referencing assembly, and a change
        /// needs those assemblies rebuilt.
        /// </summary>
        public const string Category_RunTag_Value_Single = "Single";
        public const string Category_RunTag_Value_None = "None";
        public const string Category_RunTag_Value_Internal = "Internal";
        public const string Category_RunTag_Value_All = "All";
        //Admin Creation Tag 
        public const string Category_CreationTag = "CreationTag";
        public const string Category_CreationTag_Value_Singleton = "Singleton";
    }
}

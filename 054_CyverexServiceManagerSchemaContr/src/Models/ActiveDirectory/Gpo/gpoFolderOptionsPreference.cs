/*
 * Describes the folder options preference for a single file extension as a schema contract object
 * that Newtonsoft.Json serializes. The constructor stamps an object type string. Every property
 * then reads and writes through the GetMember and SetMember extension helpers rather than a
 * backing field, so the values live wherever those helpers keep them for this instance.
 */
using static Cyverex.ServiceManager.Resources.Messages;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// With no arguments the attribute leaves Newtonsoft.Json in opt-out mode, so every public
    /// property below is serialized unless it is marked otherwise.
    /// </summary>
    [JsonObject()]
    public class gpoFolderOptionsPreference : gpoPreference
    {
        public gpoFolderOptionsPreference()
        {
            // The constructor runs before any object-initializer assignments, so the type is set
            // before any property value.
            this.SetObjectType("microsoft.ad.gpoFolderOptionsPreference");
        }

        public string fileExtension
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string associatedClass
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string iconFilePath
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// The index is held as text, and nothing here parses it or checks its range.
        /// </summary>
        public string iconIndex
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string appProgID
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? browseInSameWindow
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? alwaysShowExtension
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? confirmOpenAfterDownload
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? configureClassSettings
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public string[] actions
        {
            get => this.GetMember<string[]>();
            set => this.SetMember(value);
        }

        public string attributes
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
    }
}

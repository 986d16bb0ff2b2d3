/*
 * Models global folder options as a schema contract object for Newtonsoft.Json. Apart from the two
 * string-typed members, hidden and listViewTyping, each option is a nullable
 * preferenceSwitchValue. A caller can therefore leave a setting with no value, which is distinct
 * from every defined switch value. The constructor records the object type, and every accessor
 * delegates to the GetMember and SetMember extension helpers. The class holds no backing fields,
 * defaults or validation of its own, so any rule about which options must be set has to be
 * enforced by the code that fills or reads these objects.
 */
using static Cyverex.ServiceManager.Resources.Messages;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// With no arguments, Newtonsoft.Json uses opt-out member serialization, so all public
    /// properties below take part unless they are excluded elsewhere.
    /// </summary>
    [JsonObject()]
    public class gpoGlobalFolderOptionsPreference : gpoPreference
    {
        public gpoGlobalFolderOptionsPreference()
        {
            // The constructor sets the type before an object initializer assigns any option, so
            // even an instance with every switch left null carries its type.
            this.SetObjectType("microsoft.ad.gpoGlobalFolderOptionsPreference");
        }

        /// <summary>
        /// Each switch property follows this pattern. The getter asks GetMember for a nullable
        /// preferenceSwitchValue, and the setter passes the value straight to SetMember, null
        /// included, with no conversion or check.
        /// </summary>
        public preferenceSwitchValue? noNetCrawling
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? folderContentsInfoTip
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? friendlyTree
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? webViewBarricade
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? fullPathAddress
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? fullPath
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? disableThumbnailCache
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? hideFileExt
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? separateProcess
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? showSuperHidden
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? classicViewState
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? persistBrowsers
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? showControlPanel
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? showCompColor
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? showInfoTip
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? forceGuest
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Unlike the surrounding switches, this option is plain text, so it is not limited to the
        /// members of preferenceSwitchValue, and nothing here constrains its content.
        /// </summary>
        public string hidden
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? alwaysShowIcons
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? alwaysShowMenus
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? displayIconThumb
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? displayFileSize
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? displaySimpleFolders
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? showDriveLetter
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? showPreviewHandlers
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? useCheckBoxes
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? useSharingWizard
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// This option is also stored as an unchecked string rather than a switch value. A caller
        /// must supply it in whatever textual form the consumer of this contract expects.
        /// </summary>
        public string listViewTyping
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
    }
}

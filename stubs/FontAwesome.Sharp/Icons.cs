// Stand-in for FontAwesome.Sharp (not served here): the icon enums the admin console (012) names. Each value is the
// icon's character code in the Font Awesome fonts, which is what the console's FontIconsManager looks up in a font.
namespace FontAwesome.Sharp
{
    public enum IconChar
    {
        None = 0,
        Folder = 0xf07b,
        FolderOpen = 0xf07c
    }
}

namespace FontAwesome.Sharp.Pro
{
    public enum ProIcons
    {
        None = 0,
        Folder = 0xf07b,
        FolderOpen = 0xf07c
    }

    public enum DuoToneIcons
    {
        None = 0,
        Folder = 0xf07b,
        FolderOpen = 0xf07c
    }
}

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts;

/// <summary>
/// Which Group Policy configuration category a setting belongs to; carried on
/// IGpoSettingContext.GPOScope.
/// </summary>
public enum GPOScope
{
    //
    // Summary:
    //     scope in the "User Configuration" Group Policy setting category.
    User,
    //
    // Summary:
    //     scope in the "Computer Configuration" Group Policy setting category.
    Computer
}

/*
 * Declares the contract a license profile list offers its window view model (refresh, delete and
 * copy by Guid, a busy flag, disabled plans), a parameterless callback delegate, and the three
 * fields a profile search can match.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManagerUI.Utils;
using System;
using Microsoft.Win32;
using System.Windows;
using FontAwesome.Sharp;

namespace Cyverex.PolicyManagerUI.TreeItems
{
    public interface ILicenseProfiles
    {
        ConfigWindowViewModel ParentVM { get; set; }
        void Update();
        bool IsBusy { get; set; }
        void DeleteProfile(Guid profileId);
        void CopyProfile(Guid profileId);
        MTObservableCollection<DisabledPlanItem> DisabledPlans { get; }

    }

    /// <summary>
    /// It takes no arguments and returns nothing, so handlers learn nothing about which item was
    /// clicked.
    /// </summary>
    public delegate void IsChecedClicked();

    public enum LicenseProfileSearchEnum
    {
        Name,

        LicenseName,

        AdminUnit
    }
}

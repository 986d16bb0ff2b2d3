using System;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
  /// <summary>
  /// The membership-rule half of IMembershipTusteeParent: the quota grid holds no membership rules of its own
  /// (its rows are licence plans), so there is none to remove, copy or move.
  /// </summary>
  public partial class LicenseQotaVM
  {
    public void RemoveMemberShipRule(Guid id)
    {
    }

    public void CopyMemberShipRule(Guid id)
    {
    }

    public void MoveUpMemberShipRule(Guid id)
    {
    }

    public void MoveDownMemberShipRule(Guid id)
    {
    }

    public bool CanMoveUpMemberShipRule(Guid id)
    {
      return false;
    }

    public bool CanMoveDownMemberShipRule(Guid id)
    {
      return false;
    }
  }
}

/*
 * Builds the service-principal editor controls that an ExtParameterSetControl places into its
 * parameter grid. All three factories run the same steps in the same order. Each creates the
 * control and records it on the parameter view model as RelatedControl. It then has the view model
 * initialise the matching sub-view-model and binds that sub-view-model as the control's
 * DataContext. Finally it places the control in column 1 of the caller's row with the shared
 * GeneralMargin. The ctrl argument is never read; it only makes these extension methods.
 */
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Extensions
{
    static class ExtParameterSetControlExtensions
    {
        internal static Control CreateServicePrincipalConfiguredControl(this ExtParameterSetControl ctrl, ParameterExtViewModel parameterViewModel, int rowNumber)
        {
            ServicePrincipalConfiguredControl servicePrincipalConfiguredControl = new ServicePrincipalConfiguredControl();
            parameterViewModel.RelatedControl = servicePrincipalConfiguredControl;
            // The Init call runs before the DataContext line, so the sub-view-model read there
            // already reflects this initialisation.
            parameterViewModel.InitServicePrincipalConfiguredViewModel();
            servicePrincipalConfiguredControl.DataContext = parameterViewModel.ServicePrincipalConfiguredViewModel;
            servicePrincipalConfiguredControl.Margin = ExtParameterSetControl.GeneralMargin;
            // Column 1 is fixed, while the row comes from the caller, who must pass a row that
            // exists in its grid.
            servicePrincipalConfiguredControl.SetValue(Grid.ColumnProperty, 1);
            servicePrincipalConfiguredControl.SetValue(Grid.RowProperty, rowNumber);
            return servicePrincipalConfiguredControl;
        }

        internal static Control CreateServicePrincipalControl(this ExtParameterSetControl ctrl, ParameterExtViewModel parameterViewModel, int rowNumber)
        {
            ServicePrincipalControl servicePrincipalControl = new ServicePrincipalControl();
            parameterViewModel.RelatedControl = servicePrincipalControl;
            parameterViewModel.InitServicePrincipalViewModel();
            servicePrincipalControl.DataContext = parameterViewModel.ServicePrincipalViewModel;
            servicePrincipalControl.Margin = ExtParameterSetControl.GeneralMargin;
            servicePrincipalControl.SetValue(Grid.ColumnProperty, 1);
            servicePrincipalControl.SetValue(Grid.RowProperty, rowNumber);
            return servicePrincipalControl;
        }

        internal static Control CreateServicePrincipalAppStatusControl(this ExtParameterSetControl ctrl, ParameterExtViewModel parameterViewModel, int rowNumber)
        {
            ServicePrincipalAppStatusControl servicePrincipalAppStatusControl = new ServicePrincipalAppStatusControl();
            parameterViewModel.RelatedControl = servicePrincipalAppStatusControl;
            parameterViewModel.InitServicePrincipalAppStatusViewModel();
            servicePrincipalAppStatusControl.DataContext = parameterViewModel.ServicePrincipalAppStatusViewModel;
            servicePrincipalAppStatusControl.Margin = ExtParameterSetControl.GeneralMargin;
            servicePrincipalAppStatusControl.SetValue(Grid.ColumnProperty, 1);
            servicePrincipalAppStatusControl.SetValue(Grid.RowProperty, rowNumber);
            return servicePrincipalAppStatusControl;
        }
    }
}

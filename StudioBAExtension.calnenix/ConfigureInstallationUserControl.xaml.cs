/*
 * Writes the user's choice between standard and advanced installation to the ADVANCEDINSTALLATION
 * bundle variable, as "1" or an empty string. The card Checked handler and the data-context
 * handler both go through SetAdvancedInstallation. Errors are logged rather than thrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WixBA = WixInstallBA.WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    public partial class ConfigureInstallationUserControl : WixInstallBAControls.UserControlBase
    {
        private void Page_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Re-apply the selected mode each time the page is (re)entered.
            SetAdvancedInstallation(AdvancedInstallationCard.IsChecked == true);
        }

        private void InstallationCard_Checked(object sender, RoutedEventArgs e)
        {
            // Any card other than AdvancedInstallationCard counts as the standard mode.
            SetAdvancedInstallation(sender == AdvancedInstallationCard);
        }

        private void SetAdvancedInstallation(bool advanced)
        {
            try
            {
                WixBA.SetupModel.SetStringVariable("ADVANCEDINSTALLATION", advanced ? "1" : "");
            }
            catch (Exception ex)
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Error, ex.Message);
            }
        }
    }
}

/*
 * Lets the user choose between a machine-wide and a per-user installation and writes the choice to
 * the MACHINEWIDEINSTALLATION engine variable, which the license page reads later. When the
 * DataContext changes, the page loads the shield image, applies the FORCEMACHINEWIDE lock, and
 * fills in the option texts. Clicking an option's area checks its radio button, and the radio
 * button's Checked handler stores the value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WixInstallBA;
using WixInstallBAControls;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    using WixInstallBA = global::WixInstallBA.WixInstallBA;

    /// <summary>
    /// Interaction logic for InstallationTypeSelectionUserControl.xaml
    /// </summary>
    public partial class InstallationTypeSelectionUserControl : UserControlBase
    {
        public InstallationTypeSelectionUserControl()
        {
        }
        private string machineWideInstallation;
        /// <summary>
        /// Every set also writes the engine variable, so the engine always holds the last choice:
        /// "1" for machine-wide and an empty string for per-user.
        /// </summary>
        public string MachineWideInstallation
        {
            get => machineWideInstallation;
            set
            {
                machineWideInstallation = value;
                WixInstallBA.SetupModel.SetStringVariable("MACHINEWIDEINSTALLATION", value);
            }
        }
        #region WPF Callbacks
        private void Page_DataContextChanged(object sender,
                                     DependencyPropertyChangedEventArgs e)
        {
            UpdateShieldIcon();
            ApplyForceMachineWideIfRequired();
            UpdateInstallTypeText();

        }
        private void UpdateShieldIcon()
        {
            // Only the image is loaded here. Visibility is set later by the force check or by the
            // radio buttons.
            ShieldIcon.Visibility = Visibility.Collapsed;
            var icon = Util.GetSystemImage(System.Drawing.SystemIcons.Shield);
            if (null != icon)
            {
                ShieldIcon.Source = icon;
            }

        }

        private void ApplyForceMachineWideIfRequired()
        {
            string valueToApply = null;
            if (WixInstallBA.SetupModel.Engine.ContainsVariable("FORCEMACHINEWIDE"))
            {
                valueToApply = WixInstallBA.SetupModel.Engine.GetVariableString("FORCEMACHINEWIDE");
            }
            //Optionally disable the choice
            if (valueToApply == "1")
            {
                ShieldIcon.Visibility = Visibility.Visible;
                MachineWideInstallation = "1";
                RadioButtonMachineWide.IsChecked = true;
                RadioButtonLocal.IsEnabled = false;
                RadioButtonMachineWide.IsEnabled = false;
            }
        }

        private void UpdateInstallTypeText()
        {
            MachineWideInstallText.Text = Properties.Resources.InstallTypeMachineWide_Text;
            // Replaces the {username} placeholder in the resource text with the current Windows
            // account name.
            LocalInstallText.Text = Properties.Resources.InstallTypeLocal_Text.Replace("{username}", Environment.UserName);
        }

        private void LocalInstallOption_PreviewMouseLeftButtonDown(object sender,
                                               MouseButtonEventArgs e)
        {
            // Clicking anywhere on the option's area selects its radio button, not only the button
            // itself.
            RadioButtonLocal.IsChecked = true;
        }

        private void MachineWideInstallOption_PreviewMouseLeftButtonDown(object sender,
                                                     MouseButtonEventArgs e)
        {
            RadioButtonMachineWide.IsChecked = true;
        }

        private void RadioButton_Checked(object sender,
                                         RoutedEventArgs e)
        {
            try
            {
                // Machine-wide is checked first. If neither button is checked, nothing changes.
                if (RadioButtonMachineWide.IsChecked.GetValueOrDefault())
                {
                    ShieldIcon.Visibility = Visibility.Visible;
                    MachineWideInstallation = "1";

                }
                else if (RadioButtonLocal.IsChecked.GetValueOrDefault())
                {
                    ShieldIcon.Visibility = Visibility.Collapsed;
                    MachineWideInstallation = "";
                }
            }
            catch (Exception ex)
            {
                WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, ex.Message);
            }
        }
        #endregion // WPF Callbacks
    }
}

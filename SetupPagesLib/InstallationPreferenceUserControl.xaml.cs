/*
 * Lets the user choose a default or an advanced installation: each button stores the choice in the
 * shared setup view model and then asks the setup view to go to the next page, while the
 * visibility handler swaps Back and Cancel and blocks the default path during a CLI import.
 */
using System.Windows;
using System.Windows.Controls;
using WixInstallBA;

namespace SetupPagesLib
{
	/// <summary>
	/// Interaction logic for InstallationPreferenceUserControl.xaml
	/// </summary>
	public partial class InstallationPreferenceUserControl : WixInstallBAControls.UserControlBase
	{
		public InstallationPreferenceUserControl()
		{
			InitializeComponent();
		}
		private void InstallationPreferencePage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (WixInstallBA.WixInstallBA.SetupView.IsUISequenceContainsBackPage)
			{
				CancelButton.Visibility = Visibility.Collapsed;
				BackButton.Visibility = Visibility.Visible;
			}
			else
			{
				CancelButton.Visibility = Visibility.Visible;
				BackButton.Visibility = Visibility.Collapsed;
			}

			// The default path is disabled while CliConfigFile.IsImport is set; the advanced
			// button is not touched here.
			DefaultInstallationButton.IsEnabled = !WixInstallBA.CLI.CliConfigFile.IsImport;
		}
		private void DefaultInstallationButton_Click(object sender, RoutedEventArgs e)
		{
			// The flag is set before ButtonClick_PageChange_Next is called, so it is already in
			// place when the page change runs.
			WixInstallBA.WixInstallBA.SetupViewModel.IsDefaultInstallationSequence = true;
			WixInstallBA.WixInstallBA.SetupView.ButtonClick_PageChange_Next(sender, e);
		}
		private void AdvancedInstallationButton_Click(object sender, RoutedEventArgs e)
		{
			WixInstallBA.WixInstallBA.SetupViewModel.IsDefaultInstallationSequence = false;
			WixInstallBA.WixInstallBA.SetupView.ButtonClick_PageChange_Next(sender, e);
		}
	}
}

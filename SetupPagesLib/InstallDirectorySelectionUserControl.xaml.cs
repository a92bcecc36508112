/*
 * Builds the install-directory page: one InstallDirectoryViewModel per page is the data context of
 * the install panel, the desktop shortcut check box and the Next button, and the footer shows Back
 * or Cancel according to the setup view's UI sequence.
 */
using System.Windows;
using System.Windows.Controls;
using WixInstallBA;
using WixInstallBA.CLI;
using WixInstallBAControls;

namespace SetupPagesLib
{
	/// <summary>
	/// Interaction logic for InstallDirectorySelectionUserControl.xaml
	/// </summary>
	public partial class InstallDirectorySelectionUserControl : WixInstallBAControls.UserControlBase
	{
		private InstallDirectoryViewModel _installDirectoryViewModel;

		public InstallDirectorySelectionUserControl()
		{
			InitializeComponent();
			_installDirectoryViewModel = new InstallDirectoryViewModel();
			// All three elements share this one instance, so they read and write the same state.
			InstallStackPanel.DataContext = _installDirectoryViewModel;
			DesktopShortcutCheckBox.DataContext = _installDirectoryViewModel;
			NextButton.DataContext = _installDirectoryViewModel;
		}
		/// <summary>
		/// Runs on hiding as well as showing; exactly one of Cancel and Back is left visible.
		/// </summary>
		private void InstallDirectorySelectionPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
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
		}
	}
}

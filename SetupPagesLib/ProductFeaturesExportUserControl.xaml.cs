/*
 * Handles the page that exports feature selections. On load, the directory text box is filled from
 * CliConfigFile.ExportFileDirectory. Each edit is written back and validated. Export fills the
 * export dictionary from the setup view model, writes it out and shows the returned message in an
 * OK dialog.
 */
using System.Windows;
using System.Windows.Controls;
using WixInstallBA;
using WixInstallBA.CLI;
using WixInstallBAControls;

namespace SetupPagesLib
{
	/// <summary>
	/// Interaction logic for ProductFeaturesExportUserControl.xaml
	/// </summary>
	public partial class ProductFeaturesExportUserControl : WixInstallBAControls.UserControlBase
	{
		public ProductFeaturesExportUserControl()
		{
			InitializeComponent();
			this.Loaded += ProductFeaturesExportUserControl_Loaded;
		}
		private void ProductFeaturesExportUserControl_Loaded(object sender, RoutedEventArgs e)
		{
			ExportPathSelection.Text = CliConfigFile.ExportFileDirectory;
		}
		private void ProductFeaturesExportPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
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
		private void TextExportDirectory_TextChanged(object sender, RoutedEventArgs e)
		{
			// Every edit is stored, even one that fails validation; validity only gates the Export
			// and Next buttons.
			CliConfigFile.ExportFileDirectory = ExportPathSelection.Text;
			string errorText = string.Empty;
			WixInstallBA.WixInstallBA.CheckIfLocalFullPathIsValid(ExportPathSelection.Text, ref errorText);
			ExportPathSelection.ErrorText = errorText;
			// An empty error text from CheckIfLocalFullPathIsValid counts as valid; any message
			// disables both buttons and is shown on the text box.
			bool isValid = string.IsNullOrEmpty(errorText);
			ExportButton.IsEnabled = isValid;
			NextButton.IsEnabled = isValid;
		}
		private void ButtonClick_Export(object sender, RoutedEventArgs e)
		{
			// The dictionary is filled first, so the export reflects the view model's state at the
			// moment of the click.
			CliConfigFile.PopulateExportDictionary(WixInstallBA.WixInstallBA.SetupViewModel);
			string exportMessage = CliConfigFile.ExportFeaturesProperties();
			WixInstallBA.WixInstallBA.SetupView.ShowModalDialog(
				Properties.Resources.ProductFeaturesExport_ExportDialogSuccess_TitleText, 
				exportMessage, 
				string.Empty, 
				() => (true, null), 
				null, 
				SetupView.DialogType.OkButton);
		}
	}
}

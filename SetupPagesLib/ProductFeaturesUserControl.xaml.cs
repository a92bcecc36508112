/*
 * Drives the feature tree page. Whenever the page becomes visible, it reevaluates the conditions
 * of every feature node. Mouse clicks and the Space key toggle feature check states. A feature
 * left checked with a non-empty WarningMessage raises a Yes/No warning dialog that can uncheck it
 * again.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WixInstallBAControls;
using WixInstallBA;

namespace SetupPagesLib
{
	/// <summary>
	/// Interaction logic for ProductFeaturesUserControl.xaml
	/// </summary>
	public partial class ProductFeaturesUserControl : WixInstallBAControls.UserControlBase
	{
		public ProductFeaturesUserControl()
		{
			InitializeComponent();
		}
		private void ProductFeaturesPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (e.NewValue is bool isPageVisible && isPageVisible)
			{
				// Loops over a snapshot of FeatureNodes, so reevaluation that alters the
				// collection does not break the loop.
				foreach (FeatureViewModel featureViewModel in WixInstallBA.WixInstallBA.SetupViewModel.FeatureNodes.ToList())
				{
					featureViewModel.ReevaluateConditionsRecursive();
				}
			}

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

		private void FeatureItem_Click(object sender, RoutedEventArgs e)
		{
			// Expects a RoundedCheckBox whose data context is a FeatureViewModel; any other sender
			// throws on the cast.
			var senderRoundedCheckBox = (RoundedCheckBox)sender;
			var featureViewModel = (FeatureViewModel)senderRoundedCheckBox.DataContext;
			OpenFeatureWarningDialogIfNeeded(featureViewModel);
		}

		private void FeatureTreeView_KeyDown(object sender, KeyEventArgs e)
		{
			var treeView = (InstallTreeView)sender;
			if (!treeView.HasItems)
			{
				return;
			}

			// With no selection, any key first selects the first visible top-level feature, so
			// Space acts on it in the same key press.
			var selectedFeatureViewModel = treeView.SelectedItem as FeatureViewModel;
			if (selectedFeatureViewModel == null)
			{
				foreach (var item in treeView.Items)
				{
					if (item is FeatureViewModel featureViewModel && featureViewModel.IsVisible)
					{
						featureViewModel.IsSelected = true;
						selectedFeatureViewModel = featureViewModel;
						break;
					}
				}
			}

			if (e.Key == Key.Space && selectedFeatureViewModel != null)
			{
				var isSelectionEnabled = selectedFeatureViewModel.IsSelectionEnabled;
				var isSelected = selectedFeatureViewModel.IsCheckedInFeatureTree == FeatureTreeNodeState.Selected;
				var isPartiallySelected = selectedFeatureViewModel.IsCheckedInFeatureTree == FeatureTreeNodeState.Partial;
				if (isSelectionEnabled)
				{
					// Example: a Partial or Selected feature becomes None and shows no dialog; a
					// None feature becomes Selected and may warn. Features with selection disabled
					// are not changed.
					if (isSelected || isPartiallySelected)
					{
						selectedFeatureViewModel.IsCheckedInFeatureTree = FeatureTreeNodeState.None;
					}
					else
					{
						selectedFeatureViewModel.IsCheckedInFeatureTree = FeatureTreeNodeState.Selected;
					}
					OpenFeatureWarningDialogIfNeeded(selectedFeatureViewModel);
				}
			}
		}

		private void OpenFeatureWarningDialogIfNeeded(FeatureViewModel featureViewModel)
		{
			if (featureViewModel == null ||
				featureViewModel.IsCheckedInFeatureTree == FeatureTreeNodeState.None ||
				string.IsNullOrEmpty(featureViewModel.WarningMessage))
			{
				return;
			}

			WixInstallBA.WixInstallBA.SetupView.ShowModalDialog(
				Properties.Resources.WarningDialog_Title,
				featureViewModel.WarningMessage,
				string.Empty,
				() => (true, null),
				delegate
				{
					featureViewModel.IsCheckedInFeatureTree = FeatureTreeNodeState.None;
				},
				SetupView.DialogType.YesNoButtons);
		}
	}
}

/*
 * Drives a page where the user ticks datasets, each wrapping a child of one feature, and keeps
 * Next disabled until at least one is checked. When the DataContext changes, the page binds its
 * PlannedAction dependency property to the new context and rebuilds the tree's items from the
 * SetupViewModel's feature map. Clicks, mouse presses and key presses on the tree all end in
 * DisableNextButton, which rescans the items and sets Next and the error message together.
 */
namespace SetupPagesLib
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using WixInstallBA;
    using WixInstallBAControls;
    using WixToolset.BootstrapperApplicationApi;

    /// <summary>
    /// Interaction logic for DatasetsSelectionUserControl.xaml.
    /// </summary>
    public partial class DatasetsSelectionUserControl : UserControlBase
    {
        public static readonly DependencyProperty FeatureUserControlProperty =
        DependencyProperty.Register(
        "PlannedAction",
        typeof(LaunchAction),
        typeof(DatasetsSelectionUserControl),
        new PropertyMetadata(default(LaunchAction), IsLaunchActionChanged));

        public DatasetsSelectionUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Name = DatasetsSelectionPage.
        /// </summary>
        private void DatasetsSelectionPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!WixInstallBA.SetupView.IsUISequenceContainsBackPage)
            {
                this.BackButton.Visibility = Visibility.Collapsed;
                this.CancelButton.Visibility = Visibility.Visible;
            }
            else
            {
                this.BackButton.Visibility = Visibility.Visible;
                this.CancelButton.Visibility = Visibility.Collapsed;
            }
        }

        private void DatasetsSelectionPage_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The binding path is just the name PlannedAction, looked up on whatever object is the
            // DataContext at this moment.
            PropertyPath plannedActionPath = new PropertyPath(nameof(WixInstallBA.SetupModel.PlannedAction));

            Binding plannedActionBinding = new Binding
            {
                Path = plannedActionPath,
                Source = this.DataContext
            };

            // SetBinding replaces any earlier binding on this property, so after each DataContext
            // change the property tracks only the newest context.
            this.SetBinding(FeatureUserControlProperty, plannedActionBinding);

            // the datasets: the children of the feature the bundle variable BeDatasetsFeature names
            SetupViewModel setupViewModel = this.DataContext as SetupViewModel;
            FeatureViewModel datasetsFeature;
            // If the context is not a SetupViewModel, or the map has no entry for the variable's
            // value, ItemsSource is left as it was.
            if (setupViewModel != null && setupViewModel.FeatureIdToFeatureViewModelMap.TryGetValue(WixInstallBA.SetupModel.SafeStringVariable("BeDatasetsFeature"), out datasetsFeature))
            {
                // ToList makes a fixed list of new DatasetViewModel wrappers, so later changes to
                // Children do not add or remove tree items.
                this.DatasetTreeView.ItemsSource = datasetsFeature.Children.Select(feature => new DatasetViewModel(feature)).ToList();
            }
        }

        private static void IsLaunchActionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                if (!(d is DatasetsSelectionUserControl datasetsSelectionUserControl))
                {
                    return; // Not of Feature control type
                }

                LaunchAction action = WixInstallBA.SetupModel.PlannedAction;
            }
            catch (Exception exception)
            {
                WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, "Exception: DatasetsSelectionUserControl IsLaunchActionChanged:" + exception.Message);
            }
        }

        private void FeatureItem_Click(object sender, RoutedEventArgs e)
        {
            this.DisableNextButton(sender);
        }

        private void FeatureItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.DisableNextButton(sender);
        }

        private void DatasetTreeView_KeyDown(object sender, KeyEventArgs e)
        {
            // The cast expects the handler to be attached only to an InstallTreeView; any other
            // sender type throws InvalidCastException.
            InstallTreeView tree = (InstallTreeView)sender;

            if (!tree.HasItems)
            {
                return;
            }

            DatasetViewModel selectedDataset = tree.SelectedItem as DatasetViewModel;

            // With nothing selected, the first item whose feature is visible gets selected, so a
            // Space press acts on it in the same key press; invisible features are skipped.
            if (selectedDataset == null)
            {
                /* Select first visible item */
                foreach (object item in tree.Items)
                {
                    DatasetViewModel ivm = item as DatasetViewModel;

                    if (ivm != null && ivm.FeatureViewModel.IsVisible)
                    {
                        ivm.FeatureViewModel.IsSelected = true;
                        selectedDataset = ivm;
                        break;
                    }
                }
            }

            /* Toggle selections on space */
            if (e.Key == Key.Space && selectedDataset != null)
            {
                // Space flips the selected dataset's IsChecked, and any other key only selects and
                // re-evaluates.
                selectedDataset.IsChecked = !selectedDataset.IsChecked;
            }

            // This runs for every key, not just Space, so arrow navigation also refreshes Next and
            // the error text.
            this.DisableNextButton(sender);
        }

        private void DisableNextButton(object sender)
        {
            InstallTreeView tree = this.DatasetTreeView;

            // With an empty tree, Next and the error message keep their current state.
            if (!tree.HasItems)
            {
                return; // Tree is empty
            }

            bool isAnyDatasetSelected = false;

            /* Check if at least one feature is selected */
            foreach (object item in tree.Items)
            {
                DatasetViewModel ivm = item as DatasetViewModel;
                if (ivm != null && ivm.FeatureViewModel.IsChecked)
                {
                    isAnyDatasetSelected = true;
                    break;
                }
            }

            if (isAnyDatasetSelected)
            {
                this.NextButton.IsEnabled = true;
                this.ErrorSelectAtleastonedataset.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.NextButton.IsEnabled = false;
                this.ErrorSelectAtleastonedataset.Visibility = Visibility.Visible;
            }
        }
    }
}

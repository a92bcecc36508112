/*
 * Moves the setup UI to maintenance pages by watching view-model values through three private
 * dependency properties. When the data context changes, InstallState is bound to the first one.
 * Once its callback sees InstallState.Applied, it may switch to the Maintenance page and then
 * binds PlannedAction and MaintenanceModeAction to the other two. Their callbacks turn a planned
 * maintenance action into a page name with ToString and pass it to UpdateCurrentPageAndUISequence.
 * The properties are static and shared by all instances, and their callbacks fire only when a
 * bound value actually changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using WixToolset.BootstrapperApplicationApi;
using WixInstallBA;

namespace SetupPagesLib
{
	/// <summary>
	/// Interaction logic for MaintenanceUserControl.xaml
	/// </summary>
	public partial class MaintenanceUserControl : WixInstallBAControls.UserControlBase
	{
		/// <summary>
		/// Launch actions treated as maintenance; the callbacks ignore any other planned action,
		/// such as Install.
		/// </summary>
		private static readonly LaunchAction[] s_maintenanceActions =
		{
			LaunchAction.Repair,
			LaunchAction.Modify,
			LaunchAction.Uninstall,
			LaunchAction.UpdateReplace
		};

		/// <summary>
		/// Set in the constructor rather than a static initializer, so it stays null until the
		/// first instance is created.
		/// </summary>
		private static DependencyProperty s_maintenanceUserControlProperty;
		private static DependencyProperty s_maintenanceUserControlPlannedActionProperty;
		private static DependencyProperty s_maintenanceUserControlActionModifiedProperty;

		public MaintenanceUserControl()
		{
			InitializeComponent();
			// registered once, by the first page built
			if (s_maintenanceUserControlProperty == null)
			{
				s_maintenanceUserControlProperty = DependencyProperty.Register(
					"InstallState",
					typeof(InstallState),
					typeof(MaintenanceUserControl),
					new PropertyMetadata(InstallState.Unknown, new PropertyChangedCallback(IsMaintenanceModeOccurredCallback)));

				s_maintenanceUserControlPlannedActionProperty = DependencyProperty.Register(
					"PlannedAction",
					typeof(LaunchAction),
					typeof(MaintenanceUserControl),
					new PropertyMetadata(LaunchAction.Unknown, new PropertyChangedCallback(IsPlannedActionChangeOccurredCallBack)));

				s_maintenanceUserControlActionModifiedProperty = DependencyProperty.Register(
					"MaintenanceModeAction",
					typeof(string),
					typeof(MaintenanceUserControl),
					new PropertyMetadata(string.Empty, new PropertyChangedCallback(IsActionModifiedChangeOccurredCallBack)));
			}
		}

		private void MaintenancePage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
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

		/// <summary>
		/// Rebinds InstallState to the new data context on each change; SetBinding replaces the
		/// earlier binding on the same property.
		/// </summary>
		private void MaintenancePage_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			var binding = new Binding()
			{
				Path = new PropertyPath("InstallState"),
				Source = this.DataContext
			};

			SetBinding(s_maintenanceUserControlProperty, binding);
		}

		private static void IsMaintenanceModeOccurredCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// Acts only when the data context is a SetupViewModel; any other context leaves the
			// page unchanged.
			if (!(d is MaintenanceUserControl maintenanceUserControl) ||
				!(maintenanceUserControl.DataContext is SetupViewModel setupViewModel))
			{
				return;
			}

			if (WixInstallBA.WixInstallBA.SetupView == null)
			{
				return;
			}

			// Nothing happens until the install state reaches Applied; earlier states, such as the
			// Unknown default, leave the other two bindings unset.
			if (setupViewModel.InstallState != InstallState.Applied)
			{
				return;
			}

			// When the command-line action is itself a maintenance action, this jump to the
			// generic Maintenance page is skipped.
			if (!s_maintenanceActions.Contains(WixInstallBA.WixInstallBA.SetupModel.Command.Action))
			{
				WixInstallBA.WixInstallBA.SetupView.UpdateCurrentPageAndUISequence("Maintenance");
			}

			// Bound only after Applied, so PlannedAction changes before that point reach no
			// callback.
			var plannedActionBinding = new Binding()
			{
				Path = new PropertyPath("PlannedAction"),
				Source = maintenanceUserControl.DataContext
			};

			maintenanceUserControl.SetBinding(s_maintenanceUserControlPlannedActionProperty, plannedActionBinding);

			var maintenanceActionModifiedBinding = new Binding()
			{
				Path = new PropertyPath("MaintenanceModeAction"),
				Source = maintenanceUserControl.DataContext
			};

			maintenanceUserControl.SetBinding(s_maintenanceUserControlActionModifiedProperty, maintenanceActionModifiedBinding);
		}

		private static void IsPlannedActionChangeOccurredCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (!(d is MaintenanceUserControl maintenanceUserControl) ||
				!(e.NewValue is LaunchAction launchAction) ||
				!s_maintenanceActions.Contains(launchAction))
			{
				return;
			}

			// Example: PlannedAction becoming LaunchAction.Uninstall calls
			// UpdateCurrentPageAndUISequence("Uninstall") if this page is visible or the display
			// level is above Passive in the Display enum order; otherwise nothing changes.
			if (maintenanceUserControl.MaintenancePage.Visibility == Visibility.Visible)
			{
				WixInstallBA.WixInstallBA.SetupView.UpdateCurrentPageAndUISequence(launchAction.ToString());
			}
			else if (WixInstallBA.WixInstallBA.SetupModel.Display > Display.Passive)
			{
				WixInstallBA.WixInstallBA.SetupView.UpdateCurrentPageAndUISequence(launchAction.ToString());
			}
		}

		private static void IsActionModifiedChangeOccurredCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// Reads the action from the setup model, not from e.NewValue, which holds the changed
			// MaintenanceModeAction string; the string change only triggers the check.
			var plannedAction = WixInstallBA.WixInstallBA.SetupModel.PlannedAction;

			if (!(d is MaintenanceUserControl maintenanceUserControl) ||
				!s_maintenanceActions.Contains(plannedAction))
			{
				return;
			}

			if (maintenanceUserControl.MaintenancePage.Visibility == Visibility.Visible)
			{
				WixInstallBA.WixInstallBA.SetupView.UpdateCurrentPageAndUISequence(plannedAction.ToString());
			}
			else if (WixInstallBA.WixInstallBA.SetupModel.Display > Display.Passive)
			{
				WixInstallBA.WixInstallBA.SetupView.UpdateCurrentPageAndUISequence(plannedAction.ToString());
			}
		}
	}
}

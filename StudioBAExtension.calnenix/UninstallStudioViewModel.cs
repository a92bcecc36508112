/*
 * Drives the uninstall page: it loads the installed-app list on a background thread, derives
 * visibility and enabled flags from that list, the loading state and the SKIPAPPS bundle variable,
 * and runs either the app uninstall or the machine-wide uninstall off the calling thread.
 * Background results are posted back through the supplied dispatcher, and they are applied only
 * when one was given. The app uninstall sets a bundle variable, switches to the progress page and
 * runs the shared apply command. In design mode, engine, registry and thread work is skipped and
 * sample app names are shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Drawing;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// ViewModel used by the Uninstall page.
    /// </summary>
    class UninstallStudioViewModel : SetupNotifyPropertyChanged
    {
        /// <summary>
        /// Bundle variable that UninstallAppsAction sets to "1" once the app uninstall call
        /// returns.
        /// </summary>
        private const string AppsUninstallHandledVariable = "BeStudioAppsUninstallHandled";

        /// <summary>
        /// Used to post every background result back; when null, LoadAppsList never clears its
        /// loading flag and uninstall outcomes are not applied.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        private readonly bool _isDesignMode;
        private BitmapSource _uacUninstallMachineWide = null;
        private RelayCommand _uninstallAppsCommand = null;
        private Visibility m_uninstallingAppsVisibility;
        private bool m_isActionAllowed;
        private bool m_isAppsListLoading;

        public UninstallStudioViewModel(Dispatcher dispatcher, bool isDesignMode = false)
        {
            _dispatcher = dispatcher;
            _isDesignMode = isDesignMode;

            AppsToUninstall = new ObservableCollection<string>();
            AppsToUninstall.CollectionChanged += AppsToUninstall_CollectionChanged;
            IsAppsListLoading = false;
            // Read once here and exposed get-only, so later changes to SKIPAPPS are not seen; a
            // null SetupModel yields null, which compares false.
            SkipApps = !_isDesignMode
                && WixInstallBA.WixInstallBA.SetupModel?.SafeStringVariable("SKIPAPPS") == "1";

            // Starting hidden makes UninstallDetailsVisibility report Visible.
            UninstallingAppsVisibility = Visibility.Hidden;
            IsActionAllowed = true;

            if (_isDesignMode)
            {
                AppsToUninstall.Add("iTwin Studio Example App");
                AppsToUninstall.Add("iTwin Studio Sample Extension");
            }
        }

        public string BundleTitle
        {
            get { return WixInstallBA.WixInstallBA.SetupViewModel?.BundleTitle; }
        }

        public string BundleIcon
        {
            get { return WixInstallBA.WixInstallBA.SetupViewModel?.BundleIcon; }
        }

        public RelayCommand UninstallAppsCommand
        {
            get
            {
                if (_uninstallAppsCommand == null)
                    _uninstallAppsCommand = new RelayCommand(param => new Thread(UninstallAppsAction) { IsBackground = true }.Start());

                return _uninstallAppsCommand;
            }
        }

        /// <summary>
        /// Visibility of the uninstalling apps control.
        /// </summary>
        public Visibility UninstallingAppsVisibility
        {
            get
            {
                return m_uninstallingAppsVisibility;
            }

            set
            {
                m_uninstallingAppsVisibility = value;
                OnPropertyChanged("UninstallingAppsVisibility");
                // UninstallDetailsVisibility is derived from this value, so its bindings must be
                // told to refresh too.
                OnPropertyChanged("UninstallDetailsVisibility");
            }
        }

        /// <summary>
        /// Visibility of the uninstall details controls.
        /// </summary>
        public Visibility UninstallDetailsVisibility
        {
            get
            {
                // Example: Hidden gives Visible details, and Visible gives Collapsed, so the
                // details and the progress control never show together.
                return UninstallingAppsVisibility != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// UAC shield icon for the machine-wide uninstall checkbox.
        /// </summary>
        public BitmapSource UacUninstallMachineWide
        {
            get
            {
                if (_uacUninstallMachineWide == null)
                {
                    // Converts the system shield icon handle to a WPF bitmap once and caches it;
                    // Int32Rect.Empty takes the whole icon.
                    _uacUninstallMachineWide = Imaging.CreateBitmapSourceFromHIcon(
                        SystemIcons.Shield.Handle,
                        Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions()
                    );
                }

                return _uacUninstallMachineWide;
            }
        }

        /// <summary>
        /// Only show machine-wide uninstall option when the current Studio install is machine-wide.
        /// </summary>
        public Visibility UninstallMachineWideCheckboxVisibility
        {
            get
            {
                if (_isDesignMode)
                    return Visibility.Visible;

                // Registry errors are logged and count as no machine-wide install; Hidden keeps
                // the checkbox's layout space.
                return HasMachineWideBundleRegistration()
                    ? Visibility.Visible
                    : Visibility.Hidden;
            }
        }

        /// <summary>
        /// Used to allow to Navigate to another page.
        /// </summary>
        public bool IsActionAllowed
        {
            get
            {
                return m_isActionAllowed;
            }

            set
            {
                m_isActionAllowed = value;
                OnPropertyChanged("IsActionAllowed");
            }
        }

        public bool NoApps
        {
            get
            {
                // Example: an empty list while loading gives false, so the "no apps" state is not
                // shown before the load finishes.
                return AppsToUninstall != null && AppsToUninstall.Count == 0 && !IsAppsListLoading;
            }
        }

        /// <summary>
        /// Indicates whether the installed-app list is currently loading.
        /// </summary>
        public bool IsAppsListLoading
        {
            get
            {
                return m_isAppsListLoading;
            }
            set
            {
                m_isAppsListLoading = value;
                OnPropertyChanged("IsAppsListLoading");
                // NoApps and ShowAppsList both read the loading flag.
                OnPropertyChanged("NoApps");
                OnPropertyChanged("ShowAppsList");
            }
        }

        /// <summary>
        /// Indicates whether the SKIPAPPS bundle variable requests that apps are not uninstalled.
        /// </summary>
        public bool SkipApps { get; }

        /// <summary>
        /// Visibility of the entire applications section.
        /// </summary>
        public Visibility AppsSectionVisibility
        {
            get
            {
                // Collapsed also removes the section from layout.
                return !SkipApps ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Indicates whether the installed-app list should be displayed.
        /// </summary>
        public bool ShowAppsList
        {
            get
            {
                // All three must hold; e.g. two listed apps with SkipApps set still gives false.
                return !SkipApps && !IsAppsListLoading && AppsToUninstall.Count > 0;
            }
        }

        public ObservableCollection<string> AppsToUninstall
        {
            get;
        }

        private void AppsToUninstall_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Both properties depend on the item count.
            OnPropertyChanged("NoApps");
            OnPropertyChanged("ShowAppsList");
        }

        /// <summary>
        /// Loads the installed-app list in the background and updates the UI when complete.
        /// </summary>
        public void LoadAppsList()
        {
            // The loading flag stops a second load from starting while one is running.
            if (_isDesignMode || SkipApps || IsAppsListLoading || WixInstallBA.WixInstallBA.SetupModel == null)
                return;

            IsAppsListLoading = true;

            // Listing runs off the calling thread; the collection is only changed inside the
            // dispatcher callback, since WPF-bound collections must be changed on their owning
            // thread.
            new Thread(() =>
            {
                List<string> apps = StudioAppOperations.ListInstalledStudioApps();

                if (_dispatcher != null)
                {
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Clearing first makes a reload replace the earlier entries instead of
                        // appending duplicates.
                        AppsToUninstall.Clear();
                        foreach (string app in apps)
                        {
                            AppsToUninstall.Add(app);
                        }

                        // Reset only here, so with a null dispatcher the flag stays true and every
                        // later call returns early.
                        IsAppsListLoading = false;
                    }));
                }
            })
            {
                IsBackground = true
            }.Start();
        }

        /// <summary>
        /// Starts the machine-wide uninstall in the background and shuts down on success.
        /// </summary>
        public void UninstallMachineWide()
        {
            // This method does not clear IsActionAllowed; on failure only IsActionAllowed is set
            // back to true.
            if (_isDesignMode)
                return;

            new Thread(() =>
            {
                if (StudioAppOperations.UninstallMachineWide())
                {
                    if (_dispatcher != null)
                    {
                        _dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Success shuts down the bootstrapper's dispatcher, ending its message
                            // loop.
                            WixInstallBA.WixInstallBA.WixInstallBADispatcher?.InvokeShutdown();
                        }));
                    }
                }
                else if (_dispatcher != null)
                {
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        IsActionAllowed = true;
                    }));
                }
            })
            {
                IsBackground = true
            }.Start();
        }

        private void SetUninstallingAppsStatus(bool status)
        {
            // Called from the command's background thread; the synchronous Invoke makes the status
            // apply before the uninstall begins.
            if (_dispatcher != null && !_dispatcher.CheckAccess())
            {
                _dispatcher.Invoke(() => SetUninstallingAppsStatus(status));
                return;
            }

            UninstallingAppsVisibility = status ? Visibility.Visible : Visibility.Hidden;
            // Navigation stays disabled while apps are being uninstalled.
            IsActionAllowed = !status;
        }

        internal void UninstallAppsAction()
        {
            // SetupView is needed later for the page change.
            if (_isDesignMode || WixInstallBA.WixInstallBA.SetupView == null)
                return;

            SetUninstallingAppsStatus(true);

            // Blocks the command's background thread until it returns.
            StudioAppOperations.UninstallStudioApps();

            WixInstallBA.WixInstallBA.SetupModel?.SetStringVariable(AppsUninstallHandledVariable, "1");

            if (_dispatcher != null)
            {
                // Switches to the progress page, then runs the setup view model's apply command,
                // both on the dispatcher thread.
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    WixInstallBA.WixInstallBA.SetupView.ButtonClick_PageChange_ProgressPage(null, null);
                    ApplyCommand.Execute(null);
                }));
            }
        }

        public RelayCommand ApplyCommand
        {
            // Unlike BundleTitle and BundleIcon, this reads SetupViewModel without a null check.
            get { return WixInstallBA.WixInstallBA.SetupViewModel.ApplyCommand; }
        }

        /// <summary>
        /// Any exception from the registry check is logged to the engine at Error level and treated
        /// as false.
        /// </summary>
        private static bool HasMachineWideBundleRegistration()
        {
            try
            {
                return StudioInstallRegistry.HasMachineWideInstallation();
            }
            catch (System.Exception ex)
            {
                WixInstallBA.WixInstallBA.SetupModel?.Engine?.Log(LogLevel.Error, ex.Message);
                return false;
            }
        }
    }
}

/*
 * Shows the license page of the installer and starts the install once the license is accepted.
 * When the DataContext changes, the page binds its PlannedAction property to the context, which in
 * turn sets the action button's caption, and then loads Eula.rtf into the rich text box and sets
 * up the shield icon. Accepting the license enables the action button. Clicking it turns on the
 * MachineWideInstallerFeature or LocalUserInstallerFeature features according to the
 * MACHINEWIDEINSTALLATION engine variable, copies the variables listed in SetMachineWideVariables,
 * and then moves to the progress page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using WixInstallBA;
using WixInstallBAControls;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    using WixInstallBA = global::WixInstallBA.WixInstallBA;

    /// <summary>
    /// Interaction logic for EulaUserControl.xaml
    /// </summary>
    public partial class EulaUserControl : UserControlBase
    {
        #region Dependency Properties
        /// <summary>
        /// Starts at LaunchAction.Unknown, and OnPlannedActionChanged runs each time the bound
        /// value changes, including the first time the binding gives it a real value.
        /// </summary>
        public static readonly DependencyProperty PlannedActionProperty = DependencyProperty.Register("PlannedAction",
                                                                                                      typeof(LaunchAction),
                                                                                                      typeof(EulaUserControl),
                                                                                                      new PropertyMetadata(LaunchAction.Unknown,
                                                                                                                           OnPlannedActionChanged));
        #endregion // Dependency Properties

        public EulaUserControl()
        {
        }

        #region WPF Callbacks
        private void Page_DataContextChanged(object sender,
                                             DependencyPropertyChangedEventArgs e)
        {
            // Binds to the new DataContext's PlannedAction so that changes to it reach
            // OnPlannedActionChanged. Because this runs on every DataContext change, the binding
            // is replaced and the EULA is loaded again each time.
            SetBinding(PlannedActionProperty,
                       new Binding { Path = new PropertyPath("PlannedAction"), Source = DataContext });

            LoadEulaDocument();
            UpdateShieldIcon();
        }

        private static void OnPlannedActionChanged(DependencyObject d,
                                                   DependencyPropertyChangedEventArgs e)
        {
            EulaUserControl euc = d as EulaUserControl;
            if (euc == null)
            {
                return;
            }

            // The caption comes from the shared SetupModel.PlannedAction. Install gets the
            // localized title and tooltip, and any other action shows its enum name, for example
            // "Uninstall".
            if (WixInstallBA.SetupModel.PlannedAction == LaunchAction.Install)
            {
                euc.ActionButtonText.Text = Properties.Resources.InstallButton_Title;
                euc.ActionButtonText.ToolTip = Properties.Resources.InstallButton_ToolTip;
            }
            else
            {
                euc.ActionButtonText.Text = WixInstallBA.SetupModel.PlannedAction.ToString();
                euc.ActionButtonText.ToolTip = WixInstallBA.SetupModel.PlannedAction.ToString();
            }

            // Copies the tooltip to the button itself, so hovering anywhere on the button shows
            // it, not only over the text.
            euc.ActionButton.ToolTip = euc.ActionButtonText.ToolTip;
        }

        private const string EulaFileName = "Eula.rtf";

        private void LoadEulaDocument()
        {
            string eulaPath = GetEulaFilePath();
            if (string.IsNullOrEmpty(eulaPath))
            {
                WixInstallBA.SetupModel.Engine.Log(LogLevel.Debug, "EULA document not found; embedded view left empty.");
                return;
            }

            try
            {
                // The range covers the whole document, so Load replaces all existing content with
                // the RTF from the file.
                var docRange = new TextRange(EulaRichTextBox.Document.ContentStart, EulaRichTextBox.Document.ContentEnd);
                using (var fileStream = File.OpenRead(eulaPath))
                {
                    docRange.Load(fileStream, DataFormats.Rtf);
                }

                // Replaces the fonts named in the RTF with the system message font across the
                // whole range. Other formatting is kept.
                docRange.ApplyPropertyValue(TextElement.FontFamilyProperty, System.Windows.SystemFonts.MessageFontFamily);
            }
            catch (Exception ex)
            {
                // A read or parse failure is only logged at Debug level, so the page stays usable
                // without the license text.
                WixInstallBA.SetupModel.Engine.Log(LogLevel.Debug, "Unable to render EULA document: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first directory from GetCandidateBaseDirectories that contains Eula.rtf, or
        /// null when none does or when probing throws. Each miss is logged, so the log shows every
        /// path that was tried.
        /// </summary>
        private string GetEulaFilePath()
        {
            try
            {
                foreach (string candidate in GetCandidateBaseDirectories())
                {
                    // Skips the assembly directory when its lookup failed and gave null.
                    if (string.IsNullOrEmpty(candidate))
                    {
                        continue;
                    }

                    string path = Path.Combine(candidate, EulaFileName);
                    if (File.Exists(path))
                    {
                        WixInstallBA.SetupModel.Engine.Log(LogLevel.Debug, "EULA document resolved at: " + path);
                        return path;
                    }

                    WixInstallBA.SetupModel.Engine.Log(LogLevel.Debug, "EULA document not present at: " + path);
                }
            }
            catch (Exception ex)
            {
                WixInstallBA.SetupModel.Engine.Log(LogLevel.Debug, "Unable to resolve EULA document path: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Lazy iterator that yields in this priority order: the executing assembly's folder, the
        /// AppDomain base directory, then the process's current directory. A failure to read the
        /// assembly location gives null instead of an exception.
        /// </summary>
        private static IEnumerable<string> GetCandidateBaseDirectories()
        {
            string assemblyDirectory = null;
            try
            {
                assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
            catch
            {
                assemblyDirectory = null;
            }

            yield return assemblyDirectory;
            yield return AppDomain.CurrentDomain.BaseDirectory;
            yield return Environment.CurrentDirectory;
        }

        private void UpdateShieldIcon()
        {
            // Starts collapsed so the icon stays hidden unless machine-wide installation is
            // selected, even when the system shield image is available.
            ShieldIcon.Visibility = Visibility.Collapsed;
            var icon = Util.GetSystemImage(System.Drawing.SystemIcons.Shield);
            if (null != icon)
            {
                ShieldIcon.Source = icon;
            }
            //hide shield icon for non-admin
            if (WixInstallBA.SetupModel.SafeStringVariable("MACHINEWIDEINSTALLATION") == "1")
            {
                ShieldIcon.Visibility = Visibility.Visible;
            }

        }

        private string GetMachineWideInstallation()
        {
            return WixInstallBA.SetupModel.SafeStringVariable("MACHINEWIDEINSTALLATION");
        }

        private List<FeatureViewModel> GetFeaturesFromVariable(string variable)
        {
            var featureVMs = new List<FeatureViewModel>();
            try
            {
                // Ids must match the map keys exactly, because nothing is trimmed. For example,
                // "A, B" looks up "A" and " B".
                string[] ids = WixInstallBA.SetupModel.Engine.GetVariableString(variable)?.Split(',');
                if(ids == null || ids.Length == 0){ return featureVMs; }

                foreach (var id in ids)
                {
                    if (!WixInstallBA.SetupViewModel.FeatureIdToFeatureViewModelMap.ContainsKey(id))
                    {
                        WixInstallBA.SetupModel.Engine.Log(LogLevel.Debug, $"Feature listed in {variable} doesn't exist: {id}");
                        // An unknown id is logged and skipped, so the other ids are still
                        // returned.
                        continue;
                    }
                    featureVMs.Add(WixInstallBA.SetupViewModel.FeatureIdToFeatureViewModelMap[id]);
                }
            }
            catch
            {
                // If reading the variable or the lookup throws, the features already collected are
                // still returned.
                WixInstallBA.SetupModel.Engine.Log(LogLevel.Debug, $"Unable to retrieve features: {variable}. Make sure all listed features exist.");
            }

            return featureVMs;
        }

        /// <summary>
        /// The two feature lists are set to opposite states. With MACHINEWIDEINSTALLATION "1",
        /// machine-wide features are checked and per-user features are unchecked. Any other value,
        /// including empty or null, reverses this.
        /// </summary>
        private void UpdateFeatureSelection()
        {
            string machineWide = GetMachineWideInstallation();

            foreach (var featureVM in GetFeaturesFromVariable("MachineWideInstallerFeature"))
            {
                featureVM.IsChecked = machineWide == "1";
                WixInstallBA.SetupModel.Engine.Log(LogLevel.Verbose, (featureVM.IsChecked ? "Enabled" : "Disabled") + $" feature: {featureVM.Id}");
            }

            foreach (var featureVM in GetFeaturesFromVariable("LocalUserInstallerFeature"))
            {
                featureVM.IsChecked = machineWide != "1";
                WixInstallBA.SetupModel.Engine.Log(LogLevel.Verbose, (featureVM.IsChecked ? "Enabled" : "Disabled") + $" feature: {featureVM.Id}");
            }
        }

        private void UpdateVariables()
        {
            //Only run when the installer is machine-wide
            if (GetMachineWideInstallation() != "1") { return; }

            //Verify machine-wide variable update
            try
            {
                // Expected format is "target,source;target2,source2". Each target variable is set
                // to the current string value of its source variable, and elements after the
                // second are ignored.
                string machineWideVariables = WixInstallBA.SetupModel.Engine.GetVariableString("SetMachineWideVariables");
                if (string.IsNullOrEmpty(machineWideVariables)) { return; }

                string[] lines = machineWideVariables.Split(';');
                foreach (string line in lines)
                {
                    string[] keyValue = line.Split(',');

                    // An entry with no comma, including the empty segment a trailing semicolon
                    // produces, stops the loop. Entries before it stay applied.
                    if (keyValue.Length < 2)
                    {
                        throw new Exception("Invalid SetMachineWideVariables value: " + line + ". Expected a key,value pair.");
                    }

                    var variable = WixInstallBA.SetupModel.Engine.GetVariableString(keyValue[1]);
                    if (variable == null)
                    {
                        // A null source value also stops processing, and the exception is logged
                        // at Error level below.
                        throw new Exception("Variable " + keyValue[1] + " does not exist");
                    }

                    WixInstallBA.SetupModel.SetStringVariable(keyValue[0], variable);
                    WixInstallBA.SetupModel.Engine.Log(LogLevel.Verbose, "Updated " + keyValue[0] + " to: " + variable);
                }
            }
            catch (Exception ex)
            {
                WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, ex.Message);
            }
        }
        #endregion // WPF Callbacks
        #region Button Handlers
        private void EulaAcceptedCheckBox_Click(object sender,
                                RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox)
            {
                // An indeterminate (null) check state counts as not accepted and keeps the button
                // disabled.
                ActionButton.IsEnabled = checkBox.IsChecked.GetValueOrDefault();
            }
        }

        private void LicensingAgreement_HyperLink_KeyDown(object sender, KeyEventArgs e)
        {
            // Lets keyboard users open the license document with Space or Enter, as a click would.
            if (e.Key == Key.Space || e.Key == Key.Return)
            {
                KeyDown_Launch_LicenseAgreementDocument(sender, e);
            }
        }

        private void LicensingAgreement_HyperLink_Click(object sender,
                                    MouseButtonEventArgs e)
        {
            Click_Launch_LicenseAgreementDocument(sender, e);
        }

        /// <summary>
        /// Click event for the 'Install' button.
        /// </summary>
        private void ButtonClick_Install(object sender,
                                         RoutedEventArgs e)
        {
            // Disabled first so the button can't be clicked a second time while the install is
            // handed off.
            ActionButton.IsEnabled = false;
            // Features and copied variables must be set before the page change, so the steps that
            // follow see the final selection.
            UpdateFeatureSelection();
            UpdateVariables();
            ButtonClick_PageChange_ProgressPage(sender, e);
        }
        #endregion
    }
}

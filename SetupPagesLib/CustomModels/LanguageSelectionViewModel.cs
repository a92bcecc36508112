/*
 * Lets the user pick a bundle UI language from the comma-separated BeMultiLanguages variable and
 * then relaunch the bundle executable with that culture. The list is built lazily. The selection
 * lives in the BeSelectedLanguage bundle variable rather than in a field, so SelectedLanguage is
 * looked up each time by matching names against the list. Setting a new language checks whether
 * the source executable can be found and only then shows the relaunch control. The relaunch
 * command rebuilds the command line, releases the session mutex, starts the new process and shuts
 * down the dispatcher, in that order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using WixInstallBA;
using WixToolset.BootstrapperApplicationApi;
using System.Management;
using System.IO;

namespace SetupPagesLib
{
    public class LanguageSelectionViewModel : WixInstallBA.SetupNotifyPropertyChanged
    {
        private List<Language> _languages;
        /// <summary>
        /// Name of the bundle variable that holds the selected language code.
        /// </summary>
        private const string BeSelectedLanguage = "BeSelectedLanguage";

        private RelayCommand _relaunchCommand;
        /// <summary>
        /// Collapsed until CheckRelaunchCapability finds the source executable.
        /// </summary>
        private Visibility _isRelaunchAllowed = Visibility.Collapsed;
        /// <summary>
        /// Set by CheckRelaunchCapability and used as the program to start on relaunch; it stays
        /// empty until a language is set.
        /// </summary>
        private string _exeFilePath = string.Empty;

        public LanguageSelectionViewModel()
        {
            //all bundles have at least en-US language out of the box
            if (Languages.Count > 0)
            {
                // only do it if there is no selected language
                if (SelectedLanguage == null)
                {
                    //try to pickup system culture first
                    string currentUILanguage = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("BeBundleCulture");
                    
                    // Matching is case-insensitive; for example, BeBundleCulture "FR" selects an
                    // entry named "fr".
                    if (!string.IsNullOrEmpty(currentUILanguage))
                    {
                        Language systemCulture = Languages.FirstOrDefault(l => l.BentleyName.ToLower() == currentUILanguage.ToLower());
                        if (systemCulture != null)
                        {
                            SelectedLanguage = systemCulture;
                        }
                    }
                }

                //if still nothing, pickup en-US language
                if (SelectedLanguage == null)
                {
                    // Fallback: the entry whose name is "en", compared case-insensitively.
                    Language enUS = Languages.FirstOrDefault(l => l.BentleyName.ToLower() == "en");
                    if (enUS != null)
                    {
                        SelectedLanguage = enUS;
                    }
                }

                //if en-US is not there, pickup the first available
                if (SelectedLanguage == null)
                {
                    // Last resort: the first entry, which after sorting has the alphabetically
                    // first display name. Each of these assignments goes through the setter, so a
                    // startup default can already run CheckRelaunchCapability and show the
                    // relaunch control.
                    SelectedLanguage = Languages[0];
                }
            }
        }

        public Visibility IsMultiLingual
        {
            get
            {
                // Any non-empty list shows the selector, even a single language.
                if (!string.IsNullOrEmpty(WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("BeMultiLanguages")))
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// We have lazy asking for the BentleyLanguage and I listen only to this variable BeMultiLanguages ( in all wixBundle which use the custom model, we should set it in the theme.xml :D )
        /// </summary>
        public List<Language> Languages
        {
            get
            {
                // The lock makes concurrent first reads build the list only once.
                lock (this)
                {
                    if (_languages == null)
                    {
                        _languages = new List<Language>();

                        // For example, "en,fr,de" yields three entries. An empty variable yields
                        // one empty name, which CultureInfo accepts as the invariant culture.
                        var lgs = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("BeMultiLanguages").Split(',');
                        foreach (var lg in lgs)
                        {
                            try
                            {
                                // Names that CultureInfo cannot resolve throw; they are logged and
                                // skipped, so one bad entry does not empty the list.
                                _languages.Add(new Language(lg));
                            }
                            catch (Exception e)
                            {
                                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(
                                    WixToolset.BootstrapperApplicationApi.LogLevel.Error,
                                    string.Format("Failed to add language {0} to the list. Error {1}", lg, e));
                            }
                        }

                        // Sorted by display name, so list order can differ from the order in the
                        // variable.
                        _languages.Sort((l1, l2) => string.Compare(l1.Name, l2.Name));
                    }
                    return _languages;
                }
            }
        }

        public Language SelectedLanguage
        {
            get
            {
                // Recomputed on each read; it returns null when the stored code matches no entry.
                return Languages.FirstOrDefault(l => l.BentleyName.ToLower() == WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable(BeSelectedLanguage).ToLower());
            }
            set
            {
                // This comparison is case-sensitive, unlike the getter. The relaunch check runs
                // only when the stored text actually changes.
                if(WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable(BeSelectedLanguage)!=value.BentleyName)
                {
                    WixInstallBA.WixInstallBA.SetupModel.SetStringVariable(BeSelectedLanguage, value.BentleyName);

                    // Decide if we're allowed to relaunch the app. There is this bug that prevent us from running the MSP if we launch the exe before, also the relaunch could crash if the previous installer is still open        
                    CheckRelaunchCapability();
                    
                }
            }
        }

        public Visibility IsRelaunchAllowed
        {
            get => _isRelaunchAllowed;
            private set
            {
                _isRelaunchAllowed = value;
                OnPropertyChanged(nameof(IsRelaunchAllowed));
            }

        }

        private void CheckRelaunchCapability()
        {
            // The path is kept in the field for the relaunch command to start.
            _exeFilePath = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("WixBundleSourceProcessPath");

            if (string.IsNullOrEmpty(_exeFilePath))
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(WixToolset.BootstrapperApplicationApi.LogLevel.Standard,
                    "There is no value for WixBundleSourceProcessPath");
                return;
            }

            WixInstallBA.WixInstallBA.SetupModel.Engine.Log(WixToolset.BootstrapperApplicationApi.LogLevel.Standard,
                "Value for WixBundleSourceProcessPath is " + _exeFilePath);

            // A missing file leaves IsRelaunchAllowed unchanged; nothing here sets it back to
            // Collapsed.
            if (!File.Exists(_exeFilePath))
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(WixToolset.BootstrapperApplicationApi.LogLevel.Standard,
                    "WixBundleSourceProcessPath file do not exist here "+_exeFilePath);
                return;
            }

            IsRelaunchAllowed = Visibility.Visible;
        }

        public RelayCommand RelaunchCommand
        {
            get
            {
                if (_relaunchCommand == null)
                {
                    _relaunchCommand = new RelayCommand(
                        param =>
                        {
                            // Starts from the current arguments without any language switch, then
                            // appends the chosen code, for example "... BeBundleCulture=fr".
                            var currentCommandLine = WixInstallBA.CLI.CommandLine.GetCommandWithoutLanguage();

                            currentCommandLine = $"{currentCommandLine} BeBundleCulture={SelectedLanguage.BentleyName}";

                            var action = WixInstallBA.CLI.CommandLine.GetLaunchAction();
                            switch (action)
                            {
                                // Those 2 launch actions are not supported here
                                case LaunchAction.Unknown:
                                // Unknown and Modify add no action switch; any other action is
                                // added back as a dash followed by its text.
                                case LaunchAction.Modify:
                                    break;
                                default:
                                    currentCommandLine = $"{currentCommandLine} -{WixInstallBA.LayoutUtil.StrValueInterpreter.ActionToStr(action)}";
                                    break;
                            }


                            var log = WixInstallBA.WixInstallBA.SetupModel.Engine.GetVariableString("WixBundleLog");
                            if (!string.IsNullOrEmpty(log))
                            {
                                // The quotes keep a log path that contains spaces as one argument.
                                currentCommandLine = $"{currentCommandLine} -l \"{log}\"";
                            }

                            // Prepare the Process to run
                            var process = new Process();

                            // Enter in the command line arguments, everything you would enter after the executable name itself
                            process.StartInfo.FileName = _exeFilePath;
                            process.StartInfo.Arguments = currentCommandLine;
                            process.StartInfo.UseShellExecute = true;

                            // After logging, the session mutex is released before the new process
                            // starts so that process can take it, and this instance's dispatcher
                            // is shut down last.
                            WixInstallBA.WixInstallBA.SetupModel.Engine.Log(WixToolset.BootstrapperApplicationApi.LogLevel.Standard,
                                "Relaunch with " + _exeFilePath + " " + currentCommandLine);




                            // -- this line is used to fix the lock
                            // -- Authorize to master the setup.exe
                            SessionMutex.GetSessionMutex().ReleaseMutex();

                            // Run the external process
                            process.Start();

                            // Goodbye!
                            WixInstallBA.WixInstallBA.WixInstallBADispatcher.InvokeShutdown();
                        }
                    );
                }
                return _relaunchCommand;
            }
        }

    }

    /// <summary>
    /// Pairs a raw language code with its CultureInfo; the constructor throws for names CultureInfo
    /// does not know, and the list builder catches that.
    /// </summary>
    public class Language
    {
        public string BentleyName { get; private set; }
        public System.Globalization.CultureInfo CultureInfo { get; private set; }

        public Language(string languageName)
        {
            BentleyName = languageName;
            CultureInfo = new System.Globalization.CultureInfo(languageName);
        }

        public string Name
        {
            get
            {
                // Display name in the process's current UI culture, used both for sorting and for
                // showing.
                return CultureInfo.DisplayName;
            }
        }
    }
}

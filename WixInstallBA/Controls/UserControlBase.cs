// ---------------------------------------------------------------
// Class : - UserControlBase
// ---------------------------------------------------------------
// Summary :
//    Base of every setup page: loads the page's XAML, hands the
//    button handlers on to the SetupView, opens the licence
//    document and fills text blocks holding hyperlinks
// ---------------------------------------------------------------
// Inheritance Relationship
// ---------------------------------------------------------------
//  UserControl -> UserControlBase
// ---------------------------------------------------------------
namespace WixInstallBAControls
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Markup;
    using WixInstallBA;
    using WixToolset.BootstrapperApplicationApi;

    public class UserControlBase : UserControl
    {
        #region Members

        /// <summary>
        /// Looked up in the application's base folder; there is no other place it is searched for.
        /// </summary>
        private const string LicenseAgreementDocument = "Eula.rtf";

        /// <summary>
        /// Lazy match, so two links on one line stay apart; case is ignored. '.' does not match a
        /// line break, so a link split over lines stays plain text.
        /// </summary>
        private static readonly Regex s_hyperlinkRegex = new Regex("<hyperlink>(.*?)<\\/hyperlink>", RegexOptions.IgnoreCase);

        #endregion

        #region Constructors

        // ---------------------------------------------------------------
        //  Constructor :
        // ---------------------------------------------------------------
        // Summary     :
        //  loads the page's XAML (the generated InitializeComponent); a
        //  page's own later call to it does nothing
        // ---------------------------------------------------------------
        public UserControlBase()
        {
            // Runs before the body of the page's own constructor, so the named elements of the
            // XAML are already set there.
            if (this is IComponentConnector componentConnector)
            {
                componentConnector.InitializeComponent();
            }
        }
        #endregion

        #region Methods (protected)

        /// <summary>
        /// These handlers pass navigation on to SetupView; with no SetupView a click does nothing.
        /// </summary>
        protected void ButtonClick_PageChange_Next(object sender, RoutedEventArgs e)
        {
            WixInstallBA.SetupView?.ButtonClick_PageChange_Next(sender, e);
        }

        protected void ButtonClick_PageChange_Back(object sender, RoutedEventArgs e)
        {
            WixInstallBA.SetupView?.ButtonClick_PageChange_Back(sender, e);
        }

        protected void ButtonClick_PageChange_CancelPage(object sender, RoutedEventArgs e)
        {
            WixInstallBA.SetupView?.ButtonClick_PageChange_CancelPage(sender, e);
        }

        protected void ButtonClick_PageChange_ProgressPage(object sender, RoutedEventArgs e)
        {
            WixInstallBA.SetupView?.ButtonClick_PageChange_ProgressPage(sender, e);
        }

        protected void ButtonClick_PageChange_ModalBack(object sender, RoutedEventArgs e, bool setDefaults)
        {
            WixInstallBA.SetupView?.ButtonClick_PageChange_ModalBack(sender, e, setDefaults);
        }

        // ---------------------------------------------------------------
        //  Method : - ButtonClick_CancelApplication(…)
        // ---------------------------------------------------------------
        // Summary :
        //  the user cancels the setup: a running apply stops and the
        //  run ends after ApplyComplete; before apply it ends at once
        // ---------------------------------------------------------------
        protected void ButtonClick_CancelApplication(object sender, RoutedEventArgs e)
        {
            if (WixInstallBA.SetupModel != null)
            {
                // Set in both branches; only when no apply runs are Result set and the window
                // closed at once.
                WixInstallBA.SetupModel.IsInstallationCancelled = true;
                // A warning page waiting for an answer is answered with Cancel.
                WixInstallBA.SetupViewModel.WarningViewModel?.SetResult(WixToolset.BootstrapperApplicationApi.Result.Cancel);
                if (WixInstallBA.SetupViewModel.IsApplying)
                {
                    // to the progress page, not back to a warning the cancel answered; the apply has started, so the page only shows
                    WixInstallBA.SetupView?.ButtonClick_PageChange_ProgressPage(sender, e);
                    return;
                }
                WixInstallBA.SetupModel.Result = WixInstallBA.ErrorInstallUserExit;
            }
            // With no SetupModel the window closes without any result being set.
            WixInstallBA.SetupView?.Close();
        }

        protected virtual void ButtonClick_CloseApplication(object sender, RoutedEventArgs e)
        {
            WixInstallBA.SetupView?.Close();
        }

        // ---------------------------------------------------------------
        //  Method : - ButtonClick_BrowseFolder(…)
        // ---------------------------------------------------------------
        // Summary :
        //  lets the user pick a folder for the sender PathSelection
        // ---------------------------------------------------------------
        protected void ButtonClick_BrowseFolder(object sender, RoutedEventArgs e)
        {
            if (!(sender is PathSelection pathSelection))
            {
                return;
            }

            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { ShowNewFolderButton = true })
            {
                // A text that is not an existing folder leaves the dialog at its own start folder.
                if (Directory.Exists(pathSelection.Text))
                {
                    dialog.SelectedPath = pathSelection.Text;
                }
                // A cancelled dialog leaves Text as it was.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    pathSelection.Text = dialog.SelectedPath;
                }
            }
        }

        protected void Click_Launch_LicenseAgreementDocument(object sender, RoutedEventArgs e)
        {
            LaunchLicenseAgreementDocument();
        }

        protected void KeyDown_Launch_LicenseAgreementDocument(object sender, KeyEventArgs e)
        {
            // A null event counts as a key press, so the method can also be called without a key
            // event.
            if (e == null || e.Key == Key.Return || e.Key == Key.Space)
            {
                LaunchLicenseAgreementDocument();
                if (e != null)
                {
                    // the text block around the link hooks the same handler
                    e.Handled = true;
                }
            }
        }

        // ---------------------------------------------------------------
        //  Method : - SetTextBlockWithParsedHyperlinks(…)
        // ---------------------------------------------------------------
        // Summary :
        //  fills the text block with the text; each
        //  <hyperlink>target</hyperlink> becomes a link opening target
        // ---------------------------------------------------------------
        protected void SetTextBlockWithParsedHyperlinks(TextBlock textBlock, string text)
        {
            textBlock.Inlines.Clear();
            this.AddParsedHyperlinks(textBlock, text);
        }

        // ---------------------------------------------------------------
        //  Method : - SetTextBlockWithRichContent(…)
        // ---------------------------------------------------------------
        // Summary :
        //  as SetTextBlockWithParsedHyperlinks, with each line break of
        //  the content kept
        // ---------------------------------------------------------------
        protected void SetTextBlockWithRichContent(TextBlock textBlock, string content)
        {
            textBlock.Inlines.Clear();
            // "\r\n" is reduced to "\n" first, so no '\r' is left in a run. Example: "a\r\nb"
            // gives a, a line break, b.
            string[] lines = (content ?? string.Empty).Replace("\r\n", "\n").Split('\n');
            for (int index = 0; index < lines.Length; index++)
            {
                if (index > 0)
                {
                    // A break goes before every line but the first, so a trailing newline ends in
                    // a break and an empty line.
                    textBlock.Inlines.Add(new LineBreak());
                }
                this.AddParsedHyperlinks(textBlock, lines[index]);
            }
        }

        #endregion

        #region Methods (private)

        private static void Log(LogLevel level, string message)
        {
            // With no SetupModel or Engine the message is dropped.
            WixInstallBA.SetupModel?.Engine?.Log(level, message);
        }

        private static void LaunchLicenseAgreementDocument()
        {
            try
            {
                // beside the application, where the Eula pages read it
                string document = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LicenseAgreementDocument);
                // A missing document is only logged; the user sees nothing happen.
                if (!File.Exists(document))
                {
                    Log(LogLevel.Error, "License agreement document not found: " + document);
                    return;
                }
                Process.Start(document);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "Cannot open the license agreement document: " + ex.Message);
            }
        }

        /// <summary>
        /// Failures are logged, never thrown, so a bad link cannot end the setup.
        /// </summary>
        private static void LaunchHyperlink(string target)
        {
            try
            {
                Process.Start(target);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "Cannot open " + target + ": " + ex.Message);
            }
        }

        private void AddParsedHyperlinks(TextBlock textBlock, string text)
        {
            // Null text adds no inlines.
            text = text ?? string.Empty;
            int position = 0;
            foreach (Match match in s_hyperlinkRegex.Matches(text))
            {
                // Text before a link becomes a plain run. Example: "a <hyperlink>b</hyperlink> c"
                // gives Run "a ", link "b", Run " c".
                if (match.Index > position)
                {
                    textBlock.Inlines.Add(new Run(text.Substring(position, match.Index - position)));
                }

                string target = match.Groups[1].Value.Trim();
                // The link shows the text untrimmed; only the target opened is trimmed.
                var hyperlink = new Hyperlink(new Run(match.Groups[1].Value));
                // NavigateUri is set only for an absolute URI; the Click handler opens target
                // either way, file paths included.
                if (Uri.TryCreate(target, UriKind.Absolute, out Uri uri))
                {
                    hyperlink.NavigateUri = uri;
                }
                // Without that resource the link keeps the default hyperlink look.
                if (this.TryFindResource("InstructionalTextHyperlinkStyle") is Style style)
                {
                    hyperlink.Style = style;
                }
                // target is declared inside the loop, so each link opens its own target.
                hyperlink.Click += (sender, e) => LaunchHyperlink(target);
                textBlock.Inlines.Add(hyperlink);
                // Moves past the closing tag, so the next run starts after it.
                position = match.Index + match.Length;
            }
            if (position < text.Length)
            {
                textBlock.Inlines.Add(new Run(text.Substring(position)));
            }
        }

        #endregion
    }
}

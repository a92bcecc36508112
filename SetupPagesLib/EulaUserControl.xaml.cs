/*
 * Prepares the license page each time its visibility changes. It shows either Back or Cancel
 * depending on whether the UI sequence has a back page, labels the action button for the planned
 * launch action, and rebuilds an optional notice. The notice is shown only when the engine
 * variable DisplayAINotice holds a true-like value. Its text comes from the localizable
 * AINoticeContent string or, when that is blank, from a resource default.
 */
namespace SetupPagesLib
{
    using System;
    using System.Windows;
    using WixInstallBA;
    using WixInstallBAControls;
    using WixToolset.BootstrapperApplicationApi;

    // ---------------------------------------------------------------
    // Class : - EulaUserControl
    // ---------------------------------------------------------------
    // Summary :
    //    EulaUserControl Class
    // ---------------------------------------------------------------
    // Inheritance Relationship
    // ---------------------------------------------------------------
    //  UserControlBase -> EulaUserControl
    // ---------------------------------------------------------------
    public partial class EulaUserControl : UserControlBase
    {
        /// <summary>
        /// Engine variable names read by ShouldDisplayAINotice and UpdateAINotice.
        /// </summary>
        private const string DisplayAINoticeVariableName = "DisplayAINotice";
        private const string AINoticeContentVariableName = "AINoticeContent";

        #region Constructors

        // ---------------------------------------------------------------
        //  Constructor :
        // ---------------------------------------------------------------
        // Parameters  :
        //  None
        // Returns     :
        //  Object of class EulaUserControl
        // ---------------------------------------------------------------
        public EulaUserControl()
        {
            this.InitializeComponent();
        }
        #endregion

        #region Methods (private)

        // ---------------------------------------------------------------
        //  Method : - EulaPage_IsVisibleChanged(…)
        // ---------------------------------------------------------------
        // Summary :
        //  hide/show buttons if current page is visible or not
        // ---------------------------------------------------------------
        // Parameters :
        //   sender      : sender object definition
        //   e           : changedevent definition
        // Returns :
        //  No return value
        // ---------------------------------------------------------------
        private void EulaPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs on both show and hide; afterwards exactly one of Cancel and Back is visible.
            if (!WixInstallBA.SetupView.IsUISequenceContainsBackPage)
            {
                this.CancelButton.Visibility = Visibility.Visible;
                this.BackButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.CancelButton.Visibility = Visibility.Collapsed;
                this.BackButton.Visibility = Visibility.Visible;
            }

            // Layout and Modify get their own label and tooltip; every other action, Install
            // included, gets the install label.
            switch (WixInstallBA.SetupViewModel.PlannedAction)
            {
                case LaunchAction.Layout:
                    this.ActionButton.Content = SetupPagesLib.Properties.Resources.General_LayoutButton_Title;
                    this.ActionButton.ToolTip = SetupPagesLib.Properties.Resources.General_LayoutButton_ToolTip;
                    break;
                case LaunchAction.Modify:
                    this.ActionButton.Content = SetupPagesLib.Properties.Resources.General_ModifyButton_Title;
                    this.ActionButton.ToolTip = SetupPagesLib.Properties.Resources.General_ModifyButton_ToolTip;
                    break;
                default:
                    this.ActionButton.Content = SetupPagesLib.Properties.Resources.General_InstallButton_Title;
                    this.ActionButton.ToolTip = SetupPagesLib.Properties.Resources.General_InstallButton_ToolTip;
                    break;
            }

            // Rebuilt on every visibility change, so a changed variable value is picked up the
            // next time the page is shown.
            this.UpdateAINotice();
        }

        private void UpdateAINotice()
        {
            bool shouldDisplay = ShouldDisplayAINotice();
            this.AINoticeBorder.Visibility = shouldDisplay ? Visibility.Visible : Visibility.Collapsed;

            // The inlines are cleared before the visibility check, so a hidden notice keeps no
            // text from an earlier showing.
            this.AINoticeText.Inlines.Clear();

            if (!shouldDisplay)
            {
                return;
            }

            string content = WixInstallBA.SetupModel.GetLocalizableString(AINoticeContentVariableName);
            // Null, empty or whitespace-only content falls back to the resource text.
            if (string.IsNullOrWhiteSpace(content))
            {
                content = SetupPagesLib.Properties.Resources.Eula_AI_Notice_Text;
            }
            this.SetTextBlockWithRichContent(this.AINoticeText, content);
        }

        private static bool ShouldDisplayAINotice()
        {
            string rawValue = WixInstallBA.SetupModel.SafeStringVariable(DisplayAINoticeVariableName);
            // This is a case-insensitive exact match: "TRUE", "Yes" or "1" show the notice, while
            // "0", "no", an empty value or " true" with a leading space do not.
            return rawValue.Equals("true", StringComparison.InvariantCultureIgnoreCase)
                || rawValue.Equals("yes", StringComparison.InvariantCultureIgnoreCase)
                || rawValue.Equals("1", StringComparison.InvariantCultureIgnoreCase);
        }

        #endregion
    }
}

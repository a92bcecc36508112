/*
 * Shows an optional download link on the advanced-installation page only when bundle variables
 * configure one, and opens that link when it is clicked. A change of data context calls
 * UpdateDownloadLinkFeature, which reads the link through GetStringFromVariable and, when it is
 * set, fills the label and tooltips from further variables. The click handler reads the link again
 * on each click instead of keeping it from the earlier check.
 */
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using WixBA = WixInstallBA.WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    public partial class AdvancedInstallationUserControl : WixInstallBAControls.UserControlBase
    {
        private void Page_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Entering/leaving the page re-evaluates whether the download link shows.
            UpdateDownloadLinkFeature();
        }

        private string GetStringFromVariable(string variable)
        {
            try
            {
                string value = WixBA.SetupModel.Engine.GetVariableString(variable);
                // An empty value comes back as null, the same as a failed read, so callers need
                // only one check.
                return string.IsNullOrEmpty(value) ? null : value;
            }
            catch
            {
                // A failed read is logged at Debug level only and gives null, so a missing
                // variable just hides the link.
                WixBA.SetupModel.Engine.Log(LogLevel.Debug, "Unable to retrieve value from variable: " + variable + ".");
            }
            return null;
        }

        private void UpdateDownloadLinkFeature()
        {
            try
            {
                string url = GetStringFromVariable("OtherApplicationDownloadLink");
                if (!string.IsNullOrEmpty(url))
                {
                    OtherApplicationDownload.Visibility = Visibility.Visible;
                    // Any of these variables may be unset; the control then gets null text or no
                    // tooltip.
                    OtherApplication.Text = GetStringFromVariable("OtherApplication_Text");
                    OtherApplication.ToolTip = GetStringFromVariable("OtherApplication_Tooltip");
                    OtherApplicationDownloadUrl.ToolTip = GetStringFromVariable("OtherApplicationDownloadLink_Tooltip");
                    WixBA.SetupModel.Engine.Log(LogLevel.Debug, "Optional download link feature enabled: " + url);
                }
                else
                {
                    OtherApplicationDownload.Visibility = Visibility.Collapsed;
                    WixBA.SetupModel.Engine.Log(LogLevel.Debug, "Optional download link feature disabled, download link is hidden");
                }
            }
            catch (System.Exception)
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Debug, "Optional download link feature not setup, download link is hidden");
            }
        }

        private void OtherApplicationDownloadUrl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string url = GetStringFromVariable("OtherApplicationDownloadLink");
                // The link is checked again here, so an unset variable makes the click do nothing.
                if (!string.IsNullOrEmpty(url))
                    Process.Start(url);
            }
            catch (System.Exception)
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Debug, "Optional download link feature not setup");
            }
        }
    }
}

/*
 * Fills three text blocks of the progress page once, in the constructor. Two of them get resource
 * text through SetTextBlockWithParsedHyperlinks. The documentation block is built by hand so that
 * its link launches the help document instead of navigating. When no help document exists, the
 * documentation block is collapsed instead.
 */
namespace SetupPagesLib
{
    using System;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Navigation;
    using WixInstallBA;
    using WixInstallBAControls;

    // ---------------------------------------------------------------
    // Class : - ProgressUserControl
    // ---------------------------------------------------------------
    // Summary :
    //    ProgressUserControl Class
    // ---------------------------------------------------------------
    // Inheritance Relationship
    // ---------------------------------------------------------------
    //  *
    // ---------------------------------------------------------------
    public partial class ProgressUserControl : UserControlBase
    {
        #region Constructors

        // ---------------------------------------------------------------
        //  Constructor :
        // ---------------------------------------------------------------
        // Parameters  :
        //  None
        // Returns     :
        //  Object of class ProgressUserControl
        // ---------------------------------------------------------------
        public ProgressUserControl()
        {
            this.InitializeComponent();
            this.SetTextBlockWithParsedHyperlinks(this.BentleyCommunities, SetupPagesLib.Properties.Resources.Progress_BentleyCommunities_Text);

            if (BaHelpDocument.IsHelpDocument())
            {
                string bentleyDocumentationText = SetupPagesLib.Properties.Resources.Progress_BentleyDocumentation_Text;
                // Only the first <hyperlink>…</hyperlink> pair is matched, case-insensitively and
                // non-greedily; text without such a pair is shown as one plain run.
                Match linkMatch = hyperlinkRegex.Match(bentleyDocumentationText);
                if (!linkMatch.Success)
                {
                    this.BentleyDocumentation.Inlines.Add(new Run(bentleyDocumentationText));
                }
                else
                {
                    // Example: "See <hyperlink>help</hyperlink> now" gives the prefix "See ", the
                    // link text "help" and the suffix " now".
                    string prefix = bentleyDocumentationText.Substring(0, linkMatch.Index);
                    string linkText = linkMatch.Groups[1].Value;
                    string suffix = bentleyDocumentationText.Substring(linkMatch.Index + linkMatch.Length);

                    this.BentleyDocumentation.Inlines.Add(new Run(prefix));

                    // A placeholder NavigateUri is set so that clicking the link raises
                    // RequestNavigate. The handler below launches the help document and marks the
                    // event handled, so no navigation to "#" takes place.
                    Hyperlink docHyperlink = new Hyperlink(new Run(linkText))
                    {
                        NavigateUri = new Uri("#", UriKind.RelativeOrAbsolute)
                    };

                    // The style is applied only when the resource is found; otherwise the
                    // hyperlink keeps its default look.
                    if (this.TryFindResource("InstructionalTextHyperlinkStyle") is Style instructionalStyle)
                    {
                        docHyperlink.Style = instructionalStyle;
                    }

                    docHyperlink.RequestNavigate += (object s, RequestNavigateEventArgs args) =>
                    {
                        BaHelpDocument.Launch();
                        args.Handled = true;
                    };

                    this.BentleyDocumentation.Inlines.Add(docHyperlink);
                    this.BentleyDocumentation.Inlines.Add(new Run(suffix));
                }
            }
            else
            {
                this.BentleyDocumentation.Visibility = Visibility.Collapsed;
            }

            this.SetTextBlockWithParsedHyperlinks(this.BentleyMedia, SetupPagesLib.Properties.Resources.Progress_BentleyMedia_Text);
        }

        /// <summary>
        /// Static and shared by all instances; it is initialized before the first constructor runs.
        /// </summary>
        static private Regex hyperlinkRegex = new Regex("<hyperlink>(.*?)<\\/hyperlink>", RegexOptions.IgnoreCase);
        #endregion
    }
}

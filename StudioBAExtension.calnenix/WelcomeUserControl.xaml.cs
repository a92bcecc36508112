/*
 * Sets up the welcome page: after XAML initialization completes, it logs to the bootstrapper
 * engine and binds a new WelcomeViewModel as the control's DataContext.
 */
using System.Windows;
using WixInstallBAControls;
using WixToolset.BootstrapperApplicationApi;
using WixInstallBA;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Interaction logic for WelcomeUserControl.xaml
    /// </summary>
    public partial class WelcomeUserControl : UserControlBase
    {
        public override void EndInit()
        {
            base.EndInit();

            WixInstallBA.WixInstallBA.SetupModel?.Engine?.Log(LogLevel.Standard, "WelcomeUserControl initialized");
            DataContext = new WelcomeViewModel();
        }

        private void WelcomePage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}

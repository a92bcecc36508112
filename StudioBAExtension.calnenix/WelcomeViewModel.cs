/*
 * Supplies the welcome page's bound text: the bundle title and icon read through from the shared
 * setup view model, and a footer subtitle built from the current year.
 */
using System;
using System.Windows;
using WixInstallBA;
using WixToolset.BootstrapperApplicationApi;
using StudioBAExtension.calnenix.Properties;

namespace StudioBAExtension.calnenix
{
    class WelcomeViewModel : SetupNotifyPropertyChanged
    {
        public string BundleTitle
        {
            get { return WixInstallBA.WixInstallBA.SetupViewModel?.BundleTitle; }
        }

        public string BundleIcon
        {
            get { return WixInstallBA.WixInstallBA.SetupViewModel?.BundleIcon; }
        }

        public string FooterSubtitle
        {
            // The year is read from local time on every get.
            get { return string.Format(Resources.Welcome_Footer_Subtitle_Format, DateTime.Now.Year); }
        }
    }
}

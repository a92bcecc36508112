// ---------------------------------------------------------------
// Class : - Util
// ---------------------------------------------------------------
// Summary :
//    Helpers of the pages: a system icon as a WPF image
// ---------------------------------------------------------------
namespace WixInstallBA
{
    using System;
    using System.Drawing;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    public static class Util
    {
        // ---------------------------------------------------------------
        //  Method : - GetSystemImage(…)
        // ---------------------------------------------------------------
        // Summary :
        //  the icon as an ImageSource; null when it cannot be made
        // ---------------------------------------------------------------
        public static ImageSource GetSystemImage(Icon icon)
        {
            if (icon == null)
            {
                return null;
            }

            try
            {
                return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

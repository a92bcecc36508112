using System;
using System.Globalization;
using System.Windows.Data;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Converts a feature ID to either "Application" or "Dependency" for display in the UI.
    /// Application = the main product feature (AppFeatureId or iTwinStudio)
    /// Dependency = any other feature
    /// </summary>
    public class FeatureIdToTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string featureId = value as string;
            // Null, non-string or empty values show as a blank cell.
            if (string.IsNullOrEmpty(featureId))
                return string.Empty;

            // Get AppFeatureId from bundle variables
            string appFeatureId = null;
            // A missing model or a failed read leaves appFeatureId null, so only the fixed
            // iTwinStudio IDs count as the application.
            try
            {
                appFeatureId = WixInstallBA.WixInstallBA.SetupModel?.SafeStringVariable("AppFeatureId");
            }
            catch
            {
            }

            // Check if this is the main Studio feature
            if (!string.IsNullOrEmpty(appFeatureId))
            {
                // The machine-wide variant of the feature carries a "MachineWide" suffix.
                if (featureId == appFeatureId || featureId == appFeatureId + "MachineWide")
                    return global::StudioBAExtension.calnenix.Properties.Resources.FeatureType_Application;
            }

            // Also check for standard iTwinStudio application feature
            if (featureId == "iTwinStudio" || featureId == "iTwinStudioLocal" || featureId == "iTwinStudioMachineWide")
                return global::StudioBAExtension.calnenix.Properties.Resources.FeatureType_Application;

            // All other features are dependencies
            return global::StudioBAExtension.calnenix.Properties.Resources.FeatureType_Dependency;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Display-only converter; bindings must be one-way.
            throw new NotSupportedException();
        }
    }
}

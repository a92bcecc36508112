using System;
using Microsoft.Win32;
using WixBA = WixInstallBA.WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// What the registry says about the installed Studio: the install
    /// location Studio registered and the PreventInstall mark (both under
    /// HKCU\[StudioRegistryKey]), and the machine-wide bundle registration
    /// (an HKLM uninstall entry named like this bundle). Where there is no
    /// registry (not Windows) or it cannot be read, the answer is none/false.
    /// </summary>
    internal static class StudioInstallRegistry
    {
        private const string StudioRegistryKeyVariable = "StudioRegistryKey";
        private const string DefaultStudioRegistryKey = @"Software\Bentley\iTwinStudio";
        private const string InstallLocationValue = "InstallLocation";
        private const string PreventInstallValue = "PreventInstall";
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// True when a machine-wide (HKLM) uninstall registration with this
        /// bundle's name and an uninstall command exists.
        /// </summary>
        internal static bool HasMachineWideInstallation()
        {
            if (!IsRegistryAvailable())
                return false;
            try
            {
                // An entry with a matching name but no UninstallString does not count as
                // installed.
                return !string.IsNullOrWhiteSpace(FindMachineWideUninstallCommand());
            }
            catch (Exception ex)
            {
                Log("could not read the machine-wide registration: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// True when the user uninstalled Studio and a machine-wide
        /// provisioning run must not install it again (PreventInstall = 1).
        /// </summary>
        internal static bool IsMachineWideReinstallPrevented()
        {
            if (!IsRegistryAvailable())
                return false;
            try
            {
                object value = ReadCurrentUserValue(PreventInstallValue);
                // The value is compared as an invariant string, so both a DWORD 1 and the string
                // "1" (with surrounding spaces) mean prevented.
                return value != null && Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture).Trim() == "1";
            }
            catch (Exception ex)
            {
                Log("could not read the PreventInstall mark: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The install location Studio registered; null when Studio is not
        /// registered or there is no registry.
        /// </summary>
        internal static string TryGetStudioInstallLocation()
        {
            if (!IsRegistryAvailable())
                return null;
            try
            {
                string location = ReadCurrentUserValue(InstallLocationValue) as string;
                // Only %environment% references are expanded here; the location is not made
                // absolute and no [Variables] are formatted.
                return string.IsNullOrWhiteSpace(location) ? null : Environment.ExpandEnvironmentVariables(location.Trim());
            }
            catch (Exception ex)
            {
                Log("could not read the registered Studio install location: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The registry is read only on Win32NT; elsewhere callers get null or false without
        /// touching the Registry API.
        /// </summary>
        private static bool IsRegistryAvailable()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        private static object ReadCurrentUserValue(string valueName)
        {
            // SetupModel may be null here. An empty or unset StudioRegistryKey falls back to the
            // default key.
            string keyName = WixBA.SetupModel?.SafeStringVariable(StudioRegistryKeyVariable);
            if (string.IsNullOrWhiteSpace(keyName))
                keyName = DefaultStudioRegistryKey;
            // A missing key gives null, so the value read is null rather than an exception.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName))
            {
                return key?.GetValue(valueName);
            }
        }

        /// <summary>
        /// The UninstallString of the HKLM uninstall entry named like this
        /// bundle (64-bit view first), or null.
        /// </summary>
        internal static string FindMachineWideUninstallCommand()
        {
            string bundleName = WixBA.SetupModel?.SafeStringVariable("WixBundleName");
            if (string.IsNullOrEmpty(bundleName) || !IsRegistryAvailable())
                return null;
            // The 64-bit view is searched first, and the first match in either view wins.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey uninstall = machine.OpenSubKey(UninstallKey))
                {
                    if (uninstall == null)
                        continue;
                    foreach (string subKeyName in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey entry = uninstall.OpenSubKey(subKeyName))
                        {
                            string command = entry?.GetValue("UninstallString") as string;
                            // Entries without an UninstallString are skipped before the name test.
                            // DisplayName must equal WixBundleName, ignoring case.
                            if (!string.IsNullOrWhiteSpace(command) &&
                                string.Equals(entry.GetValue("DisplayName") as string, bundleName, StringComparison.OrdinalIgnoreCase))
                            {
                                return command;
                            }
                        }
                    }
                }
            }
            return null;
        }

        private static void Log(string message)
        {
            WixBA.SetupModel?.Engine?.Log(LogLevel.Standard, "StudioBAExtension " + message);
        }
    }
}

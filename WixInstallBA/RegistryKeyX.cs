// ---------------------------------------------------------------
// Class : - RegistryKeyX
// ---------------------------------------------------------------
// Summary :
//    Registry keys read in an explicit 32- or 64-bit view; null
//    where there is no registry
// ---------------------------------------------------------------
namespace WixInstallBA
{
    using System;
    using Microsoft.Win32;

    public enum Regoptions
    {
        KEY_READ,
    }

    public class RegistryKeyX
    {
        private readonly RegistryKey _key;

        private RegistryKeyX(RegistryKey key)
        {
            this._key = key;
        }

        /// <summary>
        /// Each read opens a new base key. It is null where the platform has no registry, so
        /// callers must check for null.
        /// </summary>
        public static RegistryKeyX LocalMachine32 => Open(RegistryView.Registry32);

        public static RegistryKeyX LocalMachine64 => Open(RegistryView.Registry64);

        public object GetValue(string name)
        {
            // Returns null when the value name does not exist.
            return this._key.GetValue(name);
        }

        public RegistryKeyX OpenSubKey(string subKey, Regoptions options)
        {
            // The subkey is opened read-only. A missing subkey gives null rather than an
            // exception.
            RegistryKey key = this._key.OpenSubKey(subKey, false);
            return key == null ? null : new RegistryKeyX(key);
        }

        private static RegistryKeyX Open(RegistryView view)
        {
            try
            {
                return new RegistryKeyX(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view));
            }
            catch (PlatformNotSupportedException)
            {
                return null;
            }
        }
    }
}

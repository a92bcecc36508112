// ---------------------------------------------------------------
// Class : - Program
// ---------------------------------------------------------------
// Summary :
//    RedefineWixPackageCacheExe.exe <folder>: sets the machine's
//    Burn package cache policy (value PackageCache of
//    HKLM\Software\Policies\WiX\Burn, 64-bit and 32-bit registry
//    views) to the folder; exits 0 when set, 1 when it cannot
// ---------------------------------------------------------------
namespace RedefineWixPackageCacheExe
{
    using System;
    using Microsoft.Win32;

    public static class Program
    {
        public static int Main(string[] args)
        {
            // Rejects a missing, extra or blank argument before any registry write.
            if (args.Length != 1 || string.IsNullOrWhiteSpace(args[0]))
            {
                Console.Error.WriteLine("Usage: RedefineWixPackageCacheExe.exe <folder>");
                return 1;
            }
            try
            {
                // Both views are written so 64-bit and 32-bit readers of the policy key see the
                // same folder. An exception on the first view skips the second and returns 1.
                foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    using (RegistryKey localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey burn = localMachine.CreateSubKey(@"Software\Policies\WiX\Burn"))
                    {
                        burn.SetValue("PackageCache", args[0]);
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}

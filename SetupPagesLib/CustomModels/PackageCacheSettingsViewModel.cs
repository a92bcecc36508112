/*
 * Validates and holds a user-chosen package cache folder, and supplies the page's help command and
 * warning texts. The PackageCacheDirectory setter either adopts a location that the static fields
 * mark as already defined, with a message about it, or runs DetectIfPathIsValid and publishes its
 * error text. Validation runs ordered checks: percent signs, UNC and backslash-prefixed paths,
 * rooted form, and illegal characters after the root. It ends with IsProjectOnExternalDisk, which
 * walks WMI associations from physical disks through partitions to logical drives. The static
 * fields are shared by all instances, so setting them affects the next assignment on any instance.
 */
using System;
using System.IO;
using WixToolset.BootstrapperApplicationApi;
using WixInstallBA;
using SetupPagesLib.Properties;
using System.Management;
using System.Collections.Generic;
using System.Linq;

namespace SetupPagesLib
{
    public class PackageCacheSettingsViewModel : SetupNotifyPropertyChanged
    {
        private RelayCommand _launchReadMePackageCachePageCommand;
        private string _invalidInstallDirProgramFilesDirectoryText;
        public RelayCommand LaunchReadMePackageCachePageCommand
        {
            get
            {
                if (_launchReadMePackageCachePageCommand == null)
                {
                    _launchReadMePackageCachePageCommand = new RelayCommand(
                       param => BaHelpDocument.LaunchPackageCacheHelpPageChild()
                    );
                }
                return _launchReadMePackageCachePageCommand;
            }
        }

        public bool IsPackageCacheHelpDocumentAvailable
        {
            get {
                // Both a help document and the PackageCacheHtmlHelpPageGuid variable are required.
                if (BaHelpDocument.IsHelpDocument() && WixInstallBA.WixInstallBA.SetupModel.IsWixVariableExists("PackageCacheHtmlHelpPageGuid"))
                    return true;
                return false;
            } 
        }

        public string InvalidInstallDirProgramFilesDirectoryText
        {
            get
            {
                return _invalidInstallDirProgramFilesDirectoryText;
            }
            set
            {
                _invalidInstallDirProgramFilesDirectoryText = value;
                OnPropertyChanged("InvalidInstallDirProgramFilesDirectoryText");
            }
        }

        /// <summary>
        /// One-shot flag: the next PackageCacheDirectory assignment uses it and resets it to false.
        /// </summary>
        public static bool PackageCacheLocationAlreadyDefined = false;
        public static string PackageCacheLocation = string.Empty;

        /// <summary>
        /// intended to display the current label error that occured
        /// </summary>
        public static string Error = string.Empty;

        public String PackageCacheWarningTexts
        {
            get
            {
                // Semicolons in the resource split it into paragraphs joined by blank lines; for
                // example, "A;B" becomes A, a blank line, then B.
                var messages = Resources.PackageCacheSettingsViewModel_PackageCache_Warnings.Split(';');
                var lst = new List<string>();
                foreach (var message in messages)
                {
                    lst.Add(message);
                }
                return string.Join("\n\n", lst.ToArray());
            }
        }

        public List<String> PackageCacheWarningList
        {
            get
            {
                // Same split as PackageCacheWarningTexts, but returned as separate items.
                var messages = Resources.PackageCacheSettingsViewModel_PackageCache_Warnings.Split(';');
                var lst = new List<string>();
                foreach (var message in messages)
                {
                    lst.Add(message);
                }
                return lst;
            }
        }
        /// <summary>
        /// Returns false at the first failing check and sets err to that check's resource message;
        /// a true result leaves err as it was. Any exception, including one from a null path, is
        /// logged and gives false without touching err.
        /// </summary>
        public bool DetectIfPathIsValid(string path, ref string err)
        {
            try
            {
                // 1) Do not allow % characters in the path
                if (path.Contains('%'))
                {
                    err = Resources.PackageCacheSettingsViewModel_Error_InvalidSymbols;
                    return false;
                }

                // 2) Do not allow UNC paths ( Network share path )
                try
                {
                    // Uri throws for relative or malformed text, and that is swallowed so the
                    // later checks decide. A path such as \\server\share parses as UNC and is
                    // rejected here.
                    Uri pathUri = new Uri(path);
                    if (pathUri.IsUnc)
                    {
                        err = Resources.PackageCacheSettingsViewModel_Error_ExternalHardDisk;
                        return false;
                    }
                }
                catch
                {
                    // Ignored. We'll handle the alternatives
                    // On invalid path, Uri throws.
                }

                // 3)
                // Disk drives : we're looking for 
                //   - Project set on external drive
                foreach (var car in new List<string> { "\\" })
                {
                    // Any path starting with a backslash is rejected, which covers UNC forms that
                    // Uri did not parse and root-relative paths such as \folder.
                    if (path.StartsWith(car, StringComparison.InvariantCultureIgnoreCase))
                    {
                        err = Resources.PackageCacheSettingsViewModel_Error_ExternalHardDisk;
                        return false;
                    }
                }

                // 4) is Path rooted
                if (!Path.IsPathRooted(path))
                {
                    // For example, "cache\dir" is not rooted and fails here.
                    err = Resources.PackageCacheSettingsViewModel_Error_InvalidPackageCache;
                    return false;
                }

                // 5) Even in rooted path, there might be  be a few invalid path
                var root = Path.GetPathRoot(path);

                // On a non Windows environment, the Root is not available on root= '/' 
                if (string.IsNullOrEmpty(root))
                {
                    err = Resources.PackageCacheSettingsViewModel_Error_InvalidPackageCache;
                    return false;
                }

                // These are searched only after the root is removed, because the root itself
                // contains ':' and a backslash; a doubled backslash later in the path is still
                // rejected.
                var illegalList = new List<string>
                {
                    "<",
                    ">",
                    ":",
                    "\"",
                    "/",
                    "|",
                    "?",
                    "*",
                    "\\\\"
                };

                //First we remove the root from the path ex : "c:\projectWise" => "projectWise"
                var subPath = path.ToLower().Substring(root.Length);
                // We can then search for illegal character in the subPath.

                if (root.Length < 1)
                {
                    err = Resources.PackageCacheSettingsViewModel_Error_InvalidSymbols;
                    return false;
                }

                // For example, "C:\a:b" has root "C:\" and subPath "a:b", so it fails on ':'.
                // "C:\cache" leaves "cache" and passes.
                foreach (var str in illegalList)
                {
                    if (subPath.Contains(str))
                    {
                        err = Resources.PackageCacheSettingsViewModel_Error_InvalidSymbols;
                        return false;
                    }
                }

                //We need to check if the solution is on an external drive
                if (IsProjectOnExternalDisk(root))
                {
                    // The root, for example "C:\", is passed as the drive to test.
                    err = Resources.PackageCacheSettingsViewModel_Error_ExternalHardDisk;
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                // Exceptions from the Path methods end here as a logged message and false.
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, e.Message);
                // Fail to valid to path
                return false;
            }
        }

        /// <summary>
        /// Returns true when the drive letter belongs to a disk whose MediaType contains "external"
        /// or whose InterfaceType contains "usb". Any WMI failure is logged and leaves the result
        /// false.
        /// </summary>
        public bool IsProjectOnExternalDisk(string driveLetter)
        {
            //Hard drive detection
            bool isUsbHdDisk = false;
            //Try to get management object.

            try
            {
                // cleanup the path
                driveLetter = driveLetter.TrimEnd('\\');

                //launch a query across all disks.
                using (var searcher = new ManagementObjectSearcher(
                    "select DeviceID, MediaType,InterfaceType from Win32_DiskDrive"))
                {
                    // For each physical disk, partitions come from Win32_DiskDriveToDiskPartition
                    // and their drives from Win32_LogicalDiskToPartition. A root such as "C:\" is
                    // trimmed to "C:" and compared with each drive's DeviceID.
                    foreach (ManagementObject wmi_HD in searcher.Get())
                    {
                        //get the partition associates with disks
                        using (var partitionSearcher =
                            new ManagementObjectSearcher("associators of " +
                                                         "{Win32_DiskDrive.DeviceID='" + wmi_HD["DeviceID"] + "'} " +
                                                         "where AssocClass = Win32_DiskDriveToDiskPartition"))
                        {
                            //Loop on each partition (each partition can corresponds to a logical disk
                            foreach (ManagementObject partition in partitionSearcher.Get())
                            {
                                if (partition != null)
                                {
                                    using (var logicalSearcher = new ManagementObjectSearcher("associators of " +
                                            "{Win32_DiskPartition.DeviceID='" + partition["DeviceID"] + "'} " +
                                             "where AssocClass= Win32_LogicalDiskToPartition"))
                                    {

                                        foreach (ManagementObject logical in logicalSearcher.Get())
                                        {
                                            if (logical != null)
                                            {
                                                using (var partitionLetterSearcher = new ManagementObjectSearcher(
                                                    "select DeviceID from Win32_LogicalDisk " +
                                                    string.Format("where Name='{0}'", logical["Name"])))
                                                {
                                                    // Only the first result of the Name lookup is read.
                                                    var deviceId = partitionLetterSearcher.Get().GetEnumerator();
                                                    deviceId.MoveNext();
                                                    var wmi_HD2 = (ManagementObject)deviceId.Current;

                                                    // Case-insensitive comparison with the trimmed drive
                                                    // letter.
                                                    if (driveLetter.ToLowerInvariant().Equals(wmi_HD2["DeviceID"]
                                                        .ToString().ToLowerInvariant()))
                                                    {
                                                        if (
                                                            Convert.ToString(wmi_HD["MediaType"]).ToLowerInvariant()
                                                                .Contains(
                                                                    "external") ||
                                                            Convert.ToString(wmi_HD["InterfaceType"]).ToLowerInvariant()
                                                                .Contains("usb"))
                                                        {
                                                            //Hard Drive is of type USB or external and associated with this path.
                                                            isUsbHdDisk = true;
                                                            // The break leaves only the logical-disk loop; the
                                                            // outer loops keep running, but the flag is never
                                                            // reset once true.
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exe)
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, exe.Message);
            }

            //Return result
            return isUsbHdDisk;
        }
        
        private string _packageCacheDirectory = string.Empty;
        public string PackageCacheDirectory
        {
            get => _packageCacheDirectory;
            set
            {
                // When a location is marked as already defined, the incoming value is ignored and
                // PackageCacheLocation is stored instead.
                if (PackageCacheLocationAlreadyDefined)
                {
                    // The message is set only when that location is non-empty; otherwise the
                    // earlier error text stays.
                    if(!string.IsNullOrEmpty(PackageCacheLocation))
                    {
                        string err = string.Format(Resources.PackageCacheSettingsViewModel_Error_CacheAlreadyDefined, PackageCacheLocation);
                        InvalidInstallDirProgramFilesDirectoryText = err;
                        Error = err;
                    }
                    _packageCacheDirectory = PackageCacheLocation;
                    // Resetting the flag limits the override to this one assignment.
                    PackageCacheLocationAlreadyDefined = false;
                }
                else
                {
                    string err = string.Empty;
                    // Only the message is used and the returned bool is not read, so an invalid
                    // path is still stored while its error is shown.
                    DetectIfPathIsValid(value, ref err);
                    InvalidInstallDirProgramFilesDirectoryText = err;
                    // Copied to the static Error so the latest message can be read without this
                    // instance.
                    Error = err;

                    // Null is stored as an empty string.
                    _packageCacheDirectory = value ?? string.Empty;
                }
                
                OnPropertyChanged(nameof(PackageCacheDirectory));
            }
        }
    }
}

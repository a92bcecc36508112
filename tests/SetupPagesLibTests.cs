using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SetupPagesLib;
using Xunit;
using Resources = SetupPagesLib.Properties.Resources;

namespace WixInstallBA.Tests
{
    /// <summary>The view-model rules the SetupPagesLib pages rest on, after a quiet run of a bundle.</summary>
    public class SetupPagesLibTests
    {
        /// <summary>
        /// Each view-model test first runs the bundle quietly so the shared setup model holds the
        /// bundle's variables before any view model reads them.
        /// </summary>
        [Fact]
        public void PackageCacheRejectsPercentUncAndRelativePathsAndShowsAnAlreadyDefinedCache()
        {
            using (var bundle = new TestBundle())
            {
                bundle.Run("-quiet", "-layout", Path.Combine(bundle.Root, "layout"));
                var viewModel = new PackageCacheSettingsViewModel();
                // The same error string is passed by ref to every check, so each assert reads the
                // text left by the call just before it.
                string error = string.Empty;
                // Only the result is checked for the percent path; the error text is asserted for
                // the UNC and relative paths alone.
                Assert.False(viewModel.DetectIfPathIsValid(@"%TEMP%\cache", ref error));
                Assert.False(viewModel.DetectIfPathIsValid(@"\\server\share\cache", ref error));
                Assert.Equal(Resources.PackageCacheSettingsViewModel_Error_ExternalHardDisk, error);
                Assert.False(viewModel.DetectIfPathIsValid("cache", ref error));
                Assert.Equal(Resources.PackageCacheSettingsViewModel_Error_InvalidPackageCache, error);

                // Both members are static and shared by every view model; the asserts below show
                // the setter keeps the defined location, reports it, and clears the flag.
                PackageCacheSettingsViewModel.PackageCacheLocationAlreadyDefined = true;
                PackageCacheSettingsViewModel.PackageCacheLocation = @"D:\Cache";
                viewModel.PackageCacheDirectory = @"E:\Other";
                Assert.Equal(@"D:\Cache", viewModel.PackageCacheDirectory);
                Assert.Equal(string.Format(Resources.PackageCacheSettingsViewModel_Error_CacheAlreadyDefined, @"D:\Cache"), viewModel.InvalidInstallDirProgramFilesDirectoryText);
                Assert.False(PackageCacheSettingsViewModel.PackageCacheLocationAlreadyDefined);
            }
        }

        [Fact]
        public void InstallDirectoryShowsCustomOrganizationAndWorkspaceLinesAndPathErrors()
        {
            using (var bundle = new TestBundle())
            {
                bundle.Run("-quiet", "-layout", Path.Combine(bundle.Root, "layout"));
                var viewModel = new InstallDirectoryViewModel();
                // The variable is set after the view model is built, so the line must be read from
                // the setup model on each get, not captured at construction.
                WixInstallBA.SetupModel.SetStringVariable("OrganizationDirectory", "/org");
                Assert.Equal(string.Format(Resources.InstallDirectoryViewModel_CustomOrganization_Message, "/org"), viewModel.CustomOrganizationFirstLine);
                // With only the organization folder set, the second line stays empty.
                Assert.Equal(string.Empty, viewModel.CustomOrganizationSecondLine);
                WixInstallBA.SetupModel.SetStringVariable("WorkSpacesDirectory", "/work");
                Assert.Equal(string.Format(Resources.InstallDirectoryViewModel_CustomWorkSpaces_Message, "/work"), viewModel.CustomOrganizationSecondLine);
                Assert.Equal(string.Format(Resources.InstallDirectoryViewModel_CustomWorkSpaces_ToolTip, "/work"), viewModel.CustomOrganizationSecondLineToolTip);

                viewModel.InstallProgramFilesDirectory = "relative";
                Assert.NotEqual(string.Empty, viewModel.InvalidInstallProgramFilesDirectoryText);
                // An absolute path clears the error and is written through to the InstallDirectory
                // bundle variable.
                viewModel.InstallProgramFilesDirectory = Path.Combine(bundle.Root, "install");
                Assert.Equal(string.Empty, viewModel.InvalidInstallProgramFilesDirectoryText);
                Assert.Equal(Path.Combine(bundle.Root, "install"), WixInstallBA.SetupModel.SafeStringVariable("InstallDirectory"));
            }
        }

        [Fact]
        public void CustomWorkspacesCannotBeEditedOnModifyFromALayoutImage()
        {
            using (var bundle = new TestBundle())
            {
                string layout = Path.Combine(bundle.Root, "layout");
                Assert.Equal(0, bundle.Run("-quiet", "-layout", layout, "BeLayoutDisplay=None"));
                var fromBundle = new CustomWorkSpacesViewModel();
                // The planned action is set after construction, so the edit flag must be evaluated
                // when read.
                WixInstallBA.SetupModel.PlannedAction = WixToolset.BootstrapperApplicationApi.LaunchAction.Modify;
                Assert.True(fromBundle.IsCustomWorkSpaceEditEnabled);

                // The second bundle runs from the layout the first one wrote, which is what turns
                // editing off on Modify.
                using (var image = new TestBundle(layout))
                {
                    Assert.Equal(0, image.Run("-quiet", "-layout", Path.Combine(image.Root, "layout")));
                    var fromImage = new CustomWorkSpacesViewModel();
                    // Set again after the second run so the check does not rest on what that run
                    // left in the setup model.
                    WixInstallBA.SetupModel.PlannedAction = WixToolset.BootstrapperApplicationApi.LaunchAction.Modify;
                    Assert.False(fromImage.IsCustomWorkSpaceEditEnabled);
                }
            }
        }

        [Fact]
        public void LayoutDirectoryIsCheckedAndReachesTheBundleVariable()
        {
            using (var bundle = new TestBundle())
            {
                bundle.Run("-quiet", "-layout", Path.Combine(bundle.Root, "layout"));
                var viewModel = new LayoutSettingsViewModel();
                viewModel.LayoutDirectory = "relative";
                Assert.NotEqual(string.Empty, viewModel.InvalidDeploymentPathErrorText);
                string image = Path.Combine(bundle.Root, "image");
                viewModel.LayoutDirectory = image;
                Assert.Equal(string.Empty, viewModel.InvalidDeploymentPathErrorText);
                // A valid path lands in both the view model and the setup model.
                Assert.Equal(image, viewModel.LayoutDirectory);
                Assert.Equal(image, WixInstallBA.SetupModel.LayoutDirectory);
            }
        }

        [Fact]
        public void RunningAppsRescanCompleteAndCancel()
        {
            // Declared first so the rescan callback can capture the view model it fills.
            RunningAppsViewModel viewModel = null;
            viewModel = new RunningAppsViewModel(() => viewModel.Applications.Add(new RunningApp { Name = "app", ProcessId = 7 }));
            viewModel.Applications.Add(new RunningApp { Name = "closed", ProcessId = 6 });
            // ReScan drops the listed apps before calling the callback, so only process 7 remains
            // and 6 is gone.
            viewModel.ReScan();
            Assert.Equal(7, Assert.Single(viewModel.Applications).ProcessId);
            viewModel.Complete();
            Assert.Equal(RunningAppResult.Completed, viewModel.Wait());

            // Cancel without any rescan is enough for Wait to report Cancelled.
            var cancelled = new RunningAppsViewModel(() => { });
            cancelled.Cancel();
            Assert.Equal(RunningAppResult.Cancelled, cancelled.Wait());
        }

        [Fact]
        public void ProxyPageTurnsOnWhenTheServiceAsksForProxyCredentials()
        {
            // Port 0 lets the system pick a free port; it is released so HttpListener can take the
            // same number.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            using (var bundle = new TestBundle())
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                Task server = Task.Run(() =>
                {
                    // The server answers exactly one request.
                    HttpListenerContext context = listener.GetContext();
                    // 407 is the HTTP status for proxy authentication required.
                    context.Response.StatusCode = 407;
                    context.Response.Close();
                });
                bundle.Run("-quiet", "-layout", Path.Combine(bundle.Root, "layout"), "BeBuddiUrl=" + url);
                var viewModel = new ProxyAuthenticationViewModel();

                // the check waits until the proxy page's credentials work
                Task check = Task.Run(() => Assert.Throws<WebException>(() => global::WixInstallBA.ResolveExternalPayload.Instance.TryBuddiConnection(null)));
                Assert.True(server.Wait(5000));
                // Still running after 200 ms: the connection attempt is blocked on the proxy page.
                Assert.False(check.Wait(200));
                Assert.True(viewModel.IsProxyAuthenticationNeeded);
                // Releasing the credentials lets the blocked attempt finish with the WebException.
                ProxyAuthenticationViewModel.CredentialsAccepted.Set();
                Assert.True(check.Wait(5000));
                Assert.False(global::WixInstallBA.ResolveExternalPayload.Instance.IsInternet);
            }
        }
    }
}

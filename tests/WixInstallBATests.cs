using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace WixInstallBA.Tests
{
    public class WixInstallBATests
    {
        [Fact]
        public void QuietInstallThenUninstallRecordsTheBundleAndItsPackage()
        {
            using (var bundle = new TestBundle())
            {
                Assert.Equal(0, bundle.Run("-quiet", "-install"));
                Assert.Equal("yes", (string)bundle.Registration.Attribute("Installed"));
                Assert.Equal("Present", bundle.State("Package", "Main"));
                // The log is also packed into a zip beside it, with the same name.
                Assert.True(File.Exists(Path.ChangeExtension(bundle.LogFile, ".zip")));

                // started from a folder without the application's files, as a downloaded bundle is
                Assert.Equal(0, bundle.Run("-quiet", "-uninstall", "WixBundleOriginalSourceFolder=" + bundle.Root + Path.DirectorySeparatorChar));
                Assert.Equal("no", (string)bundle.Registration.Attribute("Installed"));
                Assert.Equal("Absent", bundle.State("Package", "Main"));
            }
        }

        [Fact]
        public void FailingPackageEndsTheRunWithItsCodeAndRecordsNothing()
        {
            using (var bundle = new TestBundle())
            {
                // The package fails with this code. The run must end with the same code, and no
                // registration is written.
                bundle.Register("Package", "Main", ("Fail", "1638"));
                Assert.Equal(1638, bundle.Run("-quiet", "-install"));
                // The attribute is missing altogether, not set to "no".
                Assert.Null((string)bundle.Registration.Attribute("Installed"));
                Assert.Null(bundle.State("Package", "Main"));
            }
        }

        [Fact]
        public void ARestartThePackageAsksForIsRequestedOnlyWhenAllowedAtCompletion()
        {
            using (var bundle = new TestBundle())
            {
                bundle.Register("Package", "Main", ("Restart", "yes"));
                Assert.Equal(0, bundle.Run("-quiet", "-install"));
                // The package asks for a restart on this run, but completion does not allow it, so
                // the log has no request.
                Assert.DoesNotContain("requests a restart", bundle.Log);

                Assert.Equal(0, bundle.Run("-quiet", "-repair", "BeRestartAllowedAtCompletion=1"));
                Assert.Contains("requests a restart", bundle.Log);
            }
        }

        [Fact]
        public void FeaturesHaveTheirStateWhenTheInstallStateChanges()
        {
            using (var bundle = new TestBundle())
            {
                // the finish page reads the features when the install state changes
                var seen = new List<InstallState>();
                // The handler is attached during registration, so it listens to the view model
                // created by this run.
                bundle.AddExtension(application => WixInstallBA.SetupViewModel.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(SetupViewModel.InstallState) && WixInstallBA.SetupViewModel.InstallState == InstallState.Installed)
                    {
                        seen.AddRange(WixInstallBA.SetupViewModel.FlatenedFeatureList.Select(feature => feature.InstallState));
                    }
                });
                Assert.Equal(0, bundle.Run("-quiet", "-install"));
                // One entry for each of the default features A and B, read at the moment the state
                // becomes Installed.
                Assert.Equal(new[] { InstallState.Installed, InstallState.Installed }, seen);
            }
        }

        [Fact]
        public void FeaturesWithoutConditionsAreVisibleAndEnabled()
        {
            using (var bundle = new TestBundle())
            {
                Assert.Equal(0, bundle.Run("-quiet", "-install"));
                // The view model is static and still holds the last run's features after Run
                // returns.
                foreach (FeatureViewModel feature in WixInstallBA.SetupViewModel.FeatureNodes)
                {
                    feature.ReevaluateConditionsRecursive();
                    Assert.True(feature.IsVisible && feature.IsSelectionEnabled);
                }
            }
        }

        [Fact]
        public void LayoutOfAnInstalledBundleMakesALayoutThatInstallsQuietly()
        {
            using (var bundle = new TestBundle())
            {
                Assert.Equal(0, bundle.Run("-quiet", "-install"));
                string layout = Path.Combine(bundle.Root, "layout");
                // The layout is taken from a bundle that is already installed and is written to
                // its own folder.
                Assert.Equal(0, bundle.Run("-quiet", "-layout", layout));
                Assert.True(File.Exists(Path.Combine(layout, "BootstrapperApplicationData.xml")));
                Assert.True(File.Exists(Path.Combine(layout, "LayoutSettings.xml")));

                // the image records Full; the command's -quiet stands
                using (var image = new TestBundle(layout))
                {
                    Assert.Equal(0, image.Run("-quiet", "-install"));
                    Assert.Equal("Present", image.State("Package", "Main"));
                }
            }
        }

        [Fact]
        public void ExportedSelectionsImportedByTheCommandLineReachThePlan()
        {
            using (var bundle = new TestBundle())
            {
                // a layout run installs nothing; its view model holds the selections to export
                Assert.Equal(0, bundle.Run("-quiet", "-layout", Path.Combine(bundle.Root, "layout")));
                // The change is made on the view model left by the layout run, before the export
                // reads it.
                WixInstallBA.SetupViewModel.FeatureIdToFeatureViewModelMap["B"].IsChecked = false;
                CLI.CliConfigFile.ExportFileDirectory = Path.Combine(bundle.Root, "export");
                CLI.CliConfigFile.PopulateExportDictionary(WixInstallBA.SetupViewModel);
                CLI.CliConfigFile.ExportFeaturesProperties();

                // The export names its file after the bundle's display name, "Test Bundle", with a
                // .cfg extension.
                Assert.Equal(0, bundle.Run("-quiet", "-install", "BeConfigFile=" + Path.Combine(bundle.Root, "export", "Test Bundle.cfg")));
                Assert.Equal("Local", bundle.State("Feature", "A"));
                Assert.Equal("Absent", bundle.State("Feature", "B"));
            }
        }

        [Fact]
        public void ImportedParentLineAfterItsChildsLeavesEachFeatureAsItsLineSays()
        {
            // The example bundle is copied from the test output folder, so the run never changes
            // the original.
            using (var bundle = new TestBundle(Path.Combine(System.AppContext.BaseDirectory, "SetupPagesExample")))
            {
                string file = Path.Combine(bundle.Root, "features.cfg");
                // The parent line comes last. Each child must still keep the state its own line
                // gives, not take the parent's.
                File.WriteAllLines(file, new[] { "DatasetImperial=0", "DatasetMetric=1", "Datasets=1" });
                Assert.Equal(0, bundle.Run("-quiet", "-install", "BeConfigFile=" + file));
                Assert.Equal("Absent", bundle.State("Feature", "DatasetImperial"));
                Assert.Equal("Local", bundle.State("Feature", "DatasetMetric"));
                Assert.Equal("Local", bundle.State("Feature", "Datasets"));
            }
        }
    }
}

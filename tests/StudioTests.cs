using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using WixToolset.BootstrapperApplicationApi;
using Xunit;

namespace WixInstallBA.Tests
{
    /// <summary>The Studio bundle's jobs, each run quiet on a copy of the Studio bundle folder with
    /// a payload archive and an install folder under the test's root.</summary>
    public class StudioTests
    {
        /// <summary>
        /// The two payload files are why a fresh install logs "extracted 2 file(s)"; version.txt
        /// exists only in the new set, so finding it in the live folder shows the swap happened.
        /// </summary>
        private static TestBundle NewStudioBundle()
        {
            var bundle = new TestBundle(AppContext.BaseDirectory);
            string payload = Path.Combine(bundle.Root, "payload");
            Directory.CreateDirectory(payload);
            File.WriteAllText(Path.Combine(payload, "iTwinStudio.exe"), "new");
            File.WriteAllText(Path.Combine(payload, "version.txt"), "new");
            ZipFile.CreateFromDirectory(payload, Path.Combine(bundle.Folder, "iTwinStudio.zip"));
            return bundle;
        }

        /// <summary>
        /// The live folder's ".old" and ".staged" siblings must both be gone after every finished
        /// run.
        /// </summary>
        private static string Live(TestBundle bundle) => Path.Combine(bundle.Root, "Studio");

        /// <summary>
        /// InstallDirectory and StudioAppsDirectory are appended after the caller's arguments.
        /// </summary>
        private static int RunStudio(TestBundle bundle, params string[] args) =>
            bundle.Run(args.Concat(new[] { "InstallDirectory=" + Live(bundle), "StudioAppsDirectory=" + Path.Combine(bundle.Root, "Apps") }).ToArray());

        private static string App(TestBundle bundle) => Path.Combine(bundle.Root, "Apps", "SomeApp");

        /// <summary>An installed Studio whose live folder holds the old files, with one installed app.</summary>
        private static void InstallOld(TestBundle bundle)
        {
            // Marks the bundle installed with the Studio package present, so the next run treats
            // Studio as existing.
            new XElement("Registration", new XAttribute("Installed", "yes"),
                new XElement("Package", new XAttribute("Id", "iTwinStudio"), new XAttribute("State", "Present"))).Save(bundle.RegistrationFile);
            Directory.CreateDirectory(Live(bundle));
            File.WriteAllText(Path.Combine(Live(bundle), "iTwinStudio.exe"), "old");
            // old-only.txt exists only in the old set: its absence after an update shows the
            // folder was replaced, not overlaid.
            File.WriteAllText(Path.Combine(Live(bundle), "old-only.txt"), "old");
            Directory.CreateDirectory(App(bundle));
            File.WriteAllText(Path.Combine(App(bundle), "app.json"), "{}");
        }

        /// <summary>Without <paramref name="installDirectoryArgument"/>, InstallDirectory is the bundle data's.</summary>
        private static int StagedUpdate(TestBundle bundle, bool installDirectoryArgument = true)
        {
            string[] args = { "-quiet", "-install", "StagedPackageId=iTwinStudio", "StudioUpdateSignalDir=" + Path.Combine(bundle.Root, "signal") };
            // Left out, the InstallDirectory default in the bundle data applies instead.
            return installDirectoryArgument ? RunStudio(bundle, args) : bundle.Run(args);
        }

        /// <summary>A refused install or quiet uninstall leaves the installed Studio and its apps as they were.</summary>
        [Theory]
        [InlineData("-install")]
        [InlineData("-uninstall")]
        public void SecondInstanceWhileTheSessionMutexIsHeldCancelsDetection(string action)
        {
            using (var bundle = NewStudioBundle())
            using (var held = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                InstallOld(bundle);
                // a mutex belongs to the thread that took it: another thread holds it for the run
                var holder = new Thread(() =>
                {
                    using (var mutex = new Mutex(false, @"Local\WixInstallBA.iTwin Studio"))
                    {
                        // The mutex is taken before held is set, so the run starts only once a
                        // second session is in place.
                        mutex.WaitOne();
                        held.Set();
                        release.Wait();
                        mutex.ReleaseMutex();
                    }
                });
                holder.Start();
                held.Wait();
                try
                {
                    Assert.Equal(-1, RunStudio(bundle, "-quiet", action));
                }
                finally
                {
                    // Released in finally so the holder thread always ends and Join returns even
                    // when the assert fails.
                    release.Set();
                    holder.Join();
                }
                Assert.Equal(global::WixInstallBA.Properties.Resources.Error_AnotherSessionIsRunning, WixInstallBA.SetupViewModel.ErrorMessage);
                Assert.Contains("Detect cancelled", bundle.Log);
                Assert.Equal("old", File.ReadAllText(Path.Combine(Live(bundle), "iTwinStudio.exe")));
                Assert.True(File.Exists(Path.Combine(App(bundle), "app.json")));
            }
        }

        [Fact]
        public void StudioDrivenStagedUpdateRepairsAndSwapsInTheNewFiles()
        {
            using (var bundle = NewStudioBundle())
            {
                InstallOld(bundle);
                // A staged update of an installed Studio is planned as Repair.
                Assert.Equal(0, StagedUpdate(bundle));
                Assert.Equal(LaunchAction.Repair, WixInstallBA.SetupModel.PlannedAction);
                Assert.Equal("new", File.ReadAllText(Path.Combine(Live(bundle), "version.txt")));
                Assert.False(File.Exists(Path.Combine(Live(bundle), "old-only.txt")));
                Assert.False(Directory.Exists(Live(bundle) + ".old"));
                Assert.False(Directory.Exists(Live(bundle) + ".staged"));
                Assert.Contains("wrote staged.ready signal in " + Path.Combine(bundle.Root, "signal"), bundle.Log);
            }
        }

        [Fact]
        public void FreshInstallExtractsStraightIntoTheLiveFolder()
        {
            using (var bundle = NewStudioBundle())
            {
                // With no installed Studio there is nothing to swap, so no ".staged" folder is
                // left.
                Assert.Equal(0, RunStudio(bundle, "-quiet", "-install", "StagedPackageId=iTwinStudio"));
                Assert.Equal("new", File.ReadAllText(Path.Combine(Live(bundle), "version.txt")));
                Assert.False(Directory.Exists(Live(bundle) + ".staged"));
                Assert.False(Directory.Exists(Live(bundle) + ".old"));
                Assert.Equal("Present", bundle.State("Package", "iTwinStudio"));
            }
        }

        [Fact]
        public void FailedApplyAfterTheSwapRollsBackToTheOldFiles()
        {
            using (var bundle = NewStudioBundle())
            {
                InstallOld(bundle);
                // The package fails with 1603, and the run returns that code.
                bundle.Register("Package", "iTwinStudio", ("Fail", "1603"));
                Assert.Equal(1603, StagedUpdate(bundle));
                Assert.Equal("old", File.ReadAllText(Path.Combine(Live(bundle), "iTwinStudio.exe")));
                // Rollback restores the whole old folder, including the file the new payload
                // lacks.
                Assert.True(File.Exists(Path.Combine(Live(bundle), "old-only.txt")));
                Assert.False(Directory.Exists(Live(bundle) + ".old"));
                Assert.False(Directory.Exists(Live(bundle) + ".staged"));
            }
        }

        [Fact]
        public void FailedFreshInstallRemovesTheFilesItPlaced()
        {
            using (var bundle = NewStudioBundle())
            {
                bundle.Register("Package", "iTwinStudio", ("Fail", "1603"));
                Assert.Equal(1603, RunStudio(bundle, "-quiet", "-install", "StagedPackageId=iTwinStudio"));
                Assert.Contains("extracted 2 file(s) of the Studio payload to " + Live(bundle), bundle.Log);
                Assert.False(Directory.Exists(Live(bundle)));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ProcessRunningFromTheInstallFolderIsWaitedForBeforeTheSwap(bool formattedInBundleData)
        {
            // Both cases must resolve to the same folder: once from the command line, once from a
            // formatted default under [TempFolder].
            using (var bundle = NewStudioBundle())
            {
                InstallOld(bundle);
                if (formattedInBundleData)
                {
                    // the bundle's InstallDirectory default names the same folder as a formatted value
                    string data = Path.Combine(bundle.Folder, "BootstrapperApplicationData.xml");
                    XDocument document = XDocument.Load(data);
                    document.Root.Elements("Variable").Single(v => (string)v.Attribute("Name") == "InstallDirectory")
                        .SetAttributeValue("Value", "[TempFolder]" + Path.GetRelativePath(Path.GetTempPath(), Live(bundle)));
                    document.Save(data);
                }
                string sleep = Path.Combine(Live(bundle), "sleep");
                // A copied executable whose process runs from inside the live folder.
                File.Copy("/bin/sleep", sleep);
                using (Process studio = Process.Start(sleep, "2"))
                {
                    // A return of 0 from the update, with the 2 s process already gone, shows the
                    // wait came before the swap.
                    Assert.Equal(0, StagedUpdate(bundle, !formattedInBundleData));
                    Assert.True(studio.HasExited); // the run alone takes far less than 2 s
                }
                Assert.Contains("waiting for 1 Studio process(es) under " + Live(bundle), bundle.Log);
                Assert.Equal("new", File.ReadAllText(Path.Combine(Live(bundle), "version.txt")));
            }
        }

        [Fact]
        public void UninstallRemovesTheAppsAndTheInstallFolder()
        {
            using (var bundle = NewStudioBundle())
            {
                InstallOld(bundle);
                Assert.Equal(0, RunStudio(bundle, "-quiet", "-uninstall"));
                Assert.False(Directory.Exists(App(bundle)));
                Assert.False(Directory.Exists(Live(bundle)));
                Assert.Equal("Absent", bundle.State("Package", "iTwinStudio"));
            }
        }

        /// <summary>A cancel before apply reaches no extension: the Studio extension removes nothing.</summary>
        [Fact]
        public void UninstallCancelledDuringPlanLeavesTheInstallFolder()
        {
            using (var bundle = NewStudioBundle())
            {
                InstallOld(bundle);
                // Cancelling in PlanBegin stops the run before apply; 1602 is the Windows
                // user-cancel exit code.
                bundle.AddExtension(application => application.PlanBegin += (sender, e) => WixInstallBA.SetupModel.IsInstallationCancelled = true);
                Assert.Equal(1602, RunStudio(bundle, "-quiet", "-uninstall"));
                Assert.True(File.Exists(Path.Combine(Live(bundle), "iTwinStudio.exe")));
            }
        }

        [Fact]
        public void RelatedBundleReportedTwiceIsPlannedOnce()
        {
            using (var bundle = NewStudioBundle())
            {
                // Two identical entries: both are logged as planned, and the second is suppressed
                // as a duplicate.
                XElement related() => new XElement("RelatedBundle", new XAttribute("Id", "{OLD}"), new XAttribute("Version", "0.9.0.0"), new XAttribute("Relation", "Upgrade"));
                new XElement("Registration", related(), related()).Save(bundle.RegistrationFile);
                Assert.Equal(0, RunStudio(bundle, "-quiet", "-install"));
                Assert.Equal(2, Count(bundle.Log, "PlanRelatedBundleType. BundleCode={OLD}"));
                Assert.Equal(1, Count(bundle.Log, "Suppressing duplicate related bundle plan. BundleCode={OLD}"));
            }
        }

        [Fact]
        public void ForcedDowngradeRemovesTheNewerBundle()
        {
            using (var bundle = NewStudioBundle())
            {
                // A newer upgrade bundle blocks a plain install: the package stays unregistered
                // and the newer bundle stays.
                bundle.Register("RelatedBundle", "{NEWER}", ("Version", "2.0.0.0"), ("Relation", "Upgrade"));

                Assert.Equal(0, RunStudio(bundle, "-quiet", "-install"));
                Assert.Null(bundle.State("Package", "iTwinStudio"));
                Assert.Single(bundle.Registration.Elements("RelatedBundle"));

                // FORCEDOWNGRADE=1 removes the newer bundle and installs the package.
                Assert.Equal(0, RunStudio(bundle, "-quiet", "-install", "FORCEDOWNGRADE=1"));
                Assert.Empty(bundle.Registration.Elements("RelatedBundle"));
                Assert.Equal("Present", bundle.State("Package", "iTwinStudio"));
            }
        }

        /// <summary>
        /// Ordinal count that restarts one character past each hit, so overlaps count: "aa" in
        /// "aaa" gives 2.
        /// </summary>
        private static int Count(string text, string value)
        {
            int count = 0;
            for (int index = text.IndexOf(value, StringComparison.Ordinal); index >= 0; index = text.IndexOf(value, index + 1, StringComparison.Ordinal))
            {
                count++;
            }
            return count;
        }
    }
}

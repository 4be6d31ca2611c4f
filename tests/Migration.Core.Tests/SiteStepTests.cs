/*
 * Runs the site-facing steps and IisService against site folders and pool state created per test,
 * since xUnit builds a new instance, and so new field values, for every test. The constructor
 * seeds the folder step 1 would unpack into, so step 2 runs without a download. Tests check the
 * installed files, the skip on a second run, removal by step 6, and that both pools end Started.
 */
using Migration.Core.Services;
using Xunit;

namespace Migration.Core.Tests
{
    /// <summary>
    /// Steps 2, 3.1, 6 and handler, and IisService, against the IIS stand-ins and site folders in a temp folder.
    /// </summary>
    public class SiteStepTests
    {
        private readonly string cmSite = TestHost.NewFolder();
        private readonly string identitySite = TestHost.NewFolder();
        /// <summary>
        /// Holds the state of both pools the wizard is configured with; AssertPoolsStarted reads it
        /// back.
        /// </summary>
        private readonly string iisState = TestHost.UseIisStandIn("CmPool", "IdentityPool");
        private readonly Wizard wizard;

        public SiteStepTests()
        {
            Directory.CreateDirectory(Path.Combine(cmSite, "App_Config", "Include"));
            // A file the site had before the steps, which step 6 must leave in place.
            File.WriteAllText(Path.Combine(cmSite, "App_Config", "Include", "Site.config"), "<configuration />");
            wizard = TestHost.CreateWizard(new()
            {
                ["General:SitecoreCmBaseUri"] = "http://127.0.0.1:1",
                ["General:SitecoreCmIisSiteFolderPath"] = cmSite,
                ["General:SitecoreCmIisApplicationPoolName"] = "CmPool",
                ["General:SitecoreIdentityServerIisSiteFolderPath"] = identitySite,
                ["General:SitecoreIdentityServerIisApplicationPoolName"] = "IdentityPool",
                ["Content:SitecoreManagementServicesModuleZipFileUri"] = "http://127.0.0.1:1/module.zip",
            });

            // What step 1 unpacks from the module zip.
            var moduleFolder = TestHost.ProgramPath("temp/step_0001_part_0003/files");
            // The folder lives under the program path and outlives a test, so it is cleared before
            // being seeded.
            new FileService().DeleteFolder(moduleFolder);
            Directory.CreateDirectory(Path.Combine(moduleFolder, "bin"));
            Directory.CreateDirectory(Path.Combine(moduleFolder, "App_Config", "Include", "Modules"));
            File.WriteAllText(Path.Combine(moduleFolder, "bin", "Sitecore.DevEx.dll"), "module");
            File.WriteAllText(Path.Combine(moduleFolder, "App_Config", "Include", "Modules", "Module.config"), "<configuration />");
        }

        /// <summary>
        /// Relative and sorted so the before and after listings compare independent of enumeration
        /// order.
        /// </summary>
        private string[] SiteFiles(string site) => Directory.GetFiles(site, "*", SearchOption.AllDirectories).Select(file => Path.GetRelativePath(site, file)).Order().ToArray();

        private void AssertPoolsStarted()
        {
            Assert.Equal("Started", TestHost.PoolState(iisState, "CmPool"));
            Assert.Equal("Started", TestHost.PoolState(iisState, "IdentityPool"));
        }

        [Fact]
        public async Task Step2InstallsTheModule_AndSkipsWhenItsMarkerIsThere()
        {
            await wizard.Step_InstallMigrationDependencies();
            var moduleConfig = Path.Combine(cmSite, "App_Config", "Include", "Modules", "Module.config");
            Assert.True(File.Exists(Path.Combine(cmSite, "bin", "Sitecore.DevEx.dll")));
            Assert.True(File.Exists(moduleConfig));
            AssertPoolsStarted();

            // The dll stays while the config goes; the config still being absent afterwards shows
            // the second run copied nothing.
            File.Delete(moduleConfig);
            var output = await TestHost.CaptureConsole(() => wizard.Step_InstallMigrationDependencies());

            Assert.False(File.Exists(moduleConfig));
            Assert.Contains("Skipped copy", output);
        }

        [Fact]
        public async Task Step31CopiesTheLoginFilesOntoBothSites()
        {
            await wizard.Step_SetupNonInteractiveClientLoginForLegacy();

            Assert.True(File.Exists(Path.Combine(cmSite, wizard.Settings.General.SitecoreCmNonInteractiveLoginFileRelativePath)));
            Assert.True(File.Exists(Path.Combine(identitySite, wizard.Settings.General.SitecoreIdentityServerNonInteractiveLoginFileRelativePath)));
            AssertPoolsStarted();
        }

        [Fact]
        public async Task HandlerInstallsTheHandler_AndSkipsWhenItIsThere()
        {
            var handler = Path.Combine(cmSite, wizard.Settings.General.SitecoreCmMigrationHandlerFileRelativePath);

            await wizard.InstallMigrationDependencyHandler();
            Assert.Contains("WebHandler", File.ReadAllText(handler));
            AssertPoolsStarted();

            // An edited handler that survives the second run shows the install skips an existing
            // file.
            File.WriteAllText(handler, "edited");
            await wizard.InstallMigrationDependencyHandler();
            Assert.Equal("edited", File.ReadAllText(handler));
        }

        [Fact]
        public async Task Step6RemovesWhatTheOtherStepsInstalled()
        {
            var cmFilesBefore = SiteFiles(cmSite);

            await wizard.Step_InstallMigrationDependencies();
            await wizard.Step_SetupNonInteractiveClientLoginForLegacy();
            await wizard.InstallMigrationDependencyHandler();
            await wizard.Step_DeleteMigrationDependencies();

            // Equal listings, Site.config included, mean every file the three steps added was
            // removed and the site's own file kept.
            Assert.Equal(cmFilesBefore, SiteFiles(cmSite));
            Assert.Empty(SiteFiles(identitySite));
            // The Modules folder was created by step 2 and is gone, not just emptied.
            Assert.False(Directory.Exists(Path.Combine(cmSite, "App_Config", "Include", "Modules")));
            AssertPoolsStarted();
        }

        [Fact]
        public void IisServiceRecyclesStartedPools_AndListsTheSites()
        {
            // A listing longer than a pipe's buffer.
            File.WriteAllText(Path.Combine(iisState, "sites"), $"cm\tCmPool\t{cmSite}\nlong\tCmPool\t{new string('x', 100000)}\n");
            var iis = new IisService();

            // Recycling works on a started pool and reports ERROR once the pool is stopped.
            Assert.Contains("recycled", iis.RecycleApplicationPool(cmSite, "CmPool").ToProcessString());
            iis.StopApplicationPool(cmSite, "CmPool");
            Assert.Contains("ERROR", iis.RecycleApplicationPool(cmSite, "CmPool").ToProcessString());

            // Runs on another task with a 30-second wait so a hang on the long listing fails the
            // test instead of blocking the run.
            var listing = Task.Run(() => iis.GetSites(cmSite).Output);
            Assert.True(listing.Wait(TimeSpan.FromSeconds(30)));
            // \s+ accepts any column spacing; the stopped state shows in the listing.
            Assert.Matches($@"cm\s+Stopped\s+{cmSite}", listing.Result);
        }
    }
}

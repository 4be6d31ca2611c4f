/*
 * A class fixture, built once for all tests of this class, packs the local CLI project under
 * stubs/cli into a folder feed and runs step 3 against it. Tests then create wizards that differ
 * only in the CM client secret, and both tests share the step 3 folder under the program path and
 * the pool state folder.
 */
using System.Diagnostics;
using Xunit;

namespace Migration.Core.Tests
{
    /// <summary>
    /// Packs the CLI stand-in (stubs/cli) into a folder feed, with a tool cache of its own, and runs step 3 once.
    /// </summary>
    public class CliFixture
    {
        public string IisState { get; } = TestHost.UseIisStandIn("IdentityPool");
        public string Feed { get; } = TestHost.NewFolder();

        public CliFixture()
        {
            // NUGET_PACKAGES is process-wide and set before the pack and step 3, so restored
            // packages go to a cache inside the feed folder rather than the user's global one.
            Environment.SetEnvironmentVariable("NUGET_PACKAGES", Path.Combine(Feed, "packages"));
            var pack = Process.Start("dotnet", ["pack", Path.Combine(TestHost.RepoRoot, "stubs", "cli"), "-o", Feed, "-v", "q", "-nologo"]);
            pack.WaitForExit();
            // A failed pack fails the fixture and with it every test in the class.
            Assert.Equal(0, pack.ExitCode);
            // A constructor cannot await, so step 3 is waited on synchronously.
            CreateWizard("secret").Step_SetupCli().GetAwaiter().GetResult();
        }

        public Wizard CreateWizard(string cmClientSecret) => TestHost.CreateWizard(new()
        {
            ["General:SitecoreCmBaseUri"] = "http://127.0.0.1:1",
            ["General:SitecoreCmClientSecret"] = cmClientSecret,
            ["General:SitecoreIdentityServerBaseUri"] = "http://127.0.0.1:1/identity",
            ["General:SitecoreIdentityServerIisApplicationPoolName"] = "IdentityPool",
            ["General:SitecoreCliNuGetSourceValue"] = Feed,
            ["General:SitecoreXmCloudCmBaseUri"] = "http://127.0.0.1:2",
            ["General:SitecoreXmCloudAuthorityUri"] = "http://127.0.0.1:2/authority",
            ["General:SitecoreXmCloudClientId"] = "cloud-client",
            ["General:SitecoreXmCloudClientSecret"] = "cloud-secret",
        });
    }

    /// <summary>
    /// Steps 3, 4 and 5 through the CLI stand-in.
    /// </summary>
    public class CliStepTests : IClassFixture<CliFixture>
    {
        private readonly CliFixture cli;

        public CliStepTests(CliFixture cli)
        {
            this.cli = cli;
        }

        [Fact]
        public async Task Steps3To5InstallTheCli_PullTheModuleItems_AndPushThem()
        {
            var wizard = cli.CreateWizard("secret");
            // Step 3 already ran in the fixture, so the manifest is read without running it again.
            Assert.Contains("sitecore.cli", File.ReadAllText(TestHost.ProgramPath("temp/step_0003/dotnet-tools.json")));

            await wizard.Step_MigrateFromLegacy();
            Assert.True(File.Exists(TestHost.ProgramPath("temp/step_0004/sitecore.json")));
            Assert.True(File.Exists(TestHost.ProgramPath("temp/step_0004/src/Migration.module.json")));
            foreach (var item in wizard.Settings.Content.Serialization.ModuleItems)
            {
                Assert.Contains("Path: " + item.Path, File.ReadAllText(TestHost.ProgramPath($"temp/step_0004/src/serialization/{item.Name}.yml")));
            }

            var output = await TestHost.CaptureConsole(() => wizard.Step_MigrateToNew());
            Assert.Contains("Pushed Media (/sitecore/media library) to http://127.0.0.1:2", output);
            // The two default module items give the count 2.
            Assert.Contains("Pushed 2 item(s).", output);
        }

        [Fact]
        public async Task Step4RecyclesTheIdentityServerPoolAndRetriesOnce_ThenThrows()
        {
            // An empty CM secret makes the client-credentials login fail.
            var wizard = cli.CreateWizard("");
            var thrown = false;

            var output = await TestHost.CaptureConsole(async () =>
                thrown = await Assert.ThrowsAsync<Exception>(() => wizard.Step_MigrateFromLegacy()) is not null);

            Assert.True(thrown);
            // Split yields one more part than there are matches, so 3 parts mean two failed
            // logins: the first try and one retry.
            Assert.Equal(2, output.Split("Error: a client-credentials login").Length - 1);
            Assert.Contains("\"IdentityPool\" stopped", output);
            // The pool ends Started even though the step throws.
            Assert.Equal("Started", TestHost.PoolState(cli.IisState, "IdentityPool"));
        }
    }
}

/*
 * Tests startup behaviour: default settings written on first start and overridden by environment
 * variables, log file sizing, the exit code for an unknown step, step 1 downloading a nested zip
 * from a local HttpListener, and the contents of the package zip.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Migration.Core.Settings;
using Xunit;

namespace Migration.Core.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstStartWritesTheMigrationDefaults_AndVariablesReachTheWizard()
        {
            var root = TestHost.NewFolder();
            // A new container per call, so the second start reads the file the first one wrote.
            Wizard Start() => new ServiceCollection().AddApp(new AppEnvironment("Test", "Migration.Core.Tests", root, null))
                .BuildServiceProvider().GetRequiredService<Wizard>();

            Start();
            var written = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "appsettings.json")))!;
            Assert.Equal("MigrationClient", (string?)written["Migration"]!["General"]!["SitecoreCmClientId"]);
            Assert.Equal(2, written["Migration"]!["Content"]!["Serialization"]!["ModuleItems"]!.AsArray().Count);

            // The environment provider maps "__" to ":", so after the prefix this sets
            // Migration:General:SitecoreCmBaseUri.
            const string variable = "XMCLOUDMIGRATION_Migration__General__SitecoreCmBaseUri";
            Environment.SetEnvironmentVariable(variable, "http://cm.test");
            try
            {
                var settings = Start().Settings;
                Assert.Equal("http://cm.test", settings.General.SitecoreCmBaseUri);
                Assert.Equal(new MigrationSettingsSection().Content.Serialization.ModuleItems.Select(item => item.Path),
                    settings.Content.Serialization.ModuleItems.Select(item => item.Path));
            }
            finally
            {
                // Environment variables are process-wide, so it is cleared even when an assert
                // fails.
                Environment.SetEnvironmentVariable(variable, null);
            }
        }

        [Fact]
        public void WithoutASizeLimitSettingTheLogStaysInOneFile()
        {
            var root = TestHost.NewFolder();
            // An empty configuration supplies no log size limit setting.
            new AppEnvironment("Test", "Migration.Core.Tests", root, new ConfigurationBuilder().Build());

            Log.Warn(new string('x', 300));
            Log.Warn(new string('x', 300));

            // Two 300-character warnings still leave a single log file.
            Assert.Single(Directory.GetFiles(Path.Combine(root, "logs")));
        }

        [Fact]
        public async Task AnUnknownStepEndsWithExitCodeOne()
        {
            // "7" is not a step, so Main returns 1 and logs the step name.
            var output = await TestHost.CaptureConsole(async () => Assert.Equal(1, await Program.Main(["7"])));
            Assert.Contains("Unknown step: 7", output);
        }

        [Fact]
        public async Task Step1DownloadsTheModuleZipAndUnpacksItTwice()
        {
            // Port 0 lets the system pick a free port, which the listener below reuses after this
            // socket is stopped.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Serves exactly one request, whatever its path, then closes the response.
            var serving = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                // An outer zip holds package.zip, which holds the files/bin entry, so step 1 has
                // to unpack twice.
                var zip = Zip("package.zip", Zip("files/bin/Sitecore.DevEx.dll", [1, 2, 3]));
                await context.Response.OutputStream.WriteAsync(zip);
                context.Response.Close();
            });
            var wizard = TestHost.CreateWizard(new() { ["Content:SitecoreManagementServicesModuleZipFileUri"] = $"http://127.0.0.1:{port}/module.zip" });

            await wizard.Step_GetMigrationDependencies();
            // Awaiting the server task surfaces any exception thrown while serving.
            await serving;

            Assert.Equal([1, 2, 3], File.ReadAllBytes(TestHost.ProgramPath("temp/step_0001_part_0003/files/bin/Sitecore.DevEx.dll")));
        }

        [Fact]
        public async Task PackageHoldsTheHandlerAndTheCmLoginFile()
        {
            var wizard = TestHost.CreateWizard(new() { ["General:SitecoreCmBaseUri"] = "" });

            await wizard.Step_GenerateMigrationDependenciesPackageZipFile();

            using var zip = ZipFile.OpenRead(TestHost.ProgramPath("temp/Sitecore_ManagementServices.zip"));
            var entries = zip.Entries.Select(entry => entry.FullName).ToList();
            // Entries sit under files/ with the configured relative path, whose forward slashes
            // match zip entry names.
            Assert.Contains("files/" + wizard.Settings.General.SitecoreCmMigrationHandlerFileRelativePath, entries);
            Assert.Contains("files/" + wizard.Settings.General.SitecoreCmNonInteractiveLoginFileRelativePath, entries);
        }

        private static byte[] Zip(string entryName, byte[] content)
        {
            using var stream = new MemoryStream();
            // The archive is disposed before ToArray so its central directory is written; without
            // the inner block the bytes would not form a complete zip.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                using var entry = archive.CreateEntry(entryName).Open();
                entry.Write(content);
            }
            return stream.ToArray();
        }
    }
}

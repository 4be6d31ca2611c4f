using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

// The tests share the program folder's temp/, the environment and the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Migration.Core.Tests
{
    public static class TestHost
    {
        /// <summary>
        /// Computed once, on first use of TestHost, from the test output folder.
        /// </summary>
        public static string RepoRoot { get; } = FindRepoRoot();

        private static string FindRepoRoot()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up until a folder holds stubs; with no such ancestor, Parent becomes null and
            // reading FullName throws NullReferenceException.
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
            {
                folder = folder.Parent!;
            }
            return folder.FullName;
        }

        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call makes a fresh
            // folder; nothing here deletes it.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "migration-tests", Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// The Wizard as the program builds it, through AddApp, with the given "Migration:" settings.
        /// </summary>
        public static Wizard CreateWizard(Dictionary<string, string?> settings)
        {
            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(settings.ToDictionary(setting => "Migration:" + setting.Key, setting => setting.Value))
                .Build();
            // Each Wizard gets its own new folder, so tests don't see each other's files.
            var appEnv = new AppEnvironment("Test", "Migration.Core.Tests", NewFolder(), configuration);
            return new ServiceCollection().AddApp(appEnv).BuildServiceProvider().GetRequiredService<Wizard>();
        }

        /// <summary>
        /// Puts the IIS stand-ins on PATH with the given pools started; returns their state folder.
        /// </summary>
        public static string UseIisStandIn(params string[] pools)
        {
            var stateFolder = NewFolder();
            foreach (var pool in pools)
            {
                // One file per pool, named after it; PoolState trims the newline and reads
                // "Started".
                File.WriteAllText(Path.Combine(stateFolder, pool), "Started\n");
            }
            // Process-wide and overwritten on each call, so the latest state folder wins for every
            // later test.
            Environment.SetEnvironmentVariable("IIS_STUB_STATE_FOLDER", stateFolder);
            var iisFolder = Path.Combine(RepoRoot, "stubs", "iis");
            var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            // Keeps repeated calls from prepending the same folder again; PATH keeps it for the
            // rest of the run.
            if (!path.StartsWith(iisFolder))
            {
                Environment.SetEnvironmentVariable("PATH", iisFolder + Path.PathSeparator + path);
            }
            return stateFolder;
        }

        public static string PoolState(string stateFolder, string pool) => File.ReadAllText(Path.Combine(stateFolder, pool)).Trim();

        /// <summary>
        /// What the action writes to the console, where Log.Info writes too.
        /// </summary>
        public static async Task<string> CaptureConsole(Func<Task> action)
        {
            var original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                await action();
            }
            finally
            {
                // Restored even when the action throws, and the text is read only after that.
                Console.SetOut(original);
            }
            return writer.ToString();
        }

        /// <summary>
        /// Resolves against the test output folder, not RepoRoot.
        /// </summary>
        public static string ProgramPath(string relativePath) => Path.Combine(AppContext.BaseDirectory, relativePath);
    }
}

/*
 * Starts dotnet as a child process through ProcessWrapper, with a working folder and an argument
 * list built by RunDotnet, and hands the wrapper back so the caller can read its result.
 * SetupDotnetCli creates the local tool manifest and the package source that the local tool
 * install relies on, so it comes before SetupSitecoreCli in the same folder.
 */
using static Migration.Core.Services.IisService;

namespace Migration.Core.Services
{
    /// <summary>
    /// Runs dotnet and the serialization CLI, a local dotnet tool, in a working folder.
    /// </summary>
    public class TerminalService : BaseService
    {
        /// <summary>
        /// ArgumentList passes each value as its own argument, so spaces in paths or secrets need
        /// no quoting; a null becomes an empty argument and keeps the positions after it.
        /// </summary>
        private static ProcessWrapper RunDotnet(string workingFolderPath, params string[] arguments)
        {
            var p = new ProcessWrapper();
            var process = p.CliProcess;
            process.StartInfo.WorkingDirectory = workingFolderPath;
            process.StartInfo.FileName = "dotnet";
            foreach (var argument in arguments)
            {
                process.StartInfo.ArgumentList.Add(argument ?? string.Empty);
            }
            p.StartProcess();
            return p;
        }

        /// <summary>
        /// An empty WorkingDirectory starts the process in the current process's folder.
        /// </summary>
        public ProcessWrapper GetDotnetCliVersion() => RunDotnet(string.Empty, "--version");

        /// <summary>
        /// Creates a tool manifest and a nuget.config that holds the CLI's package source.
        /// </summary>
        public ProcessWrapper SetupDotnetCli(string workingFolderPath, string nuGetSource)
        {
            // The wrappers of these two runs are discarded and only the source run is returned;
            // --force replaces an existing manifest or nuget.config.
            RunDotnet(workingFolderPath, "new", "tool-manifest", "--force");
            RunDotnet(workingFolderPath, "new", "nugetconfig", "--force");
            return RunDotnet(workingFolderPath, "nuget", "add", "source", nuGetSource, "--name", "SitecoreCli", "--configfile", "nuget.config");
        }

        public ProcessWrapper SetupSitecoreCli(string workingFolderPath, string version)
            => RunDotnet(workingFolderPath, "tool", "install", "Sitecore.CLI", "--local", "--version", version);

        /// <summary>
        /// The -n name labels this login; pull and push below take the same -n name.
        /// </summary>
        public ProcessWrapper AutoLoginSitecoreCli(string workingFolderPath, string environmentName, string cmUri, string identityServerUri, string clientId, string clientSecret)
            => RunDotnet(workingFolderPath, "sitecore", "login", "--client-credentials", "true", "-n", environmentName,
                "--cm", cmUri, "--auth", identityServerUri, "--client-id", clientId, "--client-secret", clientSecret);

        /// <summary>
        /// Adds the monitoring host and audience that the other login leaves out.
        /// </summary>
        public ProcessWrapper XmcAutoLoginSitecoreCli(string workingFolderPath, string environmentName, string cmUri, string monitoringHostUri, string authorityUri, string audienceUri, string clientId, string clientSecret)
            => RunDotnet(workingFolderPath, "sitecore", "login", "--client-credentials", "true", "-n", environmentName,
                "--cm", cmUri, "--monitoring-host", monitoringHostUri, "--auth", authorityUri, "--audience", audienceUri,
                "--client-id", clientId, "--client-secret", clientSecret);

        public ProcessWrapper PullSitecoreCliSerialization(string workingFolderPath, string environmentName)
            => RunDotnet(workingFolderPath, "sitecore", "ser", "pull", "-n", environmentName);

        public ProcessWrapper PushSitecoreCliSerialization(string workingFolderPath, string environmentName)
            => RunDotnet(workingFolderPath, "sitecore", "ser", "push", "-n", environmentName);
    }
}

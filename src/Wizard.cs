/*
 * Runs a Sitecore content migration as public step methods that a caller invokes in order. Each
 * step logs a banner, prepares a temp working folder and calls the file, HTTP, terminal, content
 * and IIS services held in properties. Steps pass work to each other through fixed temp folders:
 * step 1 fills temp/step_0001_part_0003, step 2 copies from it, steps 4 and 5 each copy the folder
 * of the step before, and step 6 reads temp/step_0002 to find what step 2 installed. Site files
 * are written or deleted only while the matching application pool is stopped, and most steps read
 * Settings directly.
 */
using Migration.Core.Services;
using Migration.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Migration.Core
{
    /// <summary>
    /// Holds the settings and the five services as public settable properties, so a caller can
    /// replace any of them before running a step.
    /// </summary>
    public class Wizard
    {
        /// <summary>
        /// Read by most steps for site folders, pool names, base URIs and client credentials. It is
        /// null until a constructor or caller sets it.
        /// </summary>
        public Settings.MigrationSettingsSection Settings { get; set; }

        public FileService SvcFile { get; set; }

        public HttpService SvcHttp { get; set; }

        public TerminalService SvcTerminal { get; set; }

        public ContentService SvcContent { get; set; }

        public IisService SvcIis { get; set; }

        /// <summary>
        /// Creates a fresh instance of each service and leaves Settings at its default. A caller
        /// must assign Settings before running any step that reads it.
        /// </summary>
        public Wizard()
        {
            Settings = default;
            SvcFile = new FileService();
            SvcContent = new ContentService();
            SvcHttp = new HttpService();
            SvcTerminal = new TerminalService();
            SvcIis = new IisService();
        }

        /// <summary>
        /// Chains to the parameterless constructor to get the default services, then stores the
        /// given settings.
        /// </summary>
        public Wizard(
            Settings.MigrationSettingsSection settings
        ) : this()
        {
            Settings = settings;
        }

        /// <summary>
        /// Takes every dependency from the caller and does not chain to the parameterless
        /// constructor, so no default service is created and a null argument stays null.
        /// </summary>
        public Wizard(
            Settings.MigrationSettingsSection settings,
            FileService fileService,
            ContentService contentService,
            HttpService httpService,
            TerminalService terminalService,
            IisService iisService
        )
        {
            Settings = settings;
            SvcFile = fileService;
            SvcContent = contentService;
            SvcHttp = httpService;
            SvcTerminal = terminalService;
            SvcIis = iisService;
        }

        /// <summary>
        /// Only writes a start banner. Awaiting a completed task keeps the async signature without
        /// doing any work.
        /// </summary>
        public async Task WizardStart()
        {
            Log.Info("");
            Log.Info("Wizard Start");
            Log.Info("");

            await Task.CompletedTask;
        }

        /// <summary>
        /// Only writes an end banner; it does no cleanup.
        /// </summary>
        public async Task WizardEnd()
        {
            Log.Info("");
            Log.Info("Wizard End");

            await Task.CompletedTask;
        }

        // get_migration_dependencies
        public async Task Step_GetMigrationDependencies(string stepId = "1")
        {
            // Downloads the management services zip and unpacks it twice. The outer archive goes
            // to temp/step_0001_part_0002, and its inner package.zip goes to
            // temp/step_0001_part_0003, whose files folder step 2 installs. When the URI setting
            // is empty, nothing is downloaded or deleted, and part_0003 keeps whatever an earlier
            // run or the package generation step left there.
            Log.Info("");
            Log.Info("================================================================================");
            Log.Info("Step " + stepId + " Begin: Get Migration Dependencies for Sitecore CM Instance");
            Log.Info("--------------------------------------------------------------------------------");
            Log.Info("");

            // handle your required downloads here
            var downloadDirectFileUri = Settings.Content.SitecoreManagementServicesModuleZipFileUri;
            Log.Info("Variable downloadDirectFileUri: " + downloadDirectFileUri);
            if (string.IsNullOrWhiteSpace(downloadDirectFileUri))
            {
                Log.Info("");
                Log.Info($"Step {stepId}: Skipped download because {nameof(Settings.Content.SitecoreManagementServicesModuleZipFileUri)} is empty.");
                Log.Info("");
            }
            else
            {
                // Each target folder is deleted before it is filled, so files from an earlier run
                // cannot mix with the new download or extraction.
                SvcFile.DeleteFolder("temp/step_0001_part_0001");
                var downloadFilePath = await SvcHttp.GetFile(downloadDirectFileUri, "Sitecore_ManagementServices.zip", "temp/step_0001_part_0001");
                Log.Info("Variable downloadFilePath: " + downloadFilePath);

                // extract into a temp folder
                SvcFile.DeleteFolder("temp/step_0001_part_0002");
                SvcFile.GetFilesAndFoldersFromZip(downloadFilePath, "temp/step_0001_part_0002");

                // extract again into a temp folder because serialization depencencies zip is often packaged within another zip file
                SvcFile.DeleteFolder("temp/step_0001_part_0003");
                // The inner archive path is fixed, so this step depends on the outer zip holding
                // package.zip at its root.
                SvcFile.GetFilesAndFoldersFromZip("temp/step_0001_part_0002/package.zip", "temp/step_0001_part_0003");
            }

            Log.Info("");
            Log.Info("--------------------------------------------------------------------------------");
            Log.Info("Step " + stepId + " End");
            Log.Info("================================================================================");
            Log.Info("");
        }

        // install_migration_dependencies
        public async Task Step_InstallMigrationDependencies(string stepId = "2")
        {
            // Copies temp/step_0001_part_0003/files into temp/step_0002, then copies that folder
            // into the CM site unless bin/Sitecore.DevEx.dll already exists there. The presence of
            // that file is taken to mean the dependencies are installed. temp/step_0002 is left in
            // place, because step 6 reads it to decide which site files to delete.
            Log.Info("");
            Log.Info("================================================================================");
            Log.Info("Step " + stepId + " Begin: Install Migration Dependencies On Sitecore CM Instance");
            Log.Info("--------------------------------------------------------------------------------");
            Log.Info("");

            // prepare the files on a temp folder
            SvcFile.DeleteFolder("temp/step_0002");
            SvcFile.CopyFilesAndFolders("temp/step_0001_part_0003/files", "temp/step_0002");

            // An empty or whitespace folder path stops the step with an exception before any site
            // file is touched.
            string workingFolderPath = SvcFile.GetFolderPath("temp/step_0002");
            Log.Info("Variable workingFolderPath: " + workingFolderPath);
            if (string.IsNullOrWhiteSpace(workingFolderPath))
            {
                throw new ArgumentException("workingFolderPath");
            }

            string sitecoreCmInstanceFolderPath = SvcFile.GetFolderPath(Settings.General.SitecoreCmIisSiteFolderPath);
            Log.Info("Variable sitecoreCmInstanceFolderPath: " + sitecoreCmInstanceFolderPath);
            if (string.IsNullOrWhiteSpace(sitecoreCmInstanceFolderPath))
            {
                throw new ArgumentException(nameof(Settings.General.SitecoreCmIisSiteFolderPath));
            }

            // The version is only logged; nothing in this step branches on it.
            var sitecoreCmInstanceVersion = SvcContent.GetSitecoreVersion(sitecoreCmInstanceFolderPath);
            Log.Info("Variable sitecoreCmInstanceVersion: " + sitecoreCmInstanceVersion);

            // copy to the main application
            if (string.IsNullOrWhiteSpace(Settings.Content.SitecoreManagementServicesModuleZipFileUri))
            {
                Log.Info("");
                Log.Info($"Step {stepId}: Skipped copy because {nameof(Settings.Content.SitecoreManagementServicesModuleZipFileUri)} is empty.");
                Log.Info("");
            }
            else
            {
                var sitecoreCmInstanceDependencyFilePath = SvcFile.CombinePaths(sitecoreCmInstanceFolderPath, "bin", "Sitecore.DevEx.dll");
                Log.Info("Variable sitecoreCmInstanceDependencyFilePath: " + sitecoreCmInstanceDependencyFilePath);

                // This check makes the step repeatable. A second run finds the dll and leaves both
                // the site and its application pool untouched.
                if (!SvcFile.HasFile(sitecoreCmInstanceDependencyFilePath))
                {
                    Log.Info("");
                    // Stops the pool so the site does not hold the files being replaced while the
                    // copy runs. The pool is started again straight after, also when the copy
                    // throws.
                    Log.Info(SvcIis.StopApplicationPool(workingFolderPath, Settings.General.SitecoreCmIisApplicationPoolName).ToProcessString().RemoveBreaks());
                    Log.Info("");

                    try
                    {
                        SvcFile.CopyFilesAndFolders("temp/step_0002", sitecoreCmInstanceFolderPath);
                    }
                    finally
                    {
                        Log.Info("");
                        Log.Info(SvcIis.StartApplicationPool(workingFolderPath, Settings.General.SitecoreCmIisApplicationPoolName).ToProcessString().RemoveBreaks());
                    }
                    Log.Info("");
                }
                else
                {
                    Log.Info("");
                    Log.Info($"Step {stepId}: Skipped copy because {sitecoreCmInstanceDependencyFilePath} file exists.");
                    Log.Info("");
                }
            }

            Log.Info("");
            Log.Info("--------------------------------------------------------------------------------");
            Log.Info("Step " + stepId + " End");
            Log.Info("================================================================================");
            Log.Info("");

            await Task.CompletedTask;
        }

        // setup_cli
        public async Task Step_SetupCli(string stepId = "3")
        {
            // Creates a new temp/step_0003 folder, sets up the dotnet tooling there with the
            // configured NuGet source, then installs the configured CLI version into it. Step 4
            // copies this folder as its starting point, so this step must run first.
            Log.Info("");
            Log.Info("================================================================================");
            Log.Info("Step " + stepId + " Begin: Setup Sitecore CLI");
            Log.Info("--------------------------------------------------------------------------------");
            Log.Info("");

            // prepare a temporary folder for setting up cli
            SvcFile.DeleteFolder("temp/step_0003");
            string workingFolderPath = SvcFile.CreateFolder("temp/step_0003", "");
            Log.Info("Variable workingFolderPath: " + workingFolderPath);
            if (string.IsNullOrWhiteSpace(workingFolderPath))
            {
                throw new ArgumentException("workingFolderPath");
            }

            // The dotnet version output is flattened with RemoveBreaks and only logged. The NuGet
            // source is checked before it is used.
            var dotnetCliVersion = SvcTerminal.GetDotnetCliVersion().ToProcessString().RemoveBreaks();
            var sitecoreCliNuGetSourceValue = Settings.General.SitecoreCliNuGetSourceValue;
            Log.Info("Variable dotnetCliVersion: " + dotnetCliVersion);
            Log.Info("Variable sitecoreCliNuGetSourceValue: " + sitecoreCliNuGetSourceValue);
            if (string.IsNullOrWhiteSpace(sitecoreCliNuGetSourceValue))
            {
                throw new ArgumentException(nameof(Settings.General.SitecoreCliNuGetSourceValue));
            }
            SvcTerminal.SetupDotnetCli(workingFolderPath, sitecoreCliNuGetSourceValue);

            // setup cli
            var sitecoreCliVersion = Settings.General.SitecoreCliVersion;
            Log.Info("Variable sitecoreCliVersion: " + sitecoreCliVersion);
            SvcTerminal.SetupSitecoreCli(workingFolderPath, sitecoreCliVersion);

            Log.Info("");
            Log.Info("--------------------------------------------------------------------------------");
            Log.Info("Step " + stepId + " End");
            Log.Info("================================================================================");
            Log.Info("");

            await Task.CompletedTask;
        }

        // setup non-interactive client login for legacy
        public async Task Step_SetupNonInteractiveClientLoginForLegacy(string stepId = "3.1", string workingFolderRelativePath = "temp/migration_dependencies", string sourceFolderRelativePath = "Dependencies/Source")
        {
            // Copies a source dependencies folder into the working folder. It then installs the
            // working folder's ContentManagement subfolder into the CM site and its IdentityServer
            // subfolder into the identity server site, but each only when that site's
            // non-interactive login file is missing. The two sites are checked and updated
            // independently, each behind its own pool stop and a start in a finally block.
            Log.Info("");
            Log.Info("================================================================================");
            Log.Info("Step " + stepId + " Begin: Setup non-interactive client login for CLI");
            Log.Info("--------------------------------------------------------------------------------");
            Log.Info("");

            // Both relative paths are checked before the working folder is deleted, so a bad
            // argument leaves the existing folder as it was.
            Log.Info("Variable workingFolderPath: " + workingFolderRelativePath);
            if (string.IsNullOrWhiteSpace(workingFolderRelativePath))
            {
                throw new ArgumentException(nameof(workingFolderRelativePath));
            }

            Log.Info("Variable sourceFolderRelativePath: " + sourceFolderRelativePath);
            if (string.IsNullOrWhiteSpace(sourceFolderRelativePath))
            {
                throw new ArgumentException(nameof(sourceFolderRelativePath));
            }

            // prepare folder
            SvcFile.DeleteFolder(workingFolderRelativePath);
            SvcFile.CopyFilesAndFolders(sourceFolderRelativePath, workingFolderRelativePath);

            // The null-coalescing throw reacts only to a null result; an empty string passes
            // through here.
            var workingFolderPath = SvcFile.GetFolderPath(workingFolderRelativePath) ?? throw new ArgumentException(nameof(workingFolderRelativePath));

            var sitecoreCmSiteFolderPath = SvcFile.GetFolderPath(Settings.General.SitecoreCmIisSiteFolderPath);
            Log.Info("Variable sitecoreCmSiteFolderPath: " + sitecoreCmSiteFolderPath);
            if (string.IsNullOrWhiteSpace(sitecoreCmSiteFolderPath))
            {
                throw new ArgumentException(nameof(Settings.General.SitecoreCmIisSiteFolderPath));
            }
            // The login file path is built from the site folder setting as configured. Whether
            // that file exists decides whether the copy below runs.
            var sitecoreCmConfigFilePath = SvcFile.CombinePaths(Settings.General.SitecoreCmIisSiteFolderPath, Settings.General.SitecoreCmNonInteractiveLoginFileRelativePath);
            Log.Info("Variable sitecoreCmConfigFilePath: " + sitecoreCmConfigFilePath);
            if (!SvcFile.HasFile(sitecoreCmConfigFilePath))
            {
                Log.Info("");
                Log.Info(SvcIis.StopApplicationPool(workingFolderPath, Settings.General.SitecoreCmIisApplicationPoolName).ToProcessString().RemoveBreaks());
                Log.Info("");

                var sitecoreCmSourceDependenciesFolderPath = SvcFile.CombinePaths(workingFolderPath, "ContentManagement");
                try
                {
                    SvcFile.CopyFilesAndFolders(sitecoreCmSourceDependenciesFolderPath, sitecoreCmSiteFolderPath);
                }
                finally
                {
                    Log.Info("");
                    Log.Info(SvcIis.StartApplicationPool(workingFolderPath, Settings.General.SitecoreCmIisApplicationPoolName).ToProcessString().RemoveBreaks());
                }
                Log.Info("");
            }
            else
            {
                Log.Info("");
                Log.Info($"Step {stepId}: Skipped copy because {sitecoreCmConfigFilePath} file exists.");
                Log.Info("");
            }

            // Follows the same pattern as the CM site, using the identity server folder, login
            // file setting and application pool.
            var sitecoreIdentityServerFolderPath = SvcFile.GetFolderPath(Settings.General.SitecoreIdentityServerIisSiteFolderPath);
            Log.Info("Variable sitecoreIdentityServerFolderPath: " + sitecoreIdentityServerFolderPath);
            if (string.IsNullOrWhiteSpace(sitecoreIdentityServerFolderPath))
            {
                throw new ArgumentException(nameof(Settings.General.SitecoreIdentityServerIisSiteFolderPath));
            }
            var sitecoreIdentityServerConfigFilePath = SvcFile.CombinePaths(Settings.General.SitecoreIdentityServerIisSiteFolderPath, Settings.General.SitecoreIdentityServerNonInteractiveLoginFileRelativePath);
            Log.Info("Variable sitecoreIdentityServerConfigFilePath: " + sitecoreIdentityServerConfigFilePath);
            if (!SvcFile.HasFile(sitecoreIdentityServerConfigFilePath))
            {
                Log.Info("");
                Log.Info(SvcIis.StopApplicationPool(workingFolderPath, Settings.General.SitecoreIdentityServerIisApplicationPoolName).ToProcessString().RemoveBreaks());
                Log.Info("");

                var sitecoreIdentityServerSourceDependenciesFolderPath = SvcFile.CombinePaths(workingFolderPath, "IdentityServer");
                try
                {
                    SvcFile.CopyFilesAndFolders(sitecoreIdentityServerSourceDependenciesFolderPath, sitecoreIdentityServerFolderPath);
                }
                finally
                {
                    Log.Info("");
                    Log.Info(SvcIis.StartApplicationPool(workingFolderPath, Settings.General.SitecoreIdentityServerIisApplicationPoolName).ToProcessString().RemoveBreaks());
                }
                Log.Info("");
            }
            else
            {
                Log.Info("");
                Log.Info($"Step {stepId}: Skipped copy because {sitecoreIdentityServerConfigFilePath} file exists.");
                Log.Info("");
            }

            Log.Info("");
            Log.Info("--------------------------------------------------------------------------------");
            Log.Info("Step " + stepId + " End");
            Log.Info("================================================================================");
            Log.Info("");

            await Task.CompletedTask;
        }

        // migrate_content_and_media_from_xm_legacy
        public virtual async Task<bool> Step_MigrateFromLegacy(string stepId = "4")
        {
            // Starts from a copy of temp/step_0003 in temp/step_0004 and warms up the CM login
            // page. It writes sitecore.json and a module file under src, logs the CLI into the
            // on-premise CM with client credentials, and pulls serialized content into the working
            // folder. It returns true whenever it reaches the end; failures surface as exceptions.
            // The method is virtual, so a subclass can replace the whole step.
            Log.Info("");
            Log.Info("================================================================================");
            Log.Info("Step " + stepId + " Begin: Migrate from XM Legacy using Sitecore Content Serialization (SCS)");
            Log.Info("--------------------------------------------------------------------------------");
            Log.Info("");

            // prepare a temporary folder
            SvcFile.DeleteFolder("temp/step_0004");
            SvcFile.CopyFilesAndFolders("temp/step_0003", "temp/step_0004");

            string workingFolderPath = SvcFile.GetFolderPath("temp/step_0004");
            Log.Info("Variable workingFolderPath: " + workingFolderPath);
            if (string.IsNullOrWhiteSpace(workingFolderPath))
            {
                throw new ArgumentException("workingFolderPath");
            }

            //// run http warmup
            Log.Info("Configuration Settings.General.SitecoreCmBaseUri: " + Settings.General.SitecoreCmBaseUri);
            // The base URI is needed for both the warmup address and the CLI login, so it is
            // checked before either is used.
            if (string.IsNullOrWhiteSpace(Settings.General.SitecoreCmBaseUri))
            {
                throw new ArgumentException(nameof(Settings.General.SitecoreCmBaseUri));
            }

            var sitecoreCmInstanceUri = SvcHttp.CombineUriToString(Settings.General.SitecoreCmBaseUri, "/sitecore/login");
            Log.Info("Variable sitecoreCmInstanceUri: " + sitecoreCmInstanceUri);

            // The warmup result is only logged; a false result does not stop the step.
            if (await SvcHttp.Warmup(sitecoreCmInstanceUri))
            {
                Log.Info("Method SvcHttp.Warmup(sitecoreCmInstanceUri): " + "true");
            }
            else
            {
                Log.Info("Method SvcHttp.Warmup(sitecoreCmInstanceUri): " + "false");
            }

            // setup sitecore.json
            SvcContent.SetupSitecoreJsonFile(workingFolderPath, Settings.Content.Serialization.SerializationFolderName, "src");

            var scsFolderPath = SvcFile.CreateFolder("src", workingFolderPath);

            SvcContent.CreateSerializationModuleJsonFile(scsFolderPath, Settings.Content.Serialization.ModuleName, Settings.Content.Serialization.ModuleItems, Settings.Content.Serialization.ModuleNamespace);

            Log.Info("");

            // login to cli
            var autoLoginSitecoreCli = SvcTerminal.AutoLoginSitecoreCli(
                workingFolderPath,
                "OnPremise",
                Settings.General.SitecoreCmBaseUri,
                Settings.General.SitecoreIdentityServerBaseUri,
                Settings.General.SitecoreCmClientId,
                Settings.General.SitecoreCmClientSecret
            );

            // The check is a case-insensitive text match on the output. For example, output
            // containing "Invalid client" counts as a failure and triggers the recovery path
            // below.
            if (autoLoginSitecoreCli.ToProcessString().Contains("error", StringComparison.OrdinalIgnoreCase) || autoLoginSitecoreCli.ToProcessString().Contains("invalid", StringComparison.OrdinalIgnoreCase))
            {
                Log.Error(autoLoginSitecoreCli.ToProcessString());

                // The recovery stops the identity server pool, waits, starts the pool again and
                // repeats the same login. A second failure throws, which ends the step before any
                // content is pulled.
                Log.Info("Retry by recycling your IIS Application Pool (" + Settings.General.SitecoreIdentityServerIisSiteFolderPath + ") and running Sitecore CLI login command.");
                Log.Info("");

                // recycle sitecore identity server app pool
                Log.Info(SvcIis.StopApplicationPool(workingFolderPath, Settings.General.SitecoreIdentityServerIisApplicationPoolName).ToProcessString().RemoveBreaks());
                Log.Info("");

                // Waits 3000 ms between the stop and the start of the identity server pool.
                await Task.Delay(3000);

                Log.Info("");
                Log.Info(SvcIis.StartApplicationPool(workingFolderPath, Settings.General.SitecoreIdentityServerIisApplicationPoolName).ToProcessString().RemoveBreaks());
                Log.Info("");

                autoLoginSitecoreCli = SvcTerminal.AutoLoginSitecoreCli(
                    workingFolderPath,
                    "OnPremise",
                    Settings.General.SitecoreCmBaseUri,
                    Settings.General.SitecoreIdentityServerBaseUri,
                    Settings.General.SitecoreCmClientId,
                    Settings.General.SitecoreCmClientSecret
                );

                if (autoLoginSitecoreCli.ToProcessString().Contains("error", StringComparison.OrdinalIgnoreCase) || autoLoginSitecoreCli.ToProcessString().Contains("invalid", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Error(autoLoginSitecoreCli.ToProcessString());

                    throw new Exception("Please recycle your IIS Application Pool (" + Settings.General.SitecoreIdentityServerIisSiteFolderPath + ") and try again.");
                }
            }
            else
            {
                Log.Info(autoLoginSitecoreCli.ToProcessString());
            }

            Log.Info("");
            Log.Info("Content and Media migration from XM Legacy system in progress...");
            Log.Info("");

            // The pull's output is logged but not checked, so the step still returns true when the
            // output reports a problem.
            Log.Info(SvcTerminal.PullSitecoreCliSerialization(workingFolderPath, "OnPremise").ToProcessString());

            Log.Info("--------------------------------------------------------------------------------");
            Log.Info("Step " + stepId + " End");
            Log.Info("================================================================================");
            Log.Info("");

            return true;
        }

        // migrate_content_and_media_to_new
        public virtual async Task Step_MigrateToNew(string stepId = "5")
        {
            // Copies temp/step_0004, which holds the CLI setup and the pulled serialization, into
            // temp/step_0005. It then logs into the configured XM Cloud environment and pushes the
            // serialized content there. Unlike step 4, the login output is only logged and never
            // checked, so the push runs even when the login fails.
            Log.Info("");
            Log.Info("================================================================================");
            Log.Info("Step " + stepId + " Begin: Migrate to XM Cloud using Sitecore Content Serialization (SCS)");
            Log.Info("--------------------------------------------------------------------------------");
            Log.Info("");

            // prepare a temporary folder
            SvcFile.DeleteFolder("temp/step_0005");
            // This copy is what carries the pulled content from step 4, so step 4 must have
            // completed first.
            SvcFile.CopyFilesAndFolders("temp/step_0004", "temp/step_0005");

            string workingFolderPath = SvcFile.GetFolderPath("temp/step_0005");
            Log.Info("Variable workingFolderPath: " + workingFolderPath);
            if (string.IsNullOrWhiteSpace(workingFolderPath))
            {
                throw new ArgumentException("workingFolderPath");
            }

            // login to cli
            Log.Info(SvcTerminal.XmcAutoLoginSitecoreCli(
                workingFolderPath,
                Settings.General.SitecoreXmCloudEnvironmentName,
                Settings.General.SitecoreXmCloudCmBaseUri,
                Settings.General.SitecoreXmCloudMonitoringHostUri,
                Settings.General.SitecoreXmCloudAuthorityUri,
                Settings.General.SitecoreXmCloudAudienceUri,
                Settings.General.SitecoreXmCloudClientId,
                Settings.General.SitecoreXmCloudClientSecret
            ).ToProcessString());

            Log.Info("");
            Log.Info("Content and Media migration to XM Cloud instance in progress...");
            Log.Info("");

            Log.Info(SvcTerminal.PushSitecoreCliSerialization(workingFolderPath, Settings.General.SitecoreXmCloudEnvironmentName).ToProcessString());

            Log.Info("");
            Log.Info("");
            Log.Info("--------------------------------------------------------------------------------");
            Log.Info("Step " + stepId + " End");
            Log.Info("================================================================================");
            Log.Info("");

            await Task.CompletedTask;
        }

        // clean_migration_dependencies
        public async Task Step_DeleteMigrationDependencies(string stepId = "6")
        {
            // Removes what earlier steps placed into the sites. It stops both pools, then deletes
            // every file listed under temp/step_0002 from the same place under the CM site, along
            // with the migration handler and both login files. It then deletes the empty folders
            // under App_Config, starts the pools again with the identity server first, and warms
            // up the CM login page.
            Log.Info("");
            Log.Info("================================================================================");
            Log.Info("Step " + stepId + " Begin: Delete Migration Dependencies from Sitecore CM Instance");
            Log.Info("--------------------------------------------------------------------------------");
            Log.Info("");

            // prepare the files on a temp folder
            SvcFile.DeleteFolder("temp/step_0006");
            string workingFolderPath = SvcFile.CreateFolder("temp/step_0006", "");
            Log.Info("Variable workingFolderPath: " + workingFolderPath);
            if (string.IsNullOrWhiteSpace(workingFolderPath))
            {
                throw new ArgumentException("workingFolderPath");
            }

            // stop app pools
            Log.Info("");
            Log.Info(SvcIis.StopApplicationPool(workingFolderPath, Settings.General.SitecoreCmIisApplicationPoolName).ToProcessString().RemoveBreaks());
            Log.Info("");
            Log.Info("");
            Log.Info(SvcIis.StopApplicationPool(workingFolderPath, Settings.General.SitecoreIdentityServerIisApplicationPoolName).ToProcessString().RemoveBreaks());
            Log.Info("");

            // temp/step_0002 serves as the record of what step 2 copied into the site, so that
            // folder must still exist when this step runs.
            var tempStep0002FolderPath = SvcFile.GetFolderPath("temp/step_0002");
            Log.Info("Variable tempStep0002FolderPath: " + tempStep0002FolderPath);
            if (string.IsNullOrWhiteSpace(tempStep0002FolderPath))
            {
                throw new ArgumentException("tempStep0002FolderPath");
            }

            var sitecoreCmInstanceFolderPath = SvcFile.GetFolderPath(Settings.General.SitecoreCmIisSiteFolderPath);
            Log.Info("Variable sitecoreCmInstanceFolderPath: " + sitecoreCmInstanceFolderPath);
            if (string.IsNullOrWhiteSpace(sitecoreCmInstanceFolderPath))
            {
                throw new ArgumentException(nameof(Settings.General.SitecoreCmIisSiteFolderPath));
            }

            // remove files and folders
            if (sitecoreCmInstanceFolderPath != default)
            {
                var sitecoreFileAbsolutePaths = new List<string>();

                // common files that needs removing
                var tempFileRelativePaths = SvcFile.GetFilePaths(tempStep0002FolderPath);

                Log.Info("");
                for (int i = 0; i < tempFileRelativePaths.Length; i++)
                {
                    Log.Info($"Variable tempFileRelativePaths[{i}]: {tempFileRelativePaths[i]}");
                    sitecoreFileAbsolutePaths.Add(SvcFile.CombinePaths(sitecoreCmInstanceFolderPath, tempFileRelativePaths[i]));
                }

                // source files that needs removing
                sitecoreFileAbsolutePaths.Add(SvcFile.CombinePaths(Settings.General.SitecoreCmIisSiteFolderPath, Settings.General.SitecoreCmMigrationHandlerFileRelativePath));
                sitecoreFileAbsolutePaths.Add(SvcFile.CombinePaths(Settings.General.SitecoreCmIisSiteFolderPath, Settings.General.SitecoreCmNonInteractiveLoginFileRelativePath));
                sitecoreFileAbsolutePaths.Add(SvcFile.CombinePaths(Settings.General.SitecoreIdentityServerIisSiteFolderPath, Settings.General.SitecoreIdentityServerNonInteractiveLoginFileRelativePath));

                Log.Info("");
                for (int i = 0; i < sitecoreFileAbsolutePaths.Count; i++)
                {
                    Log.Info($"Variable sitecoreFileAbsolutePaths[{i}]: {sitecoreFileAbsolutePaths[i]}");
                    // Every collected path goes through DeleteFile, including files that earlier
                    // runs may already have removed.
                    SvcFile.DeleteFile(sitecoreFileAbsolutePaths[i]);
                }

                // empty folders that needs removing
                var sitecoreEmptyFolderAbsolutePaths = SvcFile.GetEmptyFolderPaths(SvcFile.CombinePaths(sitecoreCmInstanceFolderPath, "App_Config"));

                Log.Info("");
                for (int i = 0; i < sitecoreEmptyFolderAbsolutePaths.Length; i++)
                {
                    Log.Info($"Variable sitecoreEmptyFolderAbsolutePaths[{i}]: {sitecoreEmptyFolderAbsolutePaths[i]}");
                    SvcFile.DeleteFolder(sitecoreEmptyFolderAbsolutePaths[i]);
                }
            }

            // start app pools
            Log.Info("");
            // The identity server pool is started before the CM pool, reversing the order in which
            // they were stopped.
            Log.Info(SvcIis.StartApplicationPool(workingFolderPath, Settings.General.SitecoreIdentityServerIisApplicationPoolName).ToProcessString().RemoveBreaks());
            Log.Info("");
            Log.Info("");
            Log.Info(SvcIis.StartApplicationPool(workingFolderPath, Settings.General.SitecoreCmIisApplicationPoolName).ToProcessString().RemoveBreaks());
            Log.Info("");

            //// run http warmup
            var sitecoreCmInstanceUri = SvcHttp.CombineUriToString(Settings.General.SitecoreCmBaseUri, "/sitecore/login");
            Log.Info("Variable sitecoreCmInstanceUri: " + sitecoreCmInstanceUri);

            if (await SvcHttp.Warmup(sitecoreCmInstanceUri))
            {
                Log.Info("Method SvcHttp.Warmup(sitecoreCmInstanceUri): " + "true");
            }
            else
            {
                Log.Info("Method SvcHttp.Warmup(sitecoreCmInstanceUri): " + "false");
            }

            Log.Info("");
            Log.Info("--------------------------------------------------------------------------------");
            Log.Info("Step " + stepId + " End");
            Log.Info("================================================================================");
            Log.Info("");

            await Task.CompletedTask;
        }

        // step_0001_part_0003
        public async Task Step_GenerateMigrationDependenciesPackageZipFile(string stepId = "")
        {
            // Builds the package tree in temp/step_0001_part_0003/files. It creates
            // App_Config/Include there, copies Handlers into files and CMConfigInclude into
            // App_Config/Include. Then it copies the whole part_0003 folder to a staging folder
            // and zips that into temp/Sitecore_ManagementServices.zip. No folder is deleted before
            // writing, and part_0003 is the same folder step 2 reads from.
            Log.Info("");
            Log.Info("================================================================================");
            Log.Info("Step " + stepId + " Begin: Generate Migration Dependencies Package File ");
            Log.Info("--------------------------------------------------------------------------------");
            Log.Info("");

            // The Include folder is created first so the configuration copy below has a target.
            SvcFile.CreateFolder(@"Include", @"temp/step_0001_part_0003/files/App_Config");

            // files
            SvcFile.CopyFilesAndFolders(@"Handlers", @"temp/step_0001_part_0003/files");
            SvcFile.CopyFilesAndFolders(@"OnPremFiles/CMConfigInclude", @"temp/step_0001_part_0003/files/App_Config/Include");

            // compress files
            SvcFile.CopyFilesAndFolders(@"temp/step_0001_part_0003", @"temp/step_0001_part_00004");

            // Zip errors are logged and thrown on, so the caller knows the zip was not written.
            try
            {
                SvcFile.GenerateFilesAndFoldersToZip(@"temp/step_0001_part_00004", @"temp/Sitecore_ManagementServices.zip");
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                throw;
            }

            await Task.CompletedTask;
        }

        public async Task InstallMigrationDependencyHandler(
            string workingFolderRelativePath = "temp/migration_dependencies",
            string sourceFileRelativePath = @"Dependencies/Source/ContentManagementHandlers/sitecore/admin/MigrationHandler.ashx"
        )
        {

            // Places the migration handler into the CM site unless the file already exists at the
            // configured relative path. Both arguments are checked before the working folder is
            // deleted and recreated.
            Log.Info("Variable workingFolderRelativePath: " + workingFolderRelativePath);
            if (string.IsNullOrWhiteSpace(workingFolderRelativePath))
            {
                throw new ArgumentException(nameof(workingFolderRelativePath));
            }

            Log.Info("Variable sourceFileRelativePath: " + sourceFileRelativePath);
            if (string.IsNullOrWhiteSpace(sourceFileRelativePath))
            {
                throw new ArgumentException(nameof(sourceFileRelativePath));
            }

            // prepare folder
            SvcFile.DeleteFolder(workingFolderRelativePath);
            string workingFolderPath = SvcFile.CreateFolder(workingFolderRelativePath, "");

            var sitecoreCmSiteFolderPath = SvcFile.GetFolderPath(Settings.General.SitecoreCmIisSiteFolderPath);
            Log.Info("Variable sitecoreCmSiteFolderPath: " + sitecoreCmSiteFolderPath);
            if (string.IsNullOrWhiteSpace(sitecoreCmSiteFolderPath))
            {
                throw new ArgumentException(nameof(Settings.General.SitecoreCmIisSiteFolderPath));
            }

            // The existence of this file is the only thing that decides whether the handler is
            // installed.
            var sitecoreCmMigrationHandlerFilePath = SvcFile.CombinePaths(sitecoreCmSiteFolderPath, Settings.General.SitecoreCmMigrationHandlerFileRelativePath);
            Log.Info("Variable sitecoreCmMigrationHandlerFilePath: " + sitecoreCmMigrationHandlerFilePath);
            if (!SvcFile.HasFile(sitecoreCmMigrationHandlerFilePath))
            {
                // This path mirrors the site layout under ContentManagementHandlers. For example,
                // a relative path of sitecore/admin/MigrationHandler.ashx becomes
                // ContentManagementHandlers/sitecore/admin/MigrationHandler.ashx in the working
                // folder.
                var workingMigrationHandlerFilePath = SvcFile.CombinePaths(workingFolderPath, "ContentManagementHandlers", Settings.General.SitecoreCmMigrationHandlerFileRelativePath);
                Log.Info("Variable workingMigrationHandlerFilePath: " + workingMigrationHandlerFilePath);

                SvcFile.CopyFile(sourceFileRelativePath, workingMigrationHandlerFilePath, true, true);

                Log.Info("");
                Log.Info(SvcIis.StopApplicationPool(workingFolderPath, Settings.General.SitecoreCmIisApplicationPoolName).ToProcessString().RemoveBreaks());
                Log.Info("");

                var workingContentManagementHandlersFolderPath = SvcFile.CombinePaths(workingFolderPath, "ContentManagementHandlers");
                Log.Info("Variable workingContentManagementHandlersFolderPath: " + workingContentManagementHandlersFolderPath);

                try
                {
                    // Copying the whole ContentManagementHandlers folder places the handler at the
                    // same relative path under the site, which is the path checked above, so a
                    // later run skips the copy.
                    SvcFile.CopyFilesAndFolders(workingContentManagementHandlersFolderPath, sitecoreCmSiteFolderPath);
                }
                finally
                {
                    Log.Info("");
                    Log.Info(SvcIis.StartApplicationPool(workingFolderPath, Settings.General.SitecoreCmIisApplicationPoolName).ToProcessString().RemoveBreaks());
                }
                Log.Info("");
            }
            else
            {
                Log.Info("");
                Log.Info("Skipped copy because " + sitecoreCmMigrationHandlerFilePath + " file exists.");
                Log.Info("");
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Writes a process's output and error text to the console. It reads both streams to their
        /// end, so it waits until the process closes them.
        /// </summary>
        public void ToConsole(Process p, bool pause = false)
        {
            // Reads standard error while standard output is read to its end, so a full error pipe
            // cannot block the process.
            var error = p.StandardError.ReadToEndAsync();
            Console.WriteLine("Process.StandardOutput: " + p.StandardOutput.ReadToEnd());
            Console.WriteLine("Process.StandardError: " + error.Result);
            // With pause set, the method blocks until a key is pressed.
            if (pause)
            {
                Console.WriteLine("\nPress return/enter key to continue.\n");
                Console.ReadKey();
            }
        }
    }
}

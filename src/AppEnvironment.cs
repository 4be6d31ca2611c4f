/*
 * Builds and holds the process environment: its name, start time, content root and a layered
 * IConfiguration, and then sets up logging from it. When no configuration is supplied,
 * CreateConfiguration first writes a default appsettings.json if none exists. It also records
 * three file and folder paths as in-memory keys. Log.Configure reads settings back through
 * GetSetting. SetSettings later writes a section into the main file, which it finds through one of
 * those keys.
 */
using Microsoft.Extensions.Configuration;
using System.Text.Json.Nodes;

namespace Migration.Core
{
    public class AppEnvironment
    {
        public string ApplicationEnvironmentName { get; set; }
        public string ApplicationName { get; set; }
        public DateTimeOffset ApplicationDateStarted { get; set; }
        public string ContentRootPath { get; set; }
        public bool MainConfigurationFileExists { get; set; }
        public IConfiguration Configuration { get; set; }
        public string TextPrefix { get; set; }
        public string TextInfix { get; set; }
        public string TextPostfix { get; set; }

        public AppEnvironment() : this(
            Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? string.Empty,
            AppDomain.CurrentDomain.FriendlyName,
            AppDomain.CurrentDomain.BaseDirectory,
            null)
        {
        }

        public AppEnvironment(
            string sysEnvironmentName, string sysApplicationName, string sysContentRootPath, IConfiguration cfgInstance)
        {
            // A null, empty or whitespace name becomes Production.
            if (string.IsNullOrWhiteSpace(sysEnvironmentName))
            {
                sysEnvironmentName = GetEnvironmentProductionName();
            }

            ApplicationEnvironmentName = sysEnvironmentName;
            ApplicationName = sysApplicationName;
            ApplicationDateStarted = DateTimeOffset.UtcNow;
            ContentRootPath = sysContentRootPath;
            // Set before the next line because CreateConfiguration overwrites it; it is true only
            // when appsettings.json existed before this run, and stays false when a configuration
            // is supplied.
            MainConfigurationFileExists = false;
            Configuration = cfgInstance ?? CreateConfiguration(sysContentRootPath);
            TextPrefix = string.Empty;
            TextInfix = string.Empty;
            TextPostfix = string.Empty;

            // Must follow every assignment above: Configure reads settings through Configuration
            // and names the log file from ContentRootPath and ApplicationDateStarted.
            Log.Configure(this);
            Log.Info($"ApplicationName: {sysApplicationName}");
            Log.Info($"EnvironmentName: {sysEnvironmentName}");
            Log.Info($"ContentRootPath: {sysContentRootPath}");
        }

        public IConfiguration CreateConfiguration(string cfgContentRootPath)
        {
            const string settingsPrefix = "appsettings";
            const string settingsExtension = "json";
            // Only variables with this prefix are read, with the prefix removed from the key; as
            // the last source they override both JSON files and the in-memory keys.
            const string environmentVariablesPrefix = "XMCLOUDMIGRATION_";

            // Application configuration main file path
            string appSettingsFileName = $"{settingsPrefix}.{settingsExtension}";
            // Both files are optional and not reloaded on change, so a missing file is skipped and
            // later writes, such as those by SetSettings, leave this configuration unchanged.
            string configurationMainFilePath = Path.Combine(cfgContentRootPath, appSettingsFileName);
            // Application configuration development file path
            string appDevelopmentSettingsFileName = $"{settingsPrefix}.{GetEnvironmentDevelopmentName()}.{settingsExtension}";
            // Named with the fixed Development name, not ApplicationEnvironmentName, so when this
            // file is present it overrides the main one in every environment.
            string configurationDevelopmentFilePath = Path.Combine(cfgContentRootPath, appDevelopmentSettingsFileName);

            // Determine if main configuration file exists
            MainConfigurationFileExists = File.Exists(configurationMainFilePath);
            // With no environment name, GetJsonFilePath gives root/appsettings.json, the same path
            // as configurationMainFilePath, and the file is filled with the non-development
            // defaults.
            if (!MainConfigurationFileExists)
            {
                // Create the main configuration file
                CreateConfigurationJsonFile(cfgContentRootPath, settingsPrefix);
            }

            // Load configuration builder
            return new ConfigurationBuilder()
                .AddJsonFile(configurationMainFilePath, true, false)
                .AddJsonFile(configurationDevelopmentFilePath, true, false)
                .AddInMemoryCollection(new[]
                {
                    new KeyValuePair<string, string>(GetConfigurationMainFilePathKey(), configurationMainFilePath),
                    new KeyValuePair<string, string>(GetConfigurationDevelopmentFilePathKey(), configurationDevelopmentFilePath),
                    new KeyValuePair<string, string>(GetContentRootPathKey(), cfgContentRootPath),
                })
                .AddEnvironmentVariables(environmentVariablesPrefix)
                .Build();
        }

        public void CreateConfigurationJsonFile(string parentFolderPath, string configurationName, string environmentName = "")
        {
            // Create configuration JSON object
            var cfgJsonObject = new JsonObject
            {
                // NOTE: Minimum settings keys to bootstrap configuration builder
                ["Logging"] = new JsonObject {
                    ["LogLevel"] = new JsonObject {
                        ["Default"] = "Information",
                        ["System"] = "Information",
                        ["Microsoft"] = "Information"
                    }
                },
                ["Serilog"] = new JsonObject
                {
                    ["FileSizeLimitBytes"] = "104857600" // 100 MegaBytes
                }
            };

            // Override values if settings file is for the development environment
            if (string.Equals(environmentName, GetEnvironmentDevelopmentName(), StringComparison.OrdinalIgnoreCase))
            {
                // Replaces rather than merges, so a Development file has no Serilog section and
                // Log.Configure uses its own size default; the name match ignores case.
                cfgJsonObject = new JsonObject
                {
                    ["Logging"] = new JsonObject {
                        ["LogLevel"] = new JsonObject {
                            ["Default"] = "Debug",
                            ["System"] = "Information",
                            ["Microsoft"] = "Information"
                        }
                    }
                };
            }

            // Save the configuration file
            string cfgFilePath = AppConfigurationManager.GetJsonFilePath(parentFolderPath, configurationName, environmentName);
            AppConfigurationManager.CreateJsonFile(cfgJsonObject, cfgFilePath);
        }

        /// <summary>
        /// Dots are not section separators, so each of these keys is one top-level entry.
        /// </summary>
        public static string GetConfigurationDevelopmentFilePathKey() => "AppEnvironment.ConfigurationDevelopmentFilePath";

        public static string GetConfigurationMainFilePathKey() => "AppEnvironment.ConfigurationMainFilePath";

        public static string GetContentRootPathKey() => "AppEnvironment.ContentRootPath";

        public static string GetEnvironmentDevelopmentName() => "Development";

        public static string GetEnvironmentProductionName() => "Production";

        public string GetSetting(string settingName, string defaultValue)
        {
            // Get<string> yields null for a missing key, which GetValueOrDefault turns into
            // defaultValue.
            string settingValue = Configuration.GetSection(settingName).Get<string>();

            // Return default if value is not defined or cannot be converted
            return GetValueOrDefault(settingValue, defaultValue);
        }

        public bool GetSettingEquals(string settingName, string defaultValue, string compareValue)
        {
            // Get the environment setting
            string settingValue = GetSetting(settingName, defaultValue);

            // A missing setting matches when defaultValue equals compareValue, ignoring case.
            return string.Equals(settingValue, compareValue, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whitespace-only counts as undefined: "  " returns defaultValue, while " x " is returned
        /// untrimmed.
        /// </summary>
        public static string GetValueOrDefault(string value, string defaultValue)
        {
            // Return default if value is not defined or cannot be converted
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            return value;
        }

        /// <summary>
        /// Throws KeyNotFoundException when Configuration lacks the main file path key, as with a
        /// supplied configuration not built by CreateConfiguration.
        /// </summary>
        public void SetSettings<TSection>(TSection settingsSection)
            where TSection : class
        {
            // Serialize and update main config file
            string cfgMainFilePath = Configuration[GetConfigurationMainFilePathKey()] ?? throw new KeyNotFoundException();
            // The section name comes from the type name with its last "settingsSection" cut off in
            // any case, e.g. MigrationSettingsSection becomes Migration; nothing is written when
            // the file is missing, and the result is discarded.
            AppConfigurationManager.AddOrUpdateSettingsSectionInJsonFile(settingsSection, cfgMainFilePath);
        }
    }
}

using Microsoft.Extensions.Configuration;
using System.Dynamic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Migration.Core
{
    public static class AppConfigurationManager
    {
        /// <summary>
        /// Serializes the specified settings section; traverses a JSON configuration file, path denoted by colon delimited section name(s), 
        /// adds or updates with specified settings section.
        /// </summary>
        /// <typeparam name="TSection">The type of the t section.</typeparam>
        /// <param name="settingsSection">The settings section.</param>
        /// <param name="jsonSettingsFilePath">The json settings file path.</param>
        /// <param name="settingsSectionName">Name of the settings section.</param>
        /// <returns>System.Boolean.</returns>
        public static bool AddOrUpdateSettingsSectionInJsonFile<TSection>(
            TSection settingsSection,
            string jsonSettingsFilePath,
            string settingsSectionName = "")
            where TSection : class
        {
            // Try to derive the settingsSectionName
            if (string.IsNullOrEmpty(settingsSectionName))
            {
                // Section name is the type name with the last "SettingsSection" (any case) and
                // everything after it cut off; e.g. "MigrationSettingsSection" gives "Migration".
                // With no such postfix the name stays empty.
                var settingsSectionTypeName = typeof(TSection).Name;
                var postfix = "settingsSection";
                var postfixIndex = settingsSectionTypeName.LastIndexOf(postfix, StringComparison.OrdinalIgnoreCase);
                if (postfixIndex >= 0)
                {
                    settingsSectionName = settingsSectionTypeName[..postfixIndex];
                }
            }

            // The whole section is written as one node, so it replaces what sits at that path
            // instead of merging with it.
            var jsonNode = JsonSerializer.SerializeToNode(settingsSection);
            // Returns false and writes nothing when the file does not exist; the file is never
            // created here.
            return AddOrUpdateSettings(jsonSettingsFilePath, settingsSectionName, jsonNode);
        }

        /// <summary>
        /// Binds an unbound settings section, creating the specified settings section json file if not exists.
        /// </summary>
        /// <typeparam name="TSection">The type of section.</typeparam>
        /// <param name="configuration">The configuration.</param>
        /// <param name="configurationKey">The configuration key; key path to a valid configuration source value.</param>
        /// <param name="settingsSectionName">Name of the settings section.</param>
        /// <param name="processInstance">The process instance.</param>
        /// <returns>TSection.</returns>
        /// <exception cref="KeyNotFoundException"></exception>
        public static TSection? BindSettingsSection<TSection>(
            this IConfiguration configuration,
            string configurationKey,
            string settingsSectionName,
            Action<TSection> processInstance)
            where TSection : class, new()
        {
            // The caller's callback runs after binding, so values it sets win over both the JSON
            // file and environment variables.
            TSection instance = BindSettingsSection(configuration, configurationKey, settingsSectionName, new TSection());
            processInstance.Invoke(instance);
            return instance;
        }

        /// <summary>
        /// Binds an unbound settings section, creating the specified settings section json file if not exists.
        /// </summary>
        /// <typeparam name="TSection">The type of section.</typeparam>
        /// <param name="configuration">The configuration.</param>
        /// <param name="configurationKey">The configuration key; key path to a valid configuration source value.</param>
        /// <param name="settingsSectionName">Name of the settings section.</param>
        /// <param name="instance">The object instance.</param>
        /// <returns>TSection.</returns>
        /// <exception cref="KeyNotFoundException"></exception>
        public static TSection? BindSettingsSection<TSection>(
            this IConfiguration configuration,
            string configurationKey,
            string settingsSectionName,
            TSection? instance)
            where TSection : class
        {
            // First: check if settings section already exists
            TSection? section = configuration.GetSection(settingsSectionName).Get<TSection>();
            // A null section means no configuration source held any keys under that name; only
            // then is the file written.
            if (section is null)
            {
                // Second: if settings section does not exist; serialize and write to json
                string jsonFilePath = configuration[configurationKey] ?? throw new KeyNotFoundException();
                // The section is written under settingsSectionName. The write goes to disk only;
                // the configuration was built without reload, so it does not see the new section.
                AddOrUpdateSettingsSectionInJsonFile(instance, jsonFilePath, settingsSectionName);
            }

            // Third: bind value to settings section in configuration
            configuration.Bind(settingsSectionName, instance);
            // With a null instance nothing is bound and null is returned.
            return instance;
        }

        /// <summary>
        /// Creates the JSON file.
        /// </summary>
        /// <param name="jsonRootObject">The root JSON object.</param>
        /// <param name="jsonFilePath">The json file path.</param>
        /// <returns>System.Boolean.</returns>
        public static bool CreateJsonFile(
            JsonObject jsonRootObject,
            string jsonFilePath)
        {
            // Serialize JSON object into text
            string jsonText = jsonRootObject.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            // Write JSON text
            System.IO.File.WriteAllText(jsonFilePath, jsonText);
            // Always true; an I/O failure surfaces as an exception, not as false.
            return true;
        }

        /// <summary>
        /// Creates the JSON file.
        /// </summary>
        /// <param name="poco">The poco.</param>
        /// <param name="jsonFilePath">The json file path.</param>
        /// <returns>System.Boolean.</returns>
        public static bool CreateJsonFile<TClass>(
            TClass poco,
            string jsonFilePath)
            where TClass : class
        {
            // Serialize PoCO into text
            var jsonOptions = new JsonSerializerOptions
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
                WriteIndented = true
            };
            // WhenWritingDefault drops nulls, zeros and false values, so such properties never
            // appear in the file.
            string jsonText = JsonSerializer.Serialize(poco, jsonOptions);
            // Write JSON text
            System.IO.File.WriteAllText(jsonFilePath, jsonText);
            return true;
        }

        /// <summary>
        /// Deletes the exact JSON file path.
        /// </summary>
        /// <param name="jsonSettingsFilePath">The json settings file path.</param>
        /// <returns>True if exists and deleted, false otherwise.</returns>
        public static bool DeleteJsonFile(string jsonSettingsFilePath)
        {
            // Checking first makes a missing file report false rather than doing nothing silently.
            bool exists = System.IO.File.Exists(jsonSettingsFilePath);
            if (exists)
            {
                System.IO.File.Delete(jsonSettingsFilePath);
            }

            return exists;
        }

        /// <summary>
        /// Deletes the JSON file built from arguments.
        /// </summary>
        /// <param name="parentFolderPath">The parent folder path.</param>
        /// <param name="configurationName">Name of the configuration eg. {configurationName}.{environmentName}.json.</param>
        /// <param name="environmentName">Name of the environment eg. {configurationName}.{environmentName}.json.</param>
        /// <returns>True if exists and deleted, false otherwise.</returns>
        public static bool DeleteJsonFile(
            string parentFolderPath, 
            string configurationName, 
            string environmentName = "")
        {
            string jsonSettingsFilePath = GetJsonFilePath(parentFolderPath, configurationName, environmentName);
            return DeleteJsonFile(jsonSettingsFilePath);
        }

        /// <summary>
        /// Gets the JSON file path string from file path arguments.
        /// </summary>
        /// <param name="parentFolderPath">The parent folder path.</param>
        /// <param name="configurationName">Name of the configuration eg. {configurationName}.{environmentName}.json.</param>
        /// <param name="environmentName">Name of the environment eg. {configurationName}.{environmentName}.json.</param>
        /// <returns>System.String.</returns>
        public static string GetJsonFilePath(
            string parentFolderPath, 
            string configurationName, 
            string environmentName = "")
        {
            // E.g. ("cfg", "appsettings", "Development") gives cfg/appsettings.Development.json;
            // an empty environment gives cfg/appsettings.json.
            var nameBuilder = new StringBuilder(configurationName);
            if (!string.IsNullOrEmpty(environmentName))
            {
                nameBuilder.Append('.').Append(environmentName);
            }

            return Path.Combine(parentFolderPath, nameBuilder.Append(".json").ToString());
        }

        /// <summary>
        /// Converts a configuration section to a JSON object.
        /// </summary>
        /// <param name="configurationSettingsSection">The configuration settings section.</param>
        /// <returns>JsonObject.</returns>
        public static JsonObject ToJsonObject(IConfigurationSection configurationSettingsSection)
        {
            var rootJsonObject = new JsonObject();
            // Keys come back colon-delimited relative to the root, e.g. "A:B:C", and are rebuilt
            // into nested objects.
            foreach (var (key, value) in configurationSettingsSection.AsEnumerable())
            {
                var keys = key.Split(":");
                JsonNode lastJsonObject = rootJsonObject;
                // All segments but the last are objects, created on first use.
                foreach (var existingKey in keys[..^1])
                {
                    if (lastJsonObject[existingKey] is null)
                    {
                        lastJsonObject[existingKey] = new JsonObject();
                    }

                    lastJsonObject = lastJsonObject[existingKey];
                }

                var lastKey = keys[^1];
                // An existing value is never overwritten; the first key seen wins.
                if (lastJsonObject is not null && lastJsonObject[lastKey] is null)
                {
                    lastJsonObject[lastKey] = value;
                }
            }

            return rootJsonObject;
        }

        /// <summary>
        /// Adds or updates settings in settings section
        /// </summary>
        /// <typeparam name="T">The type of value.</typeparam>
        /// <param name="jsonSettingsFilePath">The json settings file path.</param>
        /// <param name="sectionPathKey">The settings section.</param>
        /// <param name="value">The value.</param>
        /// <returns>True if updated json file, false otherwise.</returns>
        private static bool AddOrUpdateSettings<T>(
            string jsonSettingsFilePath, 
            string sectionPathKey, 
            T value)
        {
            bool fileExists = File.Exists(jsonSettingsFilePath);
            if (fileExists)
            {
                string jsonText = File.ReadAllText(jsonSettingsFilePath);
                // Parsing throws on malformed JSON; a literal "null" document is written back
                // unchanged.
                var jsonNode = JsonNode.Parse(jsonText);
                if (jsonNode is not null)
                {
                    SetSettingsSectionValueRecursively(sectionPathKey, jsonNode, value);
                    // Rewriting the file drops any comments and original formatting.
                    jsonText = jsonNode.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
                }

                File.WriteAllText(jsonSettingsFilePath, jsonText);
            }

            return fileExists;
        }

        private static void SetSettingsSectionValueRecursively<T>(
            string sectionPathKey,
            dynamic jsonObj,
            T value)
        {
            // Splits off only the first segment, e.g. "A:B:C" gives "A" and "B:C", so each call
            // goes one level down.
            var remainingSections = sectionPathKey.Split(":", 2, StringSplitOptions.None);
            var currentSection = remainingSections[0];

            if (remainingSections.Length > 1)
            {
                var nextSection = remainingSections[1];
                // A missing intermediate is created as a JSON object in its parent.
                SetSettingsSectionValueRecursively(nextSection,
                    jsonObj[currentSection] ??= new JsonObject(), value);
            }
            else
            {
                // An empty path assigns to the "" key at this level.
                jsonObj[currentSection] = value;
            }
        }
    }
}

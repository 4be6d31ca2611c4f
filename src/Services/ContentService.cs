/*
 * Reads the CMS version from a site folder and writes the two JSON files the serialization CLI
 * reads: a root file whose modules glob finds the module files, and a module file listing one
 * include per item. Both writes go through AppConfigurationManager.CreateJsonFile, whose result is
 * returned unchanged.
 */
using System.Text.Json.Nodes;
using System.Xml.Linq;
using static Migration.Core.Settings.MigrationSettingsSection.ContentSettings.SerializationSettings;

namespace Migration.Core.Services
{
    public class ContentService : BaseService
    {
        /// <summary>
        /// The CMS version (major.minor.build.revision) from the site's sitecore/shell/sitecore.version.xml; empty when not found.
        /// </summary>
        public string GetSitecoreVersion(string siteFolderPath)
        {
            var versionFilePath = Path.Combine(siteFolderPath, "sitecore", "shell", "sitecore.version.xml");
            // A missing file and a file without a version element both end in the empty string.
            var version = File.Exists(versionFilePath) ? XDocument.Load(versionFilePath).Root?.Element("version") : null;
            if (version is null)
            {
                return string.Empty;
            }

            // A missing part joins as empty, e.g. major 10, minor 3, no build and revision 0 give
            // "10.3..0".
            return string.Join(".", new[] { "major", "minor", "build", "revision" }.Select(name => version.Element(name)?.Value));
        }

        /// <summary>
        /// Writes the serialization root file, sitecore.json, into the working folder.
        /// </summary>
        public bool SetupSitecoreJsonFile(string workingFolderPath, string serializationFolderName, string modulesFolderName)
        {
            var sitecoreJson = new JsonObject
            {
                ["modules"] = new JsonArray($"{modulesFolderName}/*.module.json"),
                ["serialization"] = new JsonObject
                {
                    ["defaultModuleRelativeSerializationPath"] = serializationFolderName
                }
            };

            return AppConfigurationManager.CreateJsonFile(sitecoreJson, Path.Combine(workingFolderPath, "sitecore.json"));
        }

        /// <summary>
        /// Writes folder/moduleName.module.json with one include per module item.
        /// </summary>
        public bool CreateSerializationModuleJsonFile(string folderPath, string moduleName, List<ModuleItem> moduleItems, string moduleNamespace)
        {
            var includes = new JsonArray();
            // An empty list writes an empty includes array; duplicate names are written as they
            // are.
            foreach (var moduleItem in moduleItems)
            {
                includes.Add(new JsonObject { ["name"] = moduleItem.Name, ["path"] = moduleItem.Path });
            }

            var moduleJson = new JsonObject
            {
                ["namespace"] = moduleNamespace,
                ["items"] = new JsonObject { ["includes"] = includes }
            };

            return AppConfigurationManager.CreateJsonFile(moduleJson, Path.Combine(folderPath, $"{moduleName}.module.json"));
        }
    }
}

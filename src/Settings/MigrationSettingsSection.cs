/*
 * Defines the "Migration" configuration section as nested classes that mirror the JSON layout,
 * General and Content:Serialization, with property initializers as the defaults. Nested objects
 * start non-null, so a missing subsection leaves the defaults in place. StartTests expects a first
 * start to write these defaults into appsettings.json.
 */
namespace Migration.Core.Settings
{
    /// <summary>
    /// The "Migration" configuration section; written with these defaults into appsettings.json on the first start.
    /// </summary>
    public class MigrationSettingsSection : BaseSettingsSection
    {
        /// <summary>
        /// new hides the base static method, so the name returned depends on the type named at the
        /// call.
        /// </summary>
        public static new string GetSectionName() => "Migration";

        public GeneralSettings General { get; set; } = new();

        public ContentSettings Content { get; set; } = new();

        public class GeneralSettings
        {
            public string SitecoreCmBaseUri { get; set; } = string.Empty;
            public string SitecoreCmIisSiteFolderPath { get; set; } = string.Empty;
            public string SitecoreCmIisApplicationPoolName { get; set; } = string.Empty;
            public string SitecoreCmClientId { get; set; } = "MigrationClient";
            public string SitecoreCmClientSecret { get; set; } = string.Empty;
            /// <summary>
            /// Relative to SitecoreCmIisSiteFolderPath, as SiteStepTests combines them.
            /// </summary>
            public string SitecoreCmNonInteractiveLoginFileRelativePath { get; set; } = "App_Config/Include/Migration.NonInteractiveLogin.config";
            public string SitecoreCmMigrationHandlerFileRelativePath { get; set; } = "sitecore/admin/MigrationHandler.ashx";
            public string SitecoreIdentityServerBaseUri { get; set; } = string.Empty;
            public string SitecoreIdentityServerIisSiteFolderPath { get; set; } = string.Empty;
            public string SitecoreIdentityServerIisApplicationPoolName { get; set; } = string.Empty;
            /// <summary>
            /// Relative to SitecoreIdentityServerIisSiteFolderPath.
            /// </summary>
            public string SitecoreIdentityServerNonInteractiveLoginFileRelativePath { get; set; } = "Config/production/Migration.NonInteractiveClient.xml";
            public string SitecoreCliNuGetSourceValue { get; set; } = string.Empty;
            /// <summary>
            /// Passed as --version to the local tool install.
            /// </summary>
            public string SitecoreCliVersion { get; set; } = "5.2.113";
            public string SitecoreXmCloudEnvironmentName { get; set; } = "XmCloud";
            public string SitecoreXmCloudCmBaseUri { get; set; } = string.Empty;
            public string SitecoreXmCloudMonitoringHostUri { get; set; } = string.Empty;
            public string SitecoreXmCloudAuthorityUri { get; set; } = string.Empty;
            public string SitecoreXmCloudAudienceUri { get; set; } = string.Empty;
            public string SitecoreXmCloudClientId { get; set; } = string.Empty;
            public string SitecoreXmCloudClientSecret { get; set; } = string.Empty;
        }

        public class ContentSettings
        {
            public string SitecoreManagementServicesModuleZipFileUri { get; set; } = string.Empty;

            public SerializationSettings Serialization { get; set; } = new();

            public class SerializationSettings
            {
                /// <summary>
                /// Its default matches the src/serialization folder where CliStepTests finds pulled
                /// items.
                /// </summary>
                public string SerializationFolderName { get; set; } = "serialization";
                /// <summary>
                /// Its default matches the Migration.module.json file that CliStepTests expects.
                /// </summary>
                public string ModuleName { get; set; } = "Migration";
                public string ModuleNamespace { get; set; } = "Migration";
                /// <summary>
                /// Two defaults; StartTests checks that after the defaults are written and read
                /// back, the bound list holds exactly these two paths in order.
                /// </summary>
                public List<ModuleItem> ModuleItems { get; set; } = new()
                {
                    new ModuleItem { Name = "Content", Path = "/sitecore/content" },
                    new ModuleItem { Name = "Media", Path = "/sitecore/media library" },
                };

                public class ModuleItem
                {
                    /// <summary>
                    /// CliStepTests expects one pulled file per item named Name.yml that contains
                    /// "Path: " followed by the item's Path.
                    /// </summary>
                    public string Name { get; set; } = string.Empty;
                    public string Path { get; set; } = string.Empty;
                }
            }
        }
    }
}

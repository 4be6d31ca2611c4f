/*
 * Registers the given AppEnvironment and a MigrationSettingsSection as singletons, and the service
 * classes as transients created anew on each resolution. The settings object is bound once, here
 * at registration time, not when it is resolved. Returns the same collection for chaining.
 */
using Microsoft.Extensions.Configuration;
using Migration.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Migration.Core.Settings;

namespace Migration.Core
{
    public static class AppServiceCollection
    {
        public static IServiceCollection AddApp(
            this IServiceCollection diServices,
            AppEnvironment appEnv)
        {
            // The settings object is bound before the lambda below runs: a missing section is
            // first written to the main settings file if that file exists, then bound from the
            // configuration already loaded.
            diServices.AddSingleton(appEnv);
            // Add unsaved user selected settings to settings section binding source configuration of Migration Settings
            diServices.AddSingleton(appEnv.Configuration.BindSettingsSection<MigrationSettingsSection>(
                AppEnvironment.GetConfigurationMainFilePathKey(),
                MigrationSettingsSection.GetSectionName(),
                (instance) =>
                {
                    // Get any unserialized configured binding source for content module items from the default appSettings.json file
                    var moduleItems = appEnv.Configuration.GetSection("Migration:Content:Serialization:ModuleItems")
                        .Get<List<MigrationSettingsSection.ContentSettings.SerializationSettings.ModuleItem>>();
                    // When this key path is absent, the bound value stays; otherwise the list read
                    // straight from configuration replaces whatever binding left in the property.
                    if (moduleItems is not null)
                    {
                        instance.Content.Serialization.ModuleItems = moduleItems;
                    }
                }));
            // Add instances
            diServices.AddTransient<FileService>();
            diServices.AddTransient<ContentService>();
            diServices.AddTransient<HttpService>();
            diServices.AddTransient<TerminalService>();
            diServices.AddTransient<IisService>();
            diServices.AddTransient<Wizard>();

            return diServices;
        }
    }
}

/*
 * Gives this settings class a fixed section name through a static method.
 */
namespace Migration.Core.Settings
{
    public class BaseSettingsSection
    {
        public static string GetSectionName()
        {
            return "Base";
        }
    }
}

/*
 * Checks AppConfigurationManager's section-to-JSON conversion, colon-path writing and section
 * binding against in-memory configuration and temporary JSON files.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Migration.Core.Tests
{
    public class AppConfigurationManagerTests
    {
        [Fact]
        public void ToJsonObjectReturnsTheNestedSection()
        {
            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["Migration:General:SitecoreCmBaseUri"] = "http://cm.test" })
                .Build();

            var json = AppConfigurationManager.ToJsonObject(configuration.GetSection("Migration"));

            // The section's own key wraps the result, so the value sits under Migration, then
            // General.
            Assert.Equal("http://cm.test", (string?)json["Migration"]!["General"]!["SitecoreCmBaseUri"]);
        }

        [Fact]
        public void AddOrUpdateCreatesMissingLevelsOfAColonPath()
        {
            var filePath = Path.Combine(TestHost.NewFolder(), "appsettings.json");
            // Starting from an empty object means both levels A and B must be created.
            File.WriteAllText(filePath, "{}");

            // The anonymous object's properties become the members of B.
            Assert.True(AppConfigurationManager.AddOrUpdateSettingsSectionInJsonFile(new { Name = "value" }, filePath, "A:B"));

            Assert.Equal("value", (string?)JsonNode.Parse(File.ReadAllText(filePath))!["A"]!["B"]!["Name"]);
        }

        [Fact]
        public void BindSettingsSectionWritesAMissingSectionUnderTheRequestedName()
        {
            var filePath = Path.Combine(TestHost.NewFolder(), "appsettings.json");
            File.WriteAllText(filePath, "{}");
            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["FilePath"] = filePath })
                .Build();

            configuration.BindSettingsSection("FilePath", "Other", new Settings.MigrationSettingsSection());

            // The section lands under the passed name "Other", not under GetSectionName's
            // "Migration".
            Assert.NotNull(JsonNode.Parse(File.ReadAllText(filePath))!["Other"]);
        }
    }
}

/*
 * Builds the service container, resolves the wizard and runs each requested step in order between
 * WizardStart and WizardEnd, mapping step names to wizard methods. The exit code is 0 only when
 * every step finishes, and 1 for an unknown step or any exception. The log is flushed on every
 * exit.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Migration.Core
{
    public static class Program
    {
        /// <summary>
        /// Runs the steps that the arguments name, in the order given; no argument runs steps 1 to 6.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            var appEnv = new AppEnvironment();
            // Disposed only when Main returns, after the finally block has flushed the log.
            using var provider = new ServiceCollection().AddApp(appEnv).BuildServiceProvider();
            var wizard = provider.GetRequiredService<Wizard>();
            try
            {
                await wizard.WizardStart();
                // Without arguments "package" and "handler" do not run; they must be named, e.g.
                // args ["package"].
                foreach (var step in args.Length > 0 ? args : ["1", "2", "3", "3.1", "4", "5", "6"])
                {
                    Task? stepTask = step switch
                    {
                        "1" => wizard.Step_GetMigrationDependencies(),
                        "2" => wizard.Step_InstallMigrationDependencies(),
                        "3" => wizard.Step_SetupCli(),
                        "3.1" => wizard.Step_SetupNonInteractiveClientLoginForLegacy(),
                        "4" => wizard.Step_MigrateFromLegacy(),
                        "5" => wizard.Step_MigrateToNew(),
                        "6" => wizard.Step_DeleteMigrationDependencies(),
                        "package" => wizard.Step_GenerateMigrationDependenciesPackageZipFile(),
                        "handler" => wizard.InstallMigrationDependencyHandler(),
                        _ => null
                    };
                    // Steps before the unknown one have already run; e.g. ["1","7"] runs step 1,
                    // then returns 1 without calling WizardEnd.
                    if (stepTask is null)
                    {
                        Log.Error($"Unknown step: {step}");
                        return 1;
                    }
                    await stepTask;
                }
                await wizard.WizardEnd();
                return 0;
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                return 1;
            }
            finally
            {
                Serilog.Log.CloseAndFlush();
            }
        }
    }
}

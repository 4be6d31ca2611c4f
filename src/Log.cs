/*
 * Sends application messages to the console and to a Serilog file logger, which Configure must set
 * up first; AppEnvironment calls it from its constructor. Info, Warn and Error write to both
 * outputs, and Debug writes only to Serilog, where the minimum level decides what is kept.
 */
using Serilog;
using Serilog.Events;
using System;
using System.Globalization;
using System.IO;

namespace Migration.Core
{
    public static class Log
    {
        #region Log Configuration

        static Log()
        {
        }

        /// <summary>
        /// The size limit falls back to 104857600 when unset or blank; a non-numeric value makes
        /// Convert.ToInt64 throw.
        /// </summary>
        public static void Configure(AppEnvironment env)
        {
            // Read settings
            long fileSizeLimitBytes = Convert.ToInt64(env.GetSetting("Serilog:FileSizeLimitBytes", "104857600"), CultureInfo.InvariantCulture);
            // An unset level becomes Warning, but a value Enum.TryParse rejects, such as Trace or
            // lower-case debug, falls to Verbose, the lowest level, so everything is logged.
            LogEventLevel logLevelDefault = Enum.TryParse(env.GetSetting("Logging:LogLevel:Default", "Warning"), out LogEventLevel defaultLogEventLevel) ?
                    defaultLogEventLevel : LogEventLevel.Verbose;
            LogEventLevel logLevelSystem = Enum.TryParse(env.GetSetting("Logging:LogLevel:System", "Warning"), out LogEventLevel systemLogEventLevel) ?
                    systemLogEventLevel : LogEventLevel.Verbose;
            LogEventLevel logLevelMicrosoft = Enum.TryParse(env.GetSetting("Logging:LogLevel:Microsoft", "Warning"), out LogEventLevel microsoftLogEventLevel) ?
                    microsoftLogEventLevel : LogEventLevel.Verbose;

            // One file per run under ContentRootPath/logs, named by the UTC start time as
            // yyyyMMddHHmmss; when a file reaches the size limit a new one is started, and thread
            // ids are padded to five digits.
            Serilog.Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Is(logLevelDefault)
                    .MinimumLevel.Override("System", logLevelSystem)
                    .MinimumLevel.Override("Microsoft", logLevelMicrosoft)
                    .Enrich.WithThreadId()
                    .WriteTo.File(
                        $"{Path.Combine(env.ContentRootPath, "logs")}/Application.{env.ApplicationDateStarted:yyyyMMddHHmmss}.log.txt",
                        outputTemplate: "{ThreadId:D5} {Timestamp:HH:mm:ss} {Level:u3} {Message}{NewLine}{Exception}",
                        fileSizeLimitBytes: fileSizeLimitBytes,
                        rollOnFileSizeLimit: true)
                    .CreateLogger();
        }

        #endregion Log Configuration

        #region Info

        /// <summary>
        /// With no argument it writes an empty console line and an empty log event.
        /// </summary>
        public static void Info(string message = "")
        {
            Console.WriteLine(message);
            Serilog.Log.Information(message);
        }

        /// <summary>
        /// Console.WriteLine fills the template by composite formatting with numbered placeholders
        /// such as {0}, while Serilog parses it as a message template.
        /// </summary>
        public static void Info(string messageTemplate, params object[] propertyValues)
        {
            Console.WriteLine(messageTemplate, propertyValues);
            Serilog.Log.Information(messageTemplate, propertyValues);
        }

        #endregion Info

        #region Debug

        /// <summary>
        /// Log only, no console output; dropped unless the minimum level is Debug or Verbose.
        /// </summary>
        public static void Debug(string message)
        {
            Serilog.Log.Debug(message);
        }

        public static void Debug(string messageTemplate, params object[] propertyValues)
        {
            Serilog.Log.Debug(messageTemplate, propertyValues);
        }

        #endregion Debug

        #region Warn

        public static void Warn(string message)
        {
            Console.WriteLine(message);
            Serilog.Log.Warning(message);
        }

        public static void Warn(string messageTemplate, params object[] propertyValues)
        {
            Console.WriteLine(messageTemplate, propertyValues);
            Serilog.Log.Warning(messageTemplate, propertyValues);
        }

        #endregion Warn

        #region Error

        public static void Error(string message)
        {
            Console.WriteLine(message);
            Serilog.Log.Error(message);
        }

        public static void Error(string messageTemplate, params object[] propertyValues)
        {
            Console.WriteLine(messageTemplate, propertyValues);
            Serilog.Log.Error(messageTemplate, propertyValues);
        }

        #endregion Error
    }
}

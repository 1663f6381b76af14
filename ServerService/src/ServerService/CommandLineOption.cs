using CommandLine;

using Serilog.Events;

namespace ServerService
{
    /// <summary>
    /// Options given on the server's command line.
    /// </summary>
    public class CommandLineOption
    {
        [Option("LogToConsole", Required = false, HelpText = "Write the log to the console.")]
        public bool LogToConsole { get; set; }

        [Option("LogFileName", Required = false, HelpText = "Write the log as JSON to this file.")]
        public string LogFileName { get; set; }

        /// <summary>
        /// Nullable, so leaving the option out can be told apart from choosing Verbose, the lowest
        /// level.
        /// </summary>
        [Option("LogLevel", Required = false, HelpText = "Lowest level written to the log.")]
        public LogEventLevel? LogLevel { get; set; }
    }
}

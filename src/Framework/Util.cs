/*
 * Small helpers: a console listener whose level may come from the environment, and quote stripping
 * for response-file values.
 */
using System;
using APIUpdater.Framework.Log;

namespace APIUpdater.Framework.Util
{
    public static class Utils
    {
        public static IAPIUpdaterListener ConsoleListenerWithLogLevelFromEnvironmentVarFor(string name, string messageFilePath, LogLevel defaultLevel)
        {
            // The variable's value is parsed ignoring case, so "diagnostic" works; an unset or
            // unparsable value falls back to defaultLevel.
            var level = Enum.TryParse<LogLevel>(Environment.GetEnvironmentVariable("APIUPDATER_LOG_LEVEL"), true, out var fromEnvironment) ? fromEnvironment : defaultLevel;
            return new ConsoleListener(name, messageFilePath, level);
        }

        public static string Unquote(this string value)
        {
            return value.Length > 1 && value[0] == '"' && value[value.Length - 1] == '"' ? value.Substring(1, value.Length - 2) : value;
        }
    }
}

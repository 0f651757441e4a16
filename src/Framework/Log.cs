/*
 * Writes updater messages to the console and appends them to a message file, tagged with the
 * listener's name, and drops any message above the chosen level.
 */
using System;
using System.IO;

namespace APIUpdater.Framework.Log
{
    /// <summary>
    /// Levels compare by their values, so Warn is the least detailed and Diagnostic the most;
    /// WillLog keeps every level up to maxLevel.
    /// </summary>
    public enum LogLevel
    {
        Warn,
        Verbose,
        Diagnostic
    }

    public interface IAPIUpdaterListener
    {
        void Log(LogLevel level, string message);
        bool WillLog(LogLevel level);
    }

    public class ConsoleListener(string name, string messageFilePath, LogLevel maxLevel) : IAPIUpdaterListener
    {
        public bool WillLog(LogLevel level) => level <= maxLevel;

        public void Log(LogLevel level, string message)
        {
            if (!WillLog(level))
                return;

            var line = $"[{name}] {message}";
            Console.WriteLine(line);
            File.AppendAllText(messageFilePath, line + Environment.NewLine);
        }
    }
}

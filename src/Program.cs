/*
 * Rewrites the C# sources of one compilation using API updater configurations found in referenced
 * assemblies. Main has two modes. With "--dump-config" it prints the obsolete-attribute
 * configurations of one assembly. Otherwise it parses a compiler response file, creates a logger,
 * and builds a configuration provider from the referenced assemblies whose paths match a regex. It
 * then runs CSharpUpdater over the sources. Updated sources go to the output folder with
 * hash-prefixed names, along with an updates.txt map, and the time taken by each phase is printed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using CSharpUpdater;

namespace ScriptUpdater
{
    class Program
    {
        /// <summary>
        /// Positions of the positional command-line arguments. RequiredArgumentCount is one more
        /// than the highest index, so every index is valid once the length check in Main passes.
        /// </summary>
        private const byte UnityDataPathArgumentIndex = 0;
        private const byte OutputPathArgumentIndex = 1;
        private const byte ConfigurationSourcesFilterArgumentIndex = 2;
        private const byte ResponseFileArgumentIndex = 3;
        private const byte OutputMessageFilePathArgumentIndex = 4;
        private const byte RequiredArgumentCount = 5;

        /// <summary>
        /// Main returns these values as the process exit code. 3 is reported only when saving
        /// succeeded but the updater skipped updates in the same project.
        /// </summary>
        public struct ReturnValues
        {
            public const byte Success = 0;
            public const byte AccessDenied = 2;
            public const byte UpdatesToFilesInSameProjectWereNotApplied = 3;
            public const byte InvalidCommandLineArguments = 129;
            public const byte InternalError = 130;
            public const byte ErrorSavingScript = 131;
        }

        /// <summary>
        /// Runs the delegate and reports the elapsed wall-clock milliseconds through elapsedTime.
        /// If the delegate throws, the exception propagates to the caller.
        /// </summary>
        static T Profile<T>(Func<T> toProfile, out long elapsedTime)
        {
            var stopwatch = Stopwatch.StartNew();
            T returnValue = toProfile();
            stopwatch.Stop();
            elapsedTime = stopwatch.ElapsedMilliseconds;
            return returnValue;
        }

        static int Main(string[] args)
        {
            // Dump mode needs exactly two arguments and is checked before the count check. For
            // example, "--dump-config Foo.dll" prints and returns Success, but adding a third
            // argument sends it to normal mode, where three arguments are too few.
            if (args.Length == 2 && args[0] == "--dump-config")
            {
                DumpConfiguration(args[1]);
                return ReturnValues.Success;
            }

            // Five arguments, indexes 0 to 4, are required. Any extra arguments are ignored.
            if (args.Length < RequiredArgumentCount)
            {
                Console.Error.WriteLine("Too few arguments provided to ScriptUpdater. Expected {0} (unity editor path, output path, configuration sources regex filter and response file path ) got {1} ({2})", RequiredArgumentCount, args.Length, string.Join(",", args));
                return ReturnValues.InvalidCommandLineArguments;
            }

            // The response file and configuration provider are built before the try block below,
            // so exceptions from them are not mapped to InternalError.
            var responseFile = Profile(() => CompilerResponseFileParser.Parse(new StreamReader(args[ResponseFileArgumentIndex].Unquote())), out var responseFileParseTime);
            var logger = Utils.ConsoleListenerWithLogLevelFromEnvironmentVarFor("Script Updater", args[OutputMessageFilePathArgumentIndex], LogLevel.Verbose);
            // The filter is compiled once because it is matched against every referenced assembly
            // path, and the lazy query that uses it is enumerated several times.
            var configProvider = Profile(() => ConfigurationProviderFor(responseFile, new Regex(args[ConfigurationSourcesFilterArgumentIndex].Unquote(), RegexOptions.Compiled), logger), out var collectConfigTime);

            // The using block disposes the updater both after a normal return and after the catch
            // has reported an exception.
            using (var csharpUpdater = new CSharpUpdater.CSharpUpdater(configProvider, logger: logger))
            {
                var outputPath = args[OutputPathArgumentIndex].Unquote();

                try
                {
                    // Any exception escaping the update or save, other than the write failures
                    // SaveUpdatedSources handles itself, is printed and turned into InternalError.
                    return UpdateLanguage(csharpUpdater, responseFile, args[UnityDataPathArgumentIndex].Unquote(), outputPath, responseFileParseTime, collectConfigTime);
                }
                catch(Exception e)
                {
                    Console.Error.WriteLine("{0}{1}", Environment.NewLine, e);
                    return ReturnValues.InternalError;
                }
            }
        }

        static void DumpConfiguration(string assemblyPath)
        {
            var obsoleteBased = new ObsoleteAttributeBasedConfigurationFactory(assemblyPath, true);
            // The previous console colour is saved so it can be restored after the yellow listing.
            var color = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Yellow;
            foreach (var config in obsoleteBased.Configuration.All)
                Console.WriteLine(config);
            Console.ForegroundColor = color;
        }
        
        static ConfigurationProvider ConfigurationProviderFor(CompilerResponseFile responseFile, Regex configSourceFilter, IAPIUpdaterListener logger)
        {
            // All paths are materialised once. The filtered sequence below stays lazy, so the
            // regex runs again each time that sequence is enumerated.
            var allAssemblies = responseFile.References.Select(r => r.AssemblyPath).ToArray();

            var assembliesWithPotentialUpdaterConfigurations = allAssemblies.Where(assemblyPath => configSourceFilter.IsMatch(assemblyPath));
            // Selects references that have at least one alias and a path that matches the filter.
            // When Aliases is null, the lifted comparison null > 0 is false, so such references
            // are excluded.
            var assemblyReferencesWithConfigurationsDefinedWithAliases = responseFile.References.Where(r => r.Aliases?.Count > 0 && assembliesWithPotentialUpdaterConfigurations.Any(a => r.AssemblyPath == a));
            if (assemblyReferencesWithConfigurationsDefinedWithAliases.Any())
            {
                // The text starts with a newline and adds one tab-indented line per reference. For
                // example, aliases {A,B} on lib.dll give "\tA,B : lib.dll".
                var message = assemblyReferencesWithConfigurationsDefinedWithAliases.Aggregate(Environment.NewLine, (acc, curr) => acc + "\t" + string.Join(",", curr.Aliases) + " : " + curr.AssemblyPath + Environment.NewLine);
                logger.Log(LogLevel.Warn, "ApiUpdater configurations defined in the following assembly(ies) with aliases will not be applied:" + message);
            }
            
            LogSourcesOfUpdates(logger, allAssemblies, assembliesWithPotentialUpdaterConfigurations, configSourceFilter.ToString());
            // The provider is computed from the matching paths, the default provider and the full
            // list of referenced paths.
            return assembliesWithPotentialUpdaterConfigurations.ComputeConfigurationProvider(DefaultConfiguration.Provider, allAssemblies);
        }

        static void LogSourcesOfUpdates(IAPIUpdaterListener logger, IEnumerable<string> allAssemblies, IEnumerable<string> assembliesWithPotentialUpdaterConfigurations, string filter)
        {
            // Returns early so the set difference and the long string are only built when
            // diagnostic output would actually be written.
            if (!logger.WillLog(LogLevel.Diagnostic))
                return;
            
            // Except is a set difference, so a path referenced twice is listed only once.
            var assembliesWithoutConfigs = allAssemblies.Except(assembliesWithPotentialUpdaterConfigurations);
            logger.Log(LogLevel.Diagnostic, $"The following assemblies were not considered when looking for ApiUpdater configurations (does not match filter `{filter}`):" + Environment.NewLine + "\t" + string.Join(Environment.NewLine + "\t", assembliesWithoutConfigs));
        }
        
        static int UpdateLanguage(IScriptUpdater updater, CompilerResponseFile responseFile, string unityDataPath, string outputPath, long responseFileParseTime, long collectConfigTime)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            // The standard Mono assemblies are added only when the response file does not already
            // reference them.
            var defaultAssemblies = DefaultUniqueAssemblies(unityDataPath, responseFile.References);
            var allReferencedAssemblies = responseFile.References.Concat(defaultAssemblies.Select(AssemblyReference.FromPath));
            
            var parms = new Dictionary<string, string>();
            // The response file's unsafe setting is passed on as the parameter "unsafe" = "+".
            // Otherwise no parameters are sent.
            if (responseFile.Unsafe)
                parms["unsafe"] = "+";

            var output = updater.Update(responseFile.SourceFiles.Select(SourceFile.For).ToArray(), new UpdaterParameters(responseFile.OutputAssemblyPath, responseFile.Defines, allReferencedAssemblies, parms));
            stopwatch.Stop();

            int returnValue = SaveUpdatedSourcesAndReportTiming(output, outputPath, responseFile.OutputAssemblyPath, stopwatch.ElapsedMilliseconds, responseFileParseTime, collectConfigTime, updater.VisitedSourcesCount, responseFile.SourceFiles.Count());
            // The skipped-updates code only replaces Success, so a save error code takes
            // precedence over it.
            if (returnValue == ReturnValues.Success && updater.SkippedUpdatesInSameProject)
                returnValue = ReturnValues.UpdatesToFilesInSameProjectWereNotApplied;
            return returnValue;
        }

        static IEnumerable<string> DefaultUniqueAssemblies(string unityDataPath, IEnumerable<AssemblyReference> referencedAssemblies)
        {
            // Matching compares file names only, ignoring case. For example, a reference to
            // C:/x/SYSTEM.DLL suppresses System.dll, while the other three are still yielded from
            // unityDataPath/MonoBleedingEdge/lib/mono/4.5/.
            var assemblyNames = new[]
            {
                "mscorlib.dll",
                "System.dll",
                "System.Core.dll",
                "System.Xml.dll"
            };
            
            foreach (var assemblyName in assemblyNames)
            {
                bool alreadyReferenced = referencedAssemblies.Any(@ref => Path.GetFileName(@ref.AssemblyPath).Equals(assemblyName, StringComparison.InvariantCultureIgnoreCase));
                if (!alreadyReferenced)
                    yield return Path.Combine(unityDataPath, "MonoBleedingEdge/lib/mono/4.5/" + assemblyName);
            }
        }

        /// <summary>
        /// Only the saving step is timed here. Timings are logged whatever the save result was, and
        /// then that result is returned.
        /// </summary>
        static int SaveUpdatedSourcesAndReportTiming(IEnumerable<SourceFile> files, string outputPath, string containingAssemblyPath, long timeToUpdate, long responseFileParseTime, long collectConfigTime, int visitedCount, int totalFileCount)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            var returnValue = SaveUpdatedSources(files, outputPath);
            stopwatch.Stop();
            LogTimings(containingAssemblyPath, timeToUpdate, stopwatch.ElapsedMilliseconds, responseFileParseTime, collectConfigTime, files, visitedCount, totalFileCount);
            return returnValue;
        }

        static void LogTimings(string containingAssemblyPath, long timeToUpdate, long timeToSave, long responseFileParseTime, long collectConfigTime, IEnumerable<SourceFile> output, int visitedCount, int totalFileCount)
        {
            // Every file the updater returned counts as modified.
            var modifiedCount = output.Count();
            // The plural suffix depends only on the total count. For example, a total of 1 prints
            // "File: 1 modified / 1 visited / 1 total". Total time is the sum of the four measured
            // phases.
            var filesWord = totalFileCount > 1 ? "s" : "";
            Console.WriteLine($"[ApiUpdater] Total time: {(timeToUpdate + timeToSave + responseFileParseTime + collectConfigTime)}ms, Parse response file: {responseFileParseTime}ms, Collect updater configs: {collectConfigTime}ms, Update: {timeToUpdate}ms, Save: {timeToSave}ms File{filesWord}: {modifiedCount} modified / {visitedCount} visited / {totalFileCount} total ({containingAssemblyPath}).");
        }

        static int SaveUpdatedSources(IEnumerable<SourceFile> output, string outputPath)
        {
            // With nothing modified, no files are written, not even updates.txt.
            if (!output.Any())
                return ReturnValues.Success;
            
            // Holds pairs of saved path and original path, recorded only after a write succeeds,
            // for updates.txt.
            var savedScriptPaths = new List<(string savedScriptPath, string originalPath)>();
            foreach (var source in output)
            {
                // Math.Abs keeps the prefix free of a leading minus, but Math.Abs(int.MinValue)
                // throws OverflowException, outside the try below, which Main reports as
                // InternalError. The hash prefix separates sources that share a file name but
                // live in different folders.
                var scriptFileName = $"{Math.Abs(source.FileName.GetHashCode())}_{Path.GetFileName(source.FileName)}";
                var updatedScriptPath = Path.Combine(outputPath, scriptFileName);
                
                try
                {
                    // The first failed write stops the loop. Files already written stay on disk,
                    // but updates.txt is not written. The more specific
                    // UnauthorizedAccessException is caught first and maps to AccessDenied, and
                    // any other error maps to ErrorSavingScript.
                    source.WriteToFile(updatedScriptPath);
                    savedScriptPaths.Add((updatedScriptPath, source.FileName));
                }
                catch (UnauthorizedAccessException e)
                {
                    Console.Error.WriteLine("Unable to save updated script: {0}", e.Message);
                    return ReturnValues.AccessDenied;
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Error saving updated script: {0}", e.Message);
                    return ReturnValues.ErrorSavingScript;
                }
            }

            var updatesFilePath = Path.Combine(outputPath, "updates.txt");
            try
            {
                // Writes one line per saved file in the form "saved => original", such as
                // "out/123_Foo.cs => Assets/Foo.cs", with no trailing newline. Any existing
                // updates.txt is replaced.
                File.WriteAllText(updatesFilePath, string.Join(Environment.NewLine, savedScriptPaths.Select(u => u.savedScriptPath + " => " + u.originalPath)));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Error saving " + updatesFilePath + ": " + e.Message);
                return ReturnValues.ErrorSavingScript;
            }
            
            return ReturnValues.Success;
        }
    }
}

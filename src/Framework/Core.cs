/*
 * Defines the contract between a script updater and its caller, the records passed through it, and
 * a reader for compiler response files. The parser sorts each line into a source path, a
 * reference, defines, the output path or the unsafe switch, and it skips any other option. Update
 * takes sources and parameters and returns only the files it changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using APIUpdater.Framework.Util;

namespace APIUpdater.Framework.Core
{
    public interface IScriptUpdater
    {
        int VisitedSourcesCount { get; }
        bool SkippedUpdatesInSameProject { get; }
        IEnumerable<SourceFile> Update(SourceFile[] sources, UpdaterParameters parameters);
    }

    /// <summary>
    /// Parameters holds named options as strings; the C# updater reads "unsafe" from it and turns
    /// on unsafe code only for the value "+".
    /// </summary>
    public record UpdaterParameters(string OutputAssemblyPath, IEnumerable<string> Defines, IEnumerable<AssemblyReference> References, IReadOnlyDictionary<string, string> Parameters);

    public record SourceFile(string FileName, string Text)
    {
        public static SourceFile For(string path) => new SourceFile(path, File.ReadAllText(path));

        public void WriteToFile(string path) => File.WriteAllText(path, Text);
    }

    /// <summary>
    /// Aliases is null for a reference given without an alias.
    /// </summary>
    public record AssemblyReference(string AssemblyPath, IReadOnlyList<string> Aliases)
    {
        public static AssemblyReference FromPath(string path) => new AssemblyReference(path, null);
    }

    public class CompilerResponseFile
    {
        public List<AssemblyReference> References { get; } = new List<AssemblyReference>();
        public List<string> SourceFiles { get; } = new List<string>();
        public List<string> Defines { get; } = new List<string>();
        public string OutputAssemblyPath { get; set; }
        public bool Unsafe { get; set; }
    }

    public static class CompilerResponseFileParser
    {
        public static CompilerResponseFile Parse(TextReader reader)
        {
            var responseFile = new CompilerResponseFile();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Lines are trimmed first, so surrounding spaces don't affect matching, and blank
                // lines are skipped.
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                // A line that doesn't start with '-' is a source path, with one pair of enclosing
                // quotes removed.
                if (line[0] != '-')
                {
                    responseFile.SourceFiles.Add(line.Unquote());
                    continue;
                }

                // Only the first colon splits, so a drive letter in the value stays: "-r:C:\a.dll"
                // gives option r and value C:\a.dll. An option with no colon gets an empty value.
                var colon = line.IndexOf(':');
                var option = colon < 0 ? line.Substring(1) : line.Substring(1, colon - 1);
                var value = colon < 0 ? "" : line.Substring(colon + 1).Unquote();
                // Unknown options such as -target fall through and are ignored.
                switch (option)
                {
                    case "r":
                    case "reference":
                        responseFile.References.Add(ReferenceFrom(value));
                        break;
                    case "d":
                    case "define":
                        // Example: "-define:A;B,C" adds A, B and C; empty pieces from doubled
                        // separators are dropped.
                        responseFile.Defines.AddRange(value.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries));
                        break;
                    case "out":
                        responseFile.OutputAssemblyPath = value;
                        break;
                    case "unsafe":
                        responseFile.Unsafe = true;
                        break;
                }
            }
            return responseFile;
        }

        static AssemblyReference ReferenceFrom(string value)
        {
            // As the compiler reads it: an "alias=path" value gives that path under the alias.
            var equals = value.IndexOf('=');
            if (equals < 0)
                return AssemblyReference.FromPath(value);
            return new AssemblyReference(value.Substring(equals + 1).Unquote(), new[] { value.Substring(0, equals) });
        }
    }
}

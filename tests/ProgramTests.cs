/*
 * Runs the updater program end to end through its entry point inside the test process, and also
 * checks the response-file parser directly. Each test gets its own temporary folder, a script and
 * a response file written into it, and captured console output. The checks cover the renamed text,
 * the list of saved files, the summary line, the exit code for each failure, the logging levels
 * and the configuration dump.
 */
using System;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Core;
using Xunit;

namespace ScriptUpdater.Tests
{
    // One class, so that the tests that swap the console and the environment never overlap.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The stubs folder is reached by climbing four levels from the folder that holds the test
        /// binaries.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        static readonly string Engine = Path.Combine(Stubs, "bin/EngineApi.dll");
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh folder, which
        /// Dispose deletes.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory().FullName;
        readonly StringWriter stdout = new StringWriter();
        readonly StringWriter stderr = new StringWriter();

        string Out => Path.Combine(dir, "out");
        string Script => Path.Combine(dir, "Hero.cs");
        /// <summary>
        /// Follows where the program saves an updated script: the script path's hash made positive,
        /// an underscore, then the file name. String hashes differ between processes, so this
        /// matches only because the program runs in this same process.
        /// </summary>
        string Saved => Path.Combine(Out, $"{Math.Abs(Script.GetHashCode())}_Hero.cs");

        public void Dispose() => Directory.Delete(dir, true);

        int Run(params string[] args)
        {
            // The writers are never reset, so a test that runs twice sees both runs' output on the
            // console.
            Console.SetOut(stdout);
            Console.SetError(stderr);
            return (int)typeof(SourceFile).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        // Writes Hero.cs and a response file naming it after the given lines, then runs an update.
        int Update(string script, string responseLines, bool createOutput = true)
        {
            File.WriteAllText(Script, script);
            // The response file names Temp/Game.dll as its output, which the summary line echoes,
            // and lists the script last in quotes.
            File.WriteAllText(Path.Combine(dir, "a.rsp"), $"-out:Temp/Game.dll\n{responseLines}\n\"{Script}\"\n");
            if (createOutput)
                Directory.CreateDirectory(Out);
            // Arguments in order: the data folder, the output folder, the EngineApi filter, the
            // response file and the message file.
            return Run(Path.Combine(Stubs, "data"), Out, "EngineApi", Path.Combine(dir, "a.rsp"), Path.Combine(dir, "messages.txt"));
        }

        [Fact]
        public void ResponseFileRules()
        {
            var lines = "-r:\"a b.dll\"\n-reference:Eng=\"c.dll\"\n-define:A;B,C\n-d:D\n-out:\"o.dll\"\n-unsafe\n-target:library\n\n\"x y.cs\"\nz.cs\n";
            var responseFile = CompilerResponseFileParser.Parse(new StringReader(lines));

            Assert.Equal(new[] { "a b.dll", "c.dll" }, responseFile.References.Select(r => r.AssemblyPath));
            Assert.Null(responseFile.References[0].Aliases);
            Assert.Equal(new[] { "Eng" }, responseFile.References[1].Aliases);
            Assert.Equal(new[] { "A", "B", "C", "D" }, responseFile.Defines);
            Assert.Equal("o.dll", responseFile.OutputAssemblyPath);
            Assert.True(responseFile.Unsafe);
            Assert.Equal(new[] { "x y.cs", "z.cs" }, responseFile.SourceFiles);
        }

        [Fact]
        public void UpdateRunRenamesObsoleteUsesInDefinedCode()
        {
            var script = "using Engine;\nclass Hero\n{\n    void Tick(Player p)\n    {\n        var c = new Character();\n        p.Jump();\n#if FAST\n        p.Speed = 2;\n#endif\n#if SLOW\n        p.Speed = 1;\n#endif\n    }\n}\n";

            // Only FAST is defined, so the SLOW branch is disabled text and keeps Speed. The name
            // var binds to Character but is spelled differently and stays, while new Character()
            // binds to the constructor and is renamed through its type.
            Assert.Equal(0, Update(script, "-define:FAST\n-r:" + Engine));

            Assert.Equal(script.Replace("Character", "Player").Replace("Jump", "Leap").Replace("Speed = 2", "Velocity = 2"), File.ReadAllText(Saved));
            Assert.Equal(Saved + " => " + Script, File.ReadAllText(Path.Combine(Out, "updates.txt")));
            Assert.Contains("1 modified / 1 visited / 1 total (Temp/Game.dll)", stdout.ToString());
        }

        [Fact]
        public void NothingToUpdateWritesNothing()
        {
            Assert.Equal(0, Update("class Hero { void Tick(Engine.Player p) { p.Leap(); } }", "-r:" + Engine));

            Assert.Empty(Directory.GetFiles(Out));
            Assert.Contains("0 modified / 1 visited", stdout.ToString());
        }

        [Fact]
        public void SameProjectObsoleteUseIsLeftAlone()
        {
            var script = "using System;\nclass Old { [Obsolete(\"-> New\")] public void Go() { } public void New() { } }\nclass Hero { void Tick() { new Old().Go(); } }\n";

            // Old.Go is obsolete with a replacement but is declared in the script itself, so
            // nothing changes and the run exits with 3.
            Assert.Equal(3, Update(script, "-r:" + Engine));

            Assert.Empty(Directory.GetFiles(Out));
        }

        [Fact]
        public void TooFewArgumentsAreRefused()
        {
            // Four arguments are one fewer than the five that Update passes.
            Assert.Equal(129, Run("data", "out", "filter", "a.rsp"));
            Assert.Contains("Too few arguments provided to ScriptUpdater", stderr.ToString());
        }

        [Fact]
        public void SavingFailuresAreReported()
        {
            var script = "class Hero { void Tick(Engine.Player p) { p.Jump(); } }";
            Assert.Equal(131, Update(script, "-r:" + Engine, createOutput: false));
            Assert.Contains("Error saving updated script", stderr.ToString());

            // A folder where the script goes makes the write fail as access denied.
            Directory.CreateDirectory(Saved);
            Assert.Equal(2, Update(script, "-r:" + Engine));
            Assert.Contains("Unable to save updated script", stderr.ToString());
        }

        [Fact]
        public void MissingReferenceIsAnInternalError()
        {
            // The reference file doesn't exist, so loading it throws and the run exits with 130.
            Assert.Equal(130, Update("class Hero { }", "-r:" + Path.Combine(dir, "Missing.dll")));
            Assert.Contains("FileNotFoundException", stderr.ToString());
        }

        [Fact]
        public void LoggingFollowsTheLevelFromTheEnvironment()
        {
            var system = Path.Combine(Stubs, "data/MonoBleedingEdge/lib/mono/4.5/System.dll");
            var script = "extern alias Eng;\nclass Hero { void Tick(Eng::Engine.Player p) { p.Jump(); } }";
            var messages = Path.Combine(dir, "messages.txt");
            try
            {
                Environment.SetEnvironmentVariable("APIUPDATER_LOG_LEVEL", "diagnostic");
                // Eng is an aliased reference to the engine, and System.dll doesn't match the
                // EngineApi filter; both are reported, and the Jump rename is still logged at
                // column 50.
                Assert.Equal(0, Update(script, $"-r:Eng={Engine}\n-r:{system}"));
                foreach (var log in new[] { stdout.ToString(), File.ReadAllText(messages) })
                {
                    Assert.Contains("with aliases will not be applied:" + Environment.NewLine + "\tEng : " + Engine, log);
                    Assert.Contains("(does not match filter `EngineApi`):" + Environment.NewLine + "\t" + system, log);
                    Assert.Contains($"[Script Updater] {Script}(2,50): Jump -> Leap", log);
                }

                // Deleting the message file leaves only the second run's lines in it; at Warn the
                // verbose rename line is dropped.
                File.Delete(messages);
                Environment.SetEnvironmentVariable("APIUPDATER_LOG_LEVEL", "Warn");
                Assert.Equal(0, Update(script, $"-r:Eng={Engine}\n-r:{system}"));
                Assert.DoesNotContain("Jump -> Leap", File.ReadAllText(messages));
            }
            finally
            {
                // Cleared even when an assertion throws, so later tests get the default level.
                Environment.SetEnvironmentVariable("APIUPDATER_LOG_LEVEL", null);
            }
        }

        [Fact]
        public void DumpConfigListsEveryObsoleteReplacement()
        {
            Assert.Equal(0, Run("--dump-config", Engine));

            var lines = stdout.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            // Fall is internal yet listed, and Crouch, whose message names no replacement after an
            // arrow, is not.
            Assert.Equal(new[] { "Engine.Character -> Player (EngineApi)", "Engine.Player.Jump -> Leap (EngineApi)", "Engine.Player.Fall -> Land (EngineApi)", "Engine.Player.Speed -> Velocity (EngineApi)" }, lines);
        }
    }
}

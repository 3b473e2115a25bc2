using Microsoft.Build.Framework;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace PascalCompilerTask.Tests
{
    public class PascalCompilerTaskTests
    {
        // Takes the part of MSBuild that a task logs through, keeping the errors logged.
        private class BuildEngine : IBuildEngine
        {
            /// <summary>
            /// Errors are kept in logging order, so the tests can index them.
            /// </summary>
            public List<BuildErrorEventArgs> Errors = new List<BuildErrorEventArgs>();
            public bool ContinueOnError { get { return false; } }
            public int LineNumberOfTaskNode { get { return 0; } }
            public int ColumnNumberOfTaskNode { get { return 0; } }
            public string ProjectFileOfTaskNode { get { return string.Empty; } }
            public void LogErrorEvent(BuildErrorEventArgs e) { Errors.Add(e); }
            public void LogWarningEvent(BuildWarningEventArgs e) { }
            public void LogMessageEvent(BuildMessageEventArgs e) { }
            public void LogCustomEvent(CustomBuildEventArgs e) { }
            public bool BuildProjectFile(string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs) { return false; }
        }

        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own folder and
        /// engine. The space in "pascal " puts a space in every path the tests use.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "pascal " + Guid.NewGuid().ToString("N"));
        private readonly BuildEngine engine = new BuildEngine();

        /// <summary>
        /// Creates the output's parent folder first, e.g. "out dir" for the first test, and returns
        /// the task's Execute result.
        /// </summary>
        private bool Compile(string outputAssembly, params string[] sources)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(outputAssembly));
            PascalCompilerTask task = new PascalCompilerTask();
            task.BuildEngine = engine;
            task.SourceFiles = sources;
            task.OutputAssembly = outputAssembly;
            return task.Execute();
        }

        /// <summary>
        /// Returns the full path of the written file, which is passed as a SourceFiles entry.
        /// </summary>
        private string Source(string name, string text)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void CompilesSourcesIntoOutputFolderWithSpaces()
        {
            string unit = Source("greeting.pas", "unit greeting;\ninterface\nfunction Greet: string;\nimplementation\nfunction Greet: string;\nbegin\n  Greet := 'hi';\nend;\nend.\n");
            string program = Source("hello.pas", "program hello;\nuses greeting;\nbegin\n  writeln(Greet);\nend.\n");
            // Both the folder "out dir" and the extensionless file name "hello world" contain
            // spaces.
            string output = Path.Combine(folder, "out dir", "hello world");

            Assert.True(Compile(output, unit, program));
            Assert.Empty(engine.Errors);
            Assert.True(File.Exists(output));
        }

        [Fact]
        public void ReportsErrorAndFatalLinesAtTheirPosition()
        {
            string bad = Source("bad.pas", "program bad;\nbegin\n  writelnx(1);\nend.\n");

            Assert.False(Compile(Path.Combine(folder, "out", "bad"), bad));
            Assert.Equal(2, engine.Errors.Count);
            Assert.Equal(new object[] { "bad.pas", 3, 3 }, new object[] { engine.Errors[0].File, engine.Errors[0].LineNumber, engine.Errors[0].ColumnNumber });
            Assert.Contains("Identifier not found", engine.Errors[0].Message);
            Assert.Equal(new object[] { "bad.pas", 5, 0 }, new object[] { engine.Errors[1].File, engine.Errors[1].LineNumber, engine.Errors[1].ColumnNumber });
        }
    }
}

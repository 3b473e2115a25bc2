/*
 * Runs an external compiler process for MSBuild, passing every source file plus an output
 * directory and file name taken from OutputAssembly. It then reads the process's standard output
 * to the end. Each output line is checked for an error or fatal marker, and matching lines are
 * split into file, line, column and message and reported through the task log. Execute returns
 * false when any such line appears; the process exit code is not consulted.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;

namespace PascalCompilerTask
{
    public class PascalCompilerTask : Task
    {
        private string[] sourceFiles = null;

        [Required]
        public string[] SourceFiles
        {
            get { return sourceFiles; }
            set { sourceFiles = value; }
        }

        private string outputAssembly = null;

        [Required]
        public string OutputAssembly
        {
            get
            {
                return outputAssembly;
            }
            set
            {
                outputAssembly = value;
            }
        }

        public override bool Execute()
        {
            Process compiler = new Process();
            compiler.StartInfo.FileName = "fpc.exe";

            // Each path gets a leading space and surrounding quotes, so a path containing spaces
            // stays a single argument.
            foreach (string sourceFile in sourceFiles)
            {
                compiler.StartInfo.Arguments += (" \"" + sourceFile + "\"");
            }

            string assemblyName = Path.GetFileName(outputAssembly);
            // GetFullPath resolves a relative OutputAssembly against the current directory, so
            // "bin\a.exe" yields that directory for -FE and "a.exe" for -o.
            string assemblyDirectory = Path.GetDirectoryName(Path.GetFullPath(outputAssembly));
            compiler.StartInfo.Arguments += (" -FE\"" + assemblyDirectory + "\" -o\"" + assemblyName + "\"");

            compiler.StartInfo.RedirectStandardOutput = true;
            compiler.StartInfo.CreateNoWindow = true;
            compiler.StartInfo.UseShellExecute = false;

            compiler.Start();
            // Output is read to the end before WaitForExit; waiting first could block if the
            // redirected pipe fills.
            string errorOut = compiler.StandardOutput.ReadToEnd();
            compiler.WaitForExit();

            string[] outputLines = errorOut.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            bool hasErrors = CheckLines(outputLines);

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath("C:\\temp\\temp.txt")));
            StreamWriter outputFile = new StreamWriter("C:\\temp\\temp.txt");
            outputFile.WriteLine(compiler.StartInfo.FileName);
            outputFile.WriteLine(compiler.StartInfo.Arguments);
            outputFile.Close();
            compiler.Dispose();

            return !hasErrors;
        }

        /// <summary>
        /// Error is tested before Fatal, so a line keeps only the first marker found.
        /// </summary>
        private bool CheckLines(string[] output)
        {
            bool containsErrors = false;
            foreach (string s in output)
            {
                string errorOrFatal = "";
                bool foundErrorOrFatal = false;
                if (s.Contains(") Error:"))
                {
                    foundErrorOrFatal = true;
                    errorOrFatal = ") Error:";
                }
                else if (s.Contains(") Fatal:"))
                {
                    foundErrorOrFatal = true;
                    errorOrFatal = ") Fatal:";
                }
                if (foundErrorOrFatal)
                {
                    containsErrors = true;
                    // The end column is the start column plus one, which marks a single character.
                    Log.LogError(string.Empty, string.Empty, string.Empty, GetFileName(s), GetLine(s), GetColumn(s), GetLine(s), GetColumn(s) + 1, GetErrorMessage(s, errorOrFatal), (object[])null);
                }
            }
            return containsErrors;
        }

        private string GetFileName(string s)
        {
            return s.Split('(')[0];
        }

        private int GetLine(string s)
        {
            // For "a.pas(12,5) Error: x", the splits yield "12".
            return int.Parse(s.Split('(')[1].Split(',', ')')[0]);
        }

        private int GetColumn(string s)
        {
            string[] position = s.Split('(')[1].Split(')')[0].Split(',');
            // The column defaults to 0 when only a line number is given, e.g. "(12)".
            return position.Length > 1 ? int.Parse(position[1]) : 0;
        }

        private string GetErrorMessage(string s, string errorOrFatal)
        {
            string[] temp = s.Split(new string[] { errorOrFatal }, StringSplitOptions.RemoveEmptyEntries);
            // The message is the last piece after splitting on the marker, e.g. " x", leading
            // space included.
            return temp[temp.Length - 1];
        }
    }
}

/*
 * Runs TalreTix.exe with command-line switches and checks its exit codes and the files it writes
 * in the test folder. Run first deletes the files a run is expected to write, then waits up to 120
 * s for the program to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TalreTix.Tests
{
    public class SwitchTests
    {
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        private static int Run(string option, params string[] files)
        {
            // Deleting first keeps files left by an earlier run from satisfying the checks below.
            foreach (string file in files) File.Delete(Path.Combine(Folder, file));
            using (Process run = Programs.Start("TalreTix.exe", option, false))
            {
                Assert.True(run.WaitForExit(120000), option + " did not finish");
                return run.ExitCode;
            }
        }

        [Fact]
        public void SelfTestPassesAndRendersBothPreviews()
        {
            int exitCode = Run("--self-test", "test-results.txt", "podglad.png", "podglad-polaczenie.png");
            string results = File.ReadAllText(Path.Combine(Folder, "test-results.txt"));
            // Passing the results text as the message shows the report when the exit code is not
            // 0.
            Assert.True(exitCode == 0, results);
            Assert.StartsWith("PASS", results);
            Assert.True(File.Exists(Path.Combine(Folder, "podglad.png")));
            Assert.True(File.Exists(Path.Combine(Folder, "podglad-polaczenie.png")));
        }

        [Theory]
        [InlineData("--novitus-diagnostic", "novitus-diagnostic.txt")]
        [InlineData("--elzab-diagnostic", "elzab-diagnostic.txt")]
        public void DiagnosticWithoutPrinterFailsAndWritesItsReport(string option, string report)
        {
            // With no printer attached, each diagnostic should exit with code 1 and still write a
            // report holding "FAIL: ".
            Assert.Equal(1, Run(option, report));
            Assert.Contains("FAIL: ", File.ReadAllText(Path.Combine(Folder, report)));
        }
    }
}
